/*
 * Holds the fulfillment option labels plus a locale-independent number parser. Also holds a form
 * that records an order's supply mode, sample need, and which receivable payment parts must arrive
 * before production.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
/// <summary>
/// The order of Modes must match SupplyMode, because the form casts the selected index to it.
/// </summary>
public static class FulfillmentText{public static readonly string[] Modes={"自己生产","向供应商采购","已有现货","混合"},Samples={"准备中","已寄出","等客户","确认通过","需要修改","重新寄样","取消"},Progress={"未开始","进行中","等待","延期","完成","有问题","已承接到新版"};public static decimal Number(string text)=>decimal.Parse(text,System.Globalization.CultureInfo.InvariantCulture);}
public sealed class FulfillmentConfigForm:EditorForm
{
    public FulfillmentConfigForm(AppSession s,string order)
    {
        var mode=Choice("供货方式","fulfillmentMode",FulfillmentText.Modes);var sample=Choice("样品","sample",new[]{"需要","不需要"});var why=Input("样品/不需样品原因","sampleReason");var parts=new CheckedListBox{Width=420,Height=150,CheckOnClick=true,AccessibleName="uiFulfillmentParts"};
        // This is the receivable plan tied to the order's current baseline, or null if there is
        // none.
        var plan=s.Fulfillment.Plans(order).FirstOrDefault(p=>p.Direction==MoneyDirection.Receivable&&p.BaselineId==s.Baselines.Current(order)?.Data.Id);var confirmed=Choice("采购计划","paymentPlan",new[]{"暂未确认/参考","已确认付款"});var reason=Input("未确认原因","paymentReason");
        if(plan!=null)parts.Items.AddRange(plan.Parts.Select(p=>(object)(p.Name??p.Id)).ToArray());Field("生产前须收到的款项","paymentParts",parts);
        // Checked rows map to part ids by position. When plan is null the list is empty, so no
        // index reaches plan!.
        Commit=()=>{s.Fulfillment.Configure(order,new FulfillmentConfig((SupplyMode)mode.SelectedIndex,sample.SelectedIndex==0,why.Text,parts.CheckedIndices.Cast<int>().Select(i=>plan!.Parts[i].Id).ToArray(),confirmed.SelectedIndex==1),reason.Text);};
    }
    private void Field(string label,string name,Control control)=>Field(label,control);
}
