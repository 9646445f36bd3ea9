/*
 * Lists an order's freight packing versions in a drop-down; the save button opens the chosen
 * version in the packaging confirmation form as a workspace while this form stays open.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class FreightPackingHistoryForm:EditorForm
{
    /// <summary>
    /// The default label is built from the first entry, or is empty when the order has no packings,
    /// in which case nothing is selected and the button throws.
    /// </summary>
    public FreightPackingHistoryForm(AppSession s,string order):base("包装确认历史","选当前方案生成新版本，原版本保留。"){var values=s.Freight.Packings(order);var pick=Choice("方案","freightPackingVersions",values.Select(p=>p.Type+" V"+p.Version+" / "+p.Date+" / "+p.Source).ToArray(),values.FirstOrDefault()==null?"":values.First().Type+" V"+values.First().Version+" / "+values.First().Date+" / "+values.First().Source);SaveButton.Text="查看并修订";ContinueWithoutClosing=()=>{if(pick.SelectedIndex<0)throw new ArgumentException("暂无包装方案。");using var f=new PackagingConfirmationForm(s,order,values[pick.SelectedIndex],null);WorkspaceAdapter.ShowWorkspace(f,this);return true;};}
}
