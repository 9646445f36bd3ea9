/*
 * Lets the user add supplier material for one order line in one of four ways, each leading to
 * other guided forms. The continue handler branches on the chosen method: an existing plan opens
 * requirement matching, a manual record goes straight to planning, and pasting a message or
 * importing a file first needs a supplier remembered for this order line. An imported file is
 * copied, attached to that supplier's record, then passed into the same planning chain: unit
 * check, supply plan, quantity match, then price.
 */
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;
using TradeAssistant.Documents;

#pragma warning disable CA1416
namespace TradeAssistant.Desktop;

public sealed class KnownSupplierMaterialForm : EditorForm
{
 public KnownSupplierMaterialForm(AppSession s,string order,string item):base("你已经有哪些厂家资料？","已有资料可以直接整理；不会自动变成客户接受的方案。"){
  var method=Choice("用哪种方式补充？","knownSupplyMethod",new[]{"粘贴厂家消息","导入厂家报价 / 文件","选择已有厂家方案","手工记录或电话记录"},"粘贴厂家消息");
  SaveButton.Text="粘贴厂家消息";
  // The save button's caption follows the chosen method.
  method.SelectedIndexChanged += delegate{SaveButton.Text=method.Text;};
  ContinueWithoutClosing=()=>{
   if(method.SelectedIndex==2){using var q=new RequirementMatchingForm(s,order,null,null,true);WorkspaceAdapter.ShowWorkspace(q,this);return true;}
   if(method.SelectedIndex==3){PlanAndPriceSupplier();return true;}
   // The key holds both order and item, so each line remembers its own supplier.
   var state=$"sourcing-supplier:{order}:{item}";
   var sid=s.ReadState(state);
   var selected=sid is null?null:s.Masters.Get(sid);
   // A missing, unknown or disabled saved supplier forces a new pick; cancelling that pick ends
   // the step.
   if(selected is null||!selected.Enabled)
   {
    using var ss=new SupplierSelectionForm(s);if(WorkspaceAdapter.ShowWorkspace(ss,this)!=DialogResult.OK)return true;
    sid=ss.SupplierId;selected=s.Masters.Get(sid);s.SaveState(state,sid);
   }
   if(method.SelectedIndex==0){using var r=new GuidedReplyForm(s,order,MessageRole.Supplier,selected.Name);WorkspaceAdapter.ShowWorkspace(r,this);return true;}
   using var ofd=new OpenFileDialog{Title="选择厂家提供的报价或资料"};
   if(WorkspaceAdapter.ShowWorkspace(ofd,this)!=DialogResult.OK)return true;
   var copy=s.Masters.ImportAttachment(ofd.FileName);
   s.Masters.Save(selected with{Attachments=[..selected.Attachments,copy]},false);
   PlanAndPriceSupplier(sid,copy);return true;
  };
  void PlanAndPriceSupplier(string? supplier=null,string? file=null)
  {
   var line=s.Orders.Get(order).Items.Single(x=>x.Id==item);
   // An order unit missing from the pricing catalog after normalizing must be fixed before
   // planning.
   if(!s.Pricing.Catalog().Units.Any(u=>u.Code==PricingService.NormalizeUnit(line.Unit)))
   {using var qu=new GuidedQuantityUnitForm(s,order,item);if(WorkspaceAdapter.ShowWorkspace(qu,this)!=DialogResult.OK)return;}
   using var plan=new GuidedSupplyPlanForm(s,order,item,supplier,file);
   // Planning stops here if the plan form is cancelled or saved nothing.
   if(WorkspaceAdapter.ShowWorkspace(plan,this)!=DialogResult.OK||plan.Saved is null)return;
   using var match=new GuidedMatchFieldForm(s,order,item,plan.Saved,"Quantity");
   if(WorkspaceAdapter.ShowWorkspace(match,this)!=DialogResult.OK)return;
   using var price=new SupplierPriceForm(s,order,item,"",null,plan.Saved.Id);
   // Only a confirmed price closes this form with OK.
   if(WorkspaceAdapter.ShowWorkspace(price,this)==DialogResult.OK){DialogResult=DialogResult.OK;Close();}
  }
 }
}
