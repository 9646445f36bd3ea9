/*
 * Lets the user pick one item of an order and see its pricing summary, with buttons that open
 * focused pricing forms and mostly refresh the summary when they close. A second choice lists the
 * supplier price entries recorded for the picked item. That list is rebuilt when the item changes
 * and whenever the form is reactivated, and one entry can be applied as the cost basis. Commit
 * moves on to the pricing wizard.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;
public sealed class SimplePricingForm:EditorForm{
public SimplePricingForm(AppSession s,string order,string selected=null)
 : base("厂家和客户怎样计价？","先确认三个必要选择。包装不会自动变成计价单位；已成交的改变需要再次核对订单变更。"){
var o=s.Orders.Get(order);var items=o.Items;
// When selected is null or matches no item, the first item is preselected.
var pick=Choice("产品","simplePricingItem",items.Select(i=>i.Name).ToArray(),items.FirstOrDefault(i=>i.Id==selected)?.Name??items[0].Name);
var info=FlowUi.Label("",10);info.ForeColor=UiAppearance.Current.Palette.Warning;Field("当前计价",info);var actions=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.TopDown};Field("需要时",actions);
// The summary is recomputed from the picked index on every selection change and once when the form
// is built.
void refresh()=>info.Text=s.PricingExperience.Summary(order,items[pick.SelectedIndex].Id);pick.SelectedIndexChanged+=(_,_)=>refresh();refresh();
FlowUi.Button(actions,"录入厂家价格 / 整理厂家回复","supplierPrice",()=>{using var f=new SupplierPriceForm(s,order,items[pick.SelectedIndex].Id);WorkspaceAdapter.ShowWorkspace(f,this);refresh();});
FlowUi.Button(actions,"确认客户计价和最终结算","simplePricingRules",()=>{using var f=new SimplePricingRulesForm(s,order,items[pick.SelectedIndex].Id);WorkspaceAdapter.ShowWorkspace(f,this);refresh();});
FlowUi.Button(actions,"查看单位换算依据","simplePricingEvidence",()=>{using var f=new UnitRelationForm(s,order,items[pick.SelectedIndex].Id);WorkspaceAdapter.ShowWorkspace(f,this);refresh();});
FlowUi.Button(actions,"不知道重量：生成厂家确认内容","askUnitWeight",()=>{using var f=new UnitQuestionForm();WorkspaceAdapter.ShowWorkspace(f,this);});
FlowUi.Button(actions,"实际称重与结算","currentSettlement",()=>{using var f=new UnitSettlementForm(s,order,items[pick.SelectedIndex].Id);WorkspaceAdapter.ShowWorkspace(f,this);});
var evidence=Array.Empty<SupplierPriceEvidence>();var ev=Choice("已有厂家报价","supplierEvidence",new[]{"尚无报价"},"尚无报价");
// The list is cleared and refilled so its indexes line up with evidence; with no entries it holds
// one placeholder, and the last row is always selected, so the apply button checks evidence length
// rather than the selection.
void evidenceChanged(){evidence=s.PricingExperience.SupplierPrices(order).Where(entry=>entry.ItemId==items[pick.SelectedIndex].Id).ToArray();ev.Items.Clear();ev.Items.AddRange(evidence.Length==0?new[]{"尚无报价"}:evidence.Select(entry=>$"{entry.Currency} {entry.Price}/{entry.Basis.Per} {entry.Basis.Unit} · {entry.Date}").ToArray());ev.SelectedIndex=ev.Items.Count-1;}
pick.SelectedIndexChanged+=(_,_)=>evidenceChanged();Activated+=(_,_)=>evidenceChanged();evidenceChanged();
FlowUi.Button(actions,"按该厂家报价计算成本","applySupplierEvidence",()=>{if(evidence.Length==0)throw new ArgumentException("请先记录厂家报价。");s.PricingExperience.ApplySupplier(evidence[ev.SelectedIndex].Id,order,true);refresh();});
// Rates are listed one per line at full precision, but the field starts hidden and read-only until
// the button below toggles it.
var workspace=s.Pricing.Workspace(order);var rates=Input("本次完整汇率","fullPrecisionRates",string.Join("\r\n",workspace.Input.Rates.Select(r=>$"1 {r.From} = {r.Rate} {r.To}；{r.Date}；{r.Source}")),true);rates.ReadOnly=true;SetFieldVisible(rates,false);
var show=new Button{Text="查看完整汇率",Name="showFullRate",AutoSize=true};Field("汇率",show);show.Click+=(_,_)=>SetFieldVisible(rates,!rates.Visible);
SaveButton.Text="继续成本报价";Commit=()=>{using var f=new PricingWizardForm(s,order);WorkspaceAdapter.ShowWorkspace(f,this);};}}

public sealed class UnitQuestionForm:EditorForm{
public UnitQuestionForm():base("向厂家确认换算依据","未知不会变成猜测值；厂家提供估算时保留预估状态。"){
var text=Input("中文 / English","unitQuestion",PricingExperienceEngine.AskWeight,true);text.ReadOnly=true;text.Height=220;SaveButton.Text="复制询问内容";
// Commit copies the read-only question text to the clipboard.
Commit=()=>Clipboard.SetText(text.Text);}}
