/*
 * Collects customer requirements per order item. A read-only summary shows what is on record for
 * the chosen item, and a guided card or field editor fills in one requirement, after which the
 * summary is refreshed. Changing the product reloads both the summary and the field definitions.
 * Commit only seeds candidate requirements for items that have none yet.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class WorkspaceRequirementForm:EditorForm
{
 public WorkspaceRequirementForm(AppSession s,string order):base("客户需求","保留客户原始要求，未知内容可作为草稿，后续修改保留版本。")
 {var items=s.Orders.Get(order).Items;var product=Choice("产品","requirementItem",items.Select(i=>i.Name).ToArray(),items[0].Name);var summary=Input("当前已有信息","requirementSummary","",true,false);
  summary.ReadOnly=true;
  void RefreshSummary(){var current=s.Matching.Current(order,items[product.SelectedIndex].Id);
   // With nothing saved, a placeholder built from the order item is shown. Otherwise each saved
   // field becomes one line: its label is looked up in the definitions and its values are joined
   // by ' / ', each with a confirmed or pending mark.
   summary.Text=current==null?items[product.SelectedIndex].Name+" / "+s.Orders.Get(order).Country+"\r\n🟡 大约 "+items[product.SelectedIndex].Quantity+" "+items[product.SelectedIndex].Unit+"，数量待确认。\r\n型号、规格、材质尚待核对；可以先请厂家推荐方案。":
       string.Join("\r\n",current.Fields.Select(f=>s.Matching.Fields(order,current.ItemId).FirstOrDefault(x=>x.Id==f.Key)?.Chinese+"："+string.Join(" / ",f.Value.Select(e=>(e.Confirmed?"✓ 已确认 ":"⚠ 待确认 ")+e.Value))));}
  product.SelectedIndexChanged+=(_,_)=>RefreshSummary();
  RefreshSummary();
  var definitions=s.Matching.Fields(order,items[0].Id);
  var field=Choice("现在先确认哪一项","guidedRequirementField",definitions.Select(f=>f.Chinese).ToArray(),definitions.First().Chinese);
  // definitions is reassigned here and the button reads it at click time, so the card uses the
  // current product's fields.
  product.SelectedIndexChanged+=(_,_)=>{definitions=s.Matching.Fields(order,items[product.SelectedIndex].Id);
   field.Items.Clear();field.Items.AddRange(definitions.Select(f=>f.Chinese).ToArray());field.SelectedIndex=0;};
  var link=new FlowLayoutPanel{AutoSize=true};Field("不知道怎么填写？",link);
  FlowUi.Button(link,"帮我确认这项需求","guidedRequirementResolve",()=>{
   var selected=definitions[field.SelectedIndex];
   // Unknown impact keys become the generic label, and Distinct runs after mapping, so two unknown
   // keys show it once. Due 0 or 1 maps to pricing_ready, 2 to confirmation_ready, 3 to
   // goods_ready, and higher values to shipping_ready.
   using var card=new GuidedResolutionForm(s,order,new ResolutionCard(
    selected.Id,selected.Chinese,
    "这项信息可能影响"+string.Join("、",selected.Impacts.Select(x=>x switch
    {"cost"=>"厂家成本","quote"=>"客户报价","production"=>"生产","packing"=>"包装","logistics"=>"物流",
     "delivery"=>"交期","documents"=>"文件","compliance"=>"专业核验","sample"=>"样品",_=>"后续业务"}).Distinct())+"。先核对已有资料，没有依据时向对应方询问。",
    summary.Text,"请确认 "+items[product.SelectedIndex].Name+" 的"+selected.Chinese+"；如暂无要求，请确认是否需要厂家提供标准方案供选择。",
    MessageRole.Customer,(int)selected.Due<=1?"pricing_ready":(int)selected.Due<=2?"confirmation_ready":(int)selected.Due<=3?"goods_ready":"shipping_ready",
    selected.Class==RequirementClass.MustDetermine,"needs",null,null),()=>{using var guided=new GuidedMatchFieldForm(s,order,items[product.SelectedIndex].Id,null,selected.Id);WorkspaceAdapter.ShowWorkspace(guided,this);},"");
   WorkspaceAdapter.ShowWorkspace(card,this);
   RefreshSummary();
  });
  var editField=new Button{Name="editRequirementField",Text="补充一项客户要求",AutoSize=true};Field("需要时",editField);
  editField.Click+=(_,_)=>{
   try
   {
    var selectedItemId=items[product.SelectedIndex].Id;
    // Seeds a requirement from existing candidates first, so the field editor opens on a saved
    // record.
    if(s.Matching.Current(order,selectedItemId)==null)
     s.Matching.SaveRequirement(order,selectedItemId,s.Matching.ExistingCandidates(order,selectedItemId),"用户从已有资料整理需求候选");
    using var guided=new GuidedMatchFieldForm(s,order,selectedItemId);
    WorkspaceAdapter.ShowWorkspace(guided,this);
    RefreshSummary();
   }catch(Exception error){ErrorLabel.Text=error.Message;}
  };
  // Items already holding a requirement are left unchanged.
  Commit=()=>{foreach(var item in items)if(s.Matching.Current(order,item.Id)==null)s.Matching.SaveRequirement(order,item.Id,s.Matching.ExistingCandidates(order,item.Id),"用户保存客户需求候选，未确认内容保持待确认");};
 }
}
