/*
 * Edits the company's quote protection thresholds and shows an order's quote versions together
 * with the actions that open pricing dialogs. The hub lists quotes from the pricing service and
 * reloads the list after each dialog that can change them. Dialogs that alter pricing are disabled
 * once the order is no longer in the Draft, Active or Waiting state.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
/// <summary>
/// The margin is stored as a fraction and shown as a percentage, so 0.15 appears as 15.
/// </summary>
public sealed class PricingPolicyForm:EditorForm{public PricingPolicyForm(AppSession s):base("企业报价保护阈值","最低毛利率和最低总价用于提示或阻止READY；不建立多级审批。阈值变更保留版本。"){var p=s.Pricing.Policy();var margin=Input("最低销售毛利率（%）","minimumMargin",(p.MinimumMargin*100M)?.ToString()??"");var price=Input("最低报价总额","minimumPrice",p.MinimumPrice?.ToString()??"");var currency=Choice("最低总价币种","policyCurrency",s.Pricing.Catalog().Currencies.Select(c=>c.Code).ToArray(),p.Currency);
 var block=new CheckBox{Name="blockMinimum",Text="低于阈值时阻止READY（不勾选则提示）",AutoSize=true,Checked=p.BlockBelowMinimum};Field("保护方式",block);var estimated=new CheckBox{Name="allowEstimated",Text="允许有明确金额、已提示并确认的预估费用",Checked=p.AllowEstimated,AutoSize=true};Field("预估费用",estimated);
 // A blank box clears that threshold to null, and typed percentages are divided by 100, so 15
 // becomes 0.15. Policy fields not edited here are carried over by the with copy of p.
 Commit=()=>{var service=s.Pricing;var next=p with{MinimumMargin=string.IsNullOrWhiteSpace(margin.Text)?null:PricingUi.Number(margin.Text,"毛利率")/100M,MinimumPrice=string.IsNullOrWhiteSpace(price.Text)?null:PricingUi.Number(price.Text,"最低总价"),Currency=currency.Text,BlockBelowMinimum=block.Checked,AllowEstimated=estimated.Checked};service.SavePolicy(next);};}}
public sealed class PricingHubForm:Form{public PricingHubForm(AppSession s,string id){Text="成本与报价数据版本 · 内部资料";Size=new(1030,660);UiAppearance.ApplyWindow(this);
StartPosition=FormStartPosition.CenterParent;var root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,Padding=new(18)};root.RowStyles.Add(new(SizeType.AutoSize));root.RowStyles.Add(new(SizeType.Percent,100));root.RowStyles.Add(new(SizeType.AutoSize));Controls.Add(root);root.Controls.Add(FlowUi.Label("成本、采购价、供应商和利润属于内部资料。客户字段预览使用独立结构。正式文件请在成交文件入口生成。",10));
var list=new ListView{Name="quoteVersions",Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,MultiSelect=false};foreach(var(text,width)in new[]{("版本",95),("状态",280),("报价总额",160),("预计利润（内部）",180),("创建时间",200)})list.Columns.Add(text,width);root.Controls.Add(list,0,1);
// Only Draft, Active or Waiting orders keep the editing buttons enabled. Viewing frozen versions
// stays available in any status.
var enabled=s.Orders.Get(id).Status is OrderStatus.Draft or OrderStatus.Active or OrderStatus.Waiting;var actions=new FlowLayoutPanel{AutoSize=true};root.Controls.Add(actions,0,2);
// This local function hides the form's own Refresh inside the constructor. Each row's Tag holds
// the QuoteView that the view button casts back, and profit is shown in the customer currency.
void Refresh(){list.Items.Clear();foreach(var q in s.Pricing.Quotes(id))list.Items.Add(new ListViewItem(new[]{"Quote V"+q.Version.Version,PricingUi.Status(q),$"{q.Version.Customer.Total} {q.Version.Customer.Currency}",$"{q.Version.Internal.Result.Profit} {q.Version.Customer.Currency}",DateTime.Parse(q.Version.CreatedUtc).ToLocalTime().ToString("yyyy-MM-dd HH:mm")}){Tag=q});}
FlowUi.Button(actions,"继续成本 / 报价草稿","openPricingWizard",()=>{using var f=new PricingWizardForm(s,id);WorkspaceAdapter.ShowWorkspace(f,this);Refresh();}).Enabled=enabled;
FlowUi.Button(actions,"查看冻结版本","viewQuote",()=>{if(list.SelectedItems.Count!=1)throw new InvalidOperationException("先选择报价版本。");using var f=new QuoteDetailsForm(s,((QuoteView)list.SelectedItems[0].Tag).Version.Id);WorkspaceAdapter.ShowWorkspace(f,this);Refresh();});
// Reads the workspace just before rebasing so the call carries its current revision.
FlowUi.Button(actions,"同步订单的新数量 / 产品","rebasePricing",()=>{var w=s.Pricing.Workspace(id);s.Pricing.Rebase(id,w.Revision);Refresh();}).Enabled=enabled;
FlowUi.Button(actions,"厂家 / 客户怎样计价","simplePricing",()=>{using var f=new SimplePricingForm(s,id);WorkspaceAdapter.ShowWorkspace(f,this);Refresh();}).Enabled=enabled;
FlowUi.Button(actions,"核对产品规格","pricingProductSpecs",()=>{using var f=new OrderSpecHubForm(s,id);WorkspaceAdapter.ShowWorkspace(f,this);Refresh();}).Enabled=enabled;
// The thresholds button appears only with EditEnterprise permission and does not reload the list.
// The trailing call fills the list for the first time.
if(s.Auth.Can(Permission.EditEnterprise))FlowUi.Button(actions,"企业报价保护阈值","pricingPolicy",()=>{using var f=new PricingPolicyForm(s);WorkspaceAdapter.ShowWorkspace(f,this);});Refresh();}}
