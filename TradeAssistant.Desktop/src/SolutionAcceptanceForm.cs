/*
 * Lets the user fill in missing terms, supplier prices and costs for one quotation, then confirm
 * the deal. The incoming version is replaced at once by the service's deal review. The local v is
 * reassigned after each nested dialog saves, and Refresh rebuilds the summary and blocker list
 * from it. Button handlers read v when clicked, so each one sees the latest reviewed version.
 * Commit revalidates the quotation and then accepts it, passing the same evidence and confirmation
 * flag to both calls.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;

/// <summary>成交核实只确认客户明确接受的本期产品与条件。</summary>
public sealed class SolutionAcceptanceForm:EditorForm{
 public SolutionAcceptanceForm(AppSession s,SolutionVersion v,string quote,string initialEvidence=""):base("上拓 · 核对最终成交条件","仅确认客户明确接受的产品和条件。旧报价与正式文件永久保留。"){
  // Only OrderId is taken from the caller's version; every later read uses the reviewed version.
  v=s.Negotiation.DealReview(v.OrderId,quote);
  var summary=Input("客户最终买什么、多少、多少钱","acceptedSolutionSummary",$"{string.Join("\r\n",v.Terms.Lines.Select(l=>$"{l.Name} / {l.Specification} / {l.Quantity} {l.Unit} × {l.UnitPrice} = {l.Amount}"))}\r\n{v.Terms.Currency} {v.Terms.Total}\r\n{v.Terms.TradeTerm} {v.Terms.NamedPlace}\r\n包装：{v.Terms.Packing}\r\n交货：{v.Terms.Delivery}\r\n付款：{v.Terms.Payment}",true,false);summary.ReadOnly=true;
  // The issues field is shown only while the service reports at least one blocker.
  var blockers=s.Negotiation.AcceptanceIssues(v.OrderId,v.Id,v.Version,quote);var issues=Input("需要处理","acceptedSolutionIssues",string.Join("\r\n",blockers),true,false);issues.ReadOnly=true;SetFieldVisible(issues,blockers.Length>0);
  var evidence=Input("客户如何确认本次成交","acceptedSolutionEvidence",initialEvidence,true,false);
  var actions=new FlowLayoutPanel{AutoSize=true,WrapContents=true};Field("补齐后留在这里继续核对",actions);
  // Builds the same summary format as the initial field text, so a change to one format must be
  // mirrored in the other.
  void Refresh(){summary.Text=$"{string.Join("\r\n",v.Terms.Lines.Select(l=>$"{l.Name} / {l.Specification} / {l.Quantity} {l.Unit} × {l.UnitPrice} = {l.Amount}"))}\r\n{v.Terms.Currency} {v.Terms.Total}\r\n{v.Terms.TradeTerm} {v.Terms.NamedPlace}\r\n包装：{v.Terms.Packing}\r\n交货：{v.Terms.Delivery}\r\n付款：{v.Terms.Payment}";blockers=s.Negotiation.AcceptanceIssues(v.OrderId,v.Id,v.Version,quote);issues.Text=string.Join("\r\n",blockers);SetFieldVisible(issues,blockers.Length>0);}
  // Section 1 and section 2 open different parts of the terms dialog. On OK, the conditions are
  // saved against the current version with whatever evidence is typed at that moment, and v takes
  // the version returned by the save.
  foreach(var section in new[]{1,2})FlowUi.Button(actions,section==1?"补齐包装、交付与样品约定":"补齐付款、质量与验货约定","acceptedTermsSection"+section,()=>{using var f=new DealTermsForm(s,v.Terms,section);if(WorkspaceAdapter.ShowWorkspace(f,this)!=System.Windows.Forms.DialogResult.OK)return;v=s.Negotiation.SaveDealConditions(v.OrderId,quote,v.Version,f.Result,evidence.Text);Refresh();});
  // Supplier buttons are created once, from the products present at construction.
  foreach(var product in v.Pricing.Products)FlowUi.Button(actions,"核对厂家价格及双方条件："+product.Name,"acceptedSupplier_"+product.ItemId,()=>{using var f=new DealSupplierReviewForm(s,v,quote,product.ItemId);if(WorkspaceAdapter.ShowWorkspace(f,this)==System.Windows.Forms.DialogResult.OK){v=s.Negotiation.DealReview(v.OrderId,quote);Refresh();}});
  // Only included costs outside the purchase category get a button, labelled by catalog name with
  // a fallback. On click, the cost is looked up again by Id in the current v, so the dialog gets
  // the latest record.
  foreach(var cost in v.Pricing.Costs.Where(c=>c.Included&&c.Category!="purchase")){var label=s.Pricing.Catalog().Categories.FirstOrDefault(x=>x.Code==cost.Category)?.Name??"其他费用";FlowUi.Button(actions,"核对费用："+label,"acceptedCost_"+cost.Id,()=>{using var f=new DealCostReviewForm(s,v,quote,v.Pricing.Costs.Single(c=>c.Id==cost.Id));if(WorkspaceAdapter.ShowWorkspace(f,this)==System.Windows.Forms.DialogResult.OK){v=s.Negotiation.DealReview(v.OrderId,quote);Refresh();}});}
  var yes=new CheckBox{Name="acceptedSolutionConfirmed",Text="我已核对，客户明确接受的是以上产品、数量及报价版本",AutoSize=true};Field("确认",yes);SaveButton.Text="确认成交，继续准备形式发票";
  // If revalidation throws, Accept is never called.
  Commit=()=>{s.Negotiation.RevalidateDealQuotation(v.OrderId,quote,v.Version,evidence.Text,yes.Checked);s.Negotiation.Accept(v.OrderId,v.Id,v.Version,quote,evidence.Text,yes.Checked);};
 }
}
