/*
 * Displays one frozen quote version, starting with the customer-facing header and lines. Unless
 * the form is opened in customer-only mode, it then adds internal cost inputs, frozen exchange
 * rates, line formulas, allocations, errors and warnings. From there it opens document generation,
 * a customer-only copy of itself and a profit sensitivity dialog, and it records quote status
 * changes. The sensitivity dialog recalculates from the quote's frozen snapshot, moving a
 * user-chosen percentage up and then down.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class QuoteDetailsForm:Form{public QuoteDetailsForm(AppSession s,string quoteId,bool customerOnly=false){var q=s.Pricing.Get(quoteId);Text=customerOnly?"客户报价数据预览（尚非正式文件）":"报价版本 · 内部计算审计";Size=new(1000,740);UiAppearance.ApplyWindow(this);StartPosition=FormStartPosition.CenterParent;var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new(20)};Controls.Add(panel);
 // Draft quotes and quotes flagged for recheck carry a not-for-sending notice.
 if(q.Status==QuoteStatus.DRAFT||q.NeedsRecheck)panel.Controls.Add(FlowUi.Label("仅供核对的草稿 / 历史数据，目前不可用于发送。",10));
 var c=s.Pricing.CustomerData(quoteId);panel.Controls.Add(FlowUi.Label($"{c.BusinessNumber} · Quote V{c.Version}\n{c.TradeTerm} {c.NamedPlace} · {c.TradeEdition}\n总额 {c.Total} {c.Currency} · 有效至 {c.ValidUntil?.ToString()??"未知"}",15));
 // Unit labels are resolved against the catalog frozen inside the quote's internal snapshot.
 foreach(var line in c.Lines)panel.Controls.Add(FlowUi.Label($"{line.ProductName} / {line.EnglishName} · {line.Specifications}\n{line.Quantity} {PricingUi.Unit(q.Version.Internal.Catalog,line.Unit)} × {line.UnitPrice} = {line.Amount} {c.Currency}",10));
 // Customer-only mode stops here, so no cost, profit, rate or formula data is added.
 if(customerOnly)return;
 panel.Controls.Add(FlowUi.Label($"{PricingUi.Status(q)}\n{q.Reason}",10));var r=q.Version.Internal.Result;
 panel.Controls.Add(FlowUi.Label($"内部预计成本 {r.TotalCost} {c.Currency} · 报价预计利润 {r.Profit} {c.Currency}\n计算版本 {q.Version.Internal.FormulaVersion} · 成本版本 {q.Version.Version}",10));
 foreach(var k in q.Version.Internal.Input.Costs)panel.Controls.Add(FlowUi.Label($"{PricingUi.Certainty(k.Certainty)} · {k.Amount?.ToString()??"未知"} {k.Currency} · {k.Source} · {k.Date}",10));
 foreach(var f in q.Version.Internal.Input.Rates)panel.Controls.Add(FlowUi.Label($"冻结汇率：1 {f.From} = {f.Rate} {f.To}，{f.Date}，{f.Source}",10));
 foreach(var l in r.Lines)panel.Controls.Add(FlowUi.Label(l.Formula,10));
 // Item ids are cut to at most six characters, and Math.Min keeps shorter ids from throwing.
 foreach(var a in r.Allocations)panel.Controls.Add(FlowUi.Label($"费用分摊：{a.Share} {r.Currency} · 产品行 {a.ItemId[..Math.Min(6,a.ItemId.Length)]} · {a.Formula}",10));
 foreach(var e in r.Errors)panel.Controls.Add(FlowUi.Label("需处理："+e,10));foreach(var w in r.Warnings)panel.Controls.Add(FlowUi.Label("提示："+w,10));
 FlowUi.Button(panel,"报价单 / 形式发票文件","documents",()=>{using var f=new DocumentHubForm(s,quoteId,false);WorkspaceAdapter.ShowWorkspace(f,this);});
 FlowUi.Button(panel,"仅预览客户字段","customerData",()=>{using var f=new QuoteDetailsForm(s,quoteId,true);WorkspaceAdapter.ShowWorkspace(f,this);});
 // Six target states are offered whatever the quote's current state is, and DRAFT is not among
 // them. Each button passes the StateRevision read when the form opened, then closes the form with
 // OK.
 foreach(var state in new[]{QuoteStatus.READY,QuoteStatus.SENT,QuoteStatus.ACCEPTED,QuoteStatus.REJECTED,QuoteStatus.REVISED,QuoteStatus.EXPIRED})FlowUi.Button(panel,state switch{QuoteStatus.READY=>"检查并标记可用（READY）",QuoteStatus.SENT=>"记录已发送",QuoteStatus.ACCEPTED=>"记录客户已接受",QuoteStatus.REJECTED=>"记录客户未接受",QuoteStatus.REVISED=>"标记已修订",_=>"标记已过期"},"quoteStatus-"+state,()=>{s.Pricing.ChangeStatus(quoteId,q.StateRevision,state);DialogResult=DialogResult.OK;Close();});
 FlowUi.Button(panel,"查看敏感性分析","sensitivity",()=>{using var f=new SensitivityForm(q.Version.Internal);WorkspaceAdapter.ShowWorkspace(f,this);});
}}
/// <summary>
/// The percentage must lie strictly between 0 and 100. For example, 10 gives r = 0.1, which is
/// passed as +0.1 in all three arguments and then as −0.1, and each scenario line is labelled +10%
/// or -10%.
/// </summary>
public sealed class SensitivityForm:EditorForm{public SensitivityForm(CalculationSnapshot snapshot):base("预计利润敏感性","使用本报价冻结的数据模拟变化；不会修改历史报价，也不预测未来汇率。"){var range=Input("上下变化幅度（%）","sensitivityRange","10");var result=FlowUi.Label("");Field("模拟结果",result);SaveButton.Text="计算上下变化";ContinueWithoutClosing=()=>{var r=PricingUi.Number(range.Text,"幅度")/100M;if(r<=0||r>=1)throw new ArgumentException("幅度应大于0且小于100%。");var up=PricingCalculator.Sensitivity(snapshot,r,r,r);var down=PricingCalculator.Sensitivity(snapshot,-r,-r,-r);result.Text=string.Join("\n",up.Select(x=>$"+{r*100}% {x.Scenario}：预计利润 {x.Profit} {snapshot.Input.Currency}").Concat(down.Select(x=>$"-{r*100}% {x.Scenario}：预计利润 {x.Profit} {snapshot.Input.Currency}")));return true;};}}
