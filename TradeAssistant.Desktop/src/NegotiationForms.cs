/*
 * Editor dialogs that revise a negotiated solution version. The revision dialog keeps a local
 * draft copy of the version and opens sub-dialogs for pricing, deal terms, supplier, trade terms,
 * rate and costs. Each sub-dialog that returns OK supplies a new record that replaces the draft,
 * and the summary is then rebuilt. On commit, the revision dialog recalculates prices, copies the
 * calculated line figures into the terms, saves against the original version number and creates a
 * quote. The trade and supplier dialogs only hand back a modified copy through Result, while the
 * feedback dialog writes straight to the negotiation service.
 */
using System.Globalization;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class SolutionRevisionForm : EditorForm {
    public SolutionRevisionForm(AppSession s, SolutionVersion original) : base("brilaria · 修订方案并重新核价", "只建立新版本。厂家价格变化请先确认对应厂家方案；旧报价和旧成交条件保持。") {
        // The draft is only ever replaced through `with` copies, so `original` stays untouched and
        // its Version can serve as the expected version when saving.
        var draft=original; var reason=Input("客户这次改了什么 / 依据","solutionRevisionReason","",true,false);var summary=Input("当前方案（内部）","solutionRevisionSummary","",true,false);summary.ReadOnly=true;
        // Every change to the draft calls Refresh, because without it the read-only summary would
        // keep showing the previous draft.
        void Refresh(){summary.Text=string.Join("\r\n",draft.Pricing.Products.Select(p=>$"{p.Name} / {p.InputQuantity} {p.InputUnit}"))+$"\r\n{draft.Pricing.TradeTerm} {draft.Pricing.NamedPlace}\r\n包装：{draft.Terms.Packing}\r\n"+string.Join("\r\n",draft.Pricing.Costs.Select(c=>$"{c.Category}：{c.Amount} {c.Currency} / {PricingUi.Certainty(c.Certainty)}"));}Refresh();
        // The names come from Products in list order, so SelectedIndex indexes Products directly;
        // the first product is the initial choice.
        var item=Choice("本次处理哪个产品","solutionRevisionItem",draft.Pricing.Products.Select(p=>p.Name).ToArray(),draft.Pricing.Products[0].Name);
        var actions=new FlowLayoutPanel{AutoSize=true};Field("按需调整",actions);
        // SingleOrDefault passes null when no precision profile matches this item.
        FlowUi.Button(actions,"销售计价 / 利润目标","solutionRevisionPrice",()=>{var p=draft.Pricing.Products[item.SelectedIndex];using var f=new ProductPricingForm(s.Pricing.Catalog(),p,draft.Pricing.Currency,draft.Pricing.Precision?.Profiles.SingleOrDefault(x=>x.ItemId==p.ItemId),true);
            // Only the product whose ItemId matches is swapped for the edited result; all other
            // products are kept.
            if(WorkspaceAdapter.ShowWorkspace(f,this)==DialogResult.OK){draft=draft with{Pricing=draft.Pricing with{Products=draft.Pricing.Products.Select(x=>x.ItemId==p.ItemId?f.Result:x).ToArray()}};Refresh();}});
        FlowUi.Button(actions,"包装与交付","solutionRevisionPacking",()=>EditDeal(1));
        FlowUi.Button(actions,"付款与质量","solutionRevisionPayment",()=>EditDeal(2));
        FlowUi.Button(actions,"更换厂家方案 / 重新确认厂家条件","solutionRevisionSupplier",()=>{using var f=new SolutionSupplierForm(s,draft,draft.Pricing.Products[item.SelectedIndex].ItemId);
            if(WorkspaceAdapter.ShowWorkspace(f,this)==DialogResult.OK){draft=f.Result; Refresh();}});
        FlowUi.Button(actions,"贸易条件与币种","solutionRevisionTrade",()=>{using var f=new SolutionTradeForm(s,draft);
            if(WorkspaceAdapter.ShowWorkspace(f,this)==DialogResult.OK){draft=f.Result;Refresh();}});
        FlowUi.Button(actions,"重新确认本次汇率","solutionRevisionRate",()=>{using var f=new ExchangeRateForm(s.Pricing.Catalog(),draft.Pricing.Currency,null);
            // Any existing rate for the same From/To pair is removed before the new one is
            // appended. For example, with USD→CNY and EUR→CNY present, a new USD→CNY gives EUR→CNY
            // followed by the new USD→CNY.
            if(WorkspaceAdapter.ShowWorkspace(f,this)==DialogResult.OK&&f.Result!=null) {draft=draft with{Pricing=draft.Pricing with{Rates=draft.Pricing.Rates.Where(r=>r.From!=f.Result.From||r.To!=f.Result.To).Append(f.Result).ToArray()}};Refresh();}});
        FlowUi.Button(actions,"补充物流等费用","solutionRevisionCost",()=>{using var f=new CostItemForm(s.Pricing.Catalog(),draft.Pricing,null,"other");
            // New costs are appended without any duplicate check.
            if(WorkspaceAdapter.ShowWorkspace(f,this)==DialogResult.OK&&f.Result!=null){draft=draft with{Pricing=draft.Pricing with{Costs=[..draft.Pricing.Costs,f.Result]}};Refresh();}});
        var checkedCosts=new CheckBox{Name="solutionRevisionCostsConfirmed",Text="我已按新条件重新核对厂家价格、物流范围及预估项",AutoSize=true};Field("重新核算",checkedCosts);
        // Shared by the packing and payment buttons, which pass 1 and 2 as the kind.
        void EditDeal(int kind){using var f=new DealTermsForm(s,draft.Terms,kind);if(WorkspaceAdapter.ShowWorkspace(f,this)==DialogResult.OK){draft=draft with{Terms=f.Result};Refresh();}}
        Commit=()=>{
            if(!checkedCosts.Checked)throw new ArgumentException("请重新核对变化后的费用与物流条件。");
            // Calculation errors abort the commit before anything is saved.
            var result=PrecisionCalculator.Calculate(draft.Pricing,s.Pricing.Catalog(),s.Pricing.Policy());if(result.Errors.Length>0)throw new ArgumentException(string.Join("\n",result.Errors));
            // Each term line must match exactly one calculated line by Id, or Single throws.
            // Quantity, unit, unit price and amount are overwritten from the calculation, and
            // Total becomes the calculated total price.
            var terms=draft.Terms with{Lines=draft.Terms.Lines.Select(l=>{var calc=result.Lines.Single(x=>x.ItemId==l.Id);return l with{Quantity=calc.Quantity,Unit=calc.Unit,UnitPrice=calc.UnitPrice,Amount=calc.Amount};}).ToArray(),Total=result.TotalPrice};
            // The saved record supplies the order, id and version for the quote, which gets a new
            // GUID string on each commit.
            draft=s.Negotiation.Save(draft with{Terms=terms,Evidence=reason.Text},original.Version);s.Negotiation.CreateQuote(draft.OrderId,draft.Id,draft.Version,Guid.NewGuid().ToString());
        };
    }
}
public sealed class SolutionFeedbackImportForm : EditorForm { public SolutionFeedbackImportForm(AppSession s,SolutionVersion v) : base("brilaria · 采用已确认客户反馈","只记录客户确认信息和来源；不会自动接受方案或覆盖报价。") {
    var values=s.Communication.Values(v.OrderId).Where(x=>x.Confirmed&&x.Role==MessageRole.Customer).ToArray(); var pick=Choice("客户已确认的信息","solutionConfirmedFeedback",values.Select(x=>x.Field+" / "+x.Value+" "+x.Unit+" "+x.Currency).ToArray(),"");
    // If nothing is selected the index is -1, so ElementAtOrDefault returns null and the message
    // is shown.
    Commit=()=>{var value=values.ElementAtOrDefault(pick.SelectedIndex)??throw new ArgumentException("暂无已确认客户反馈，请先整理并确认客户消息。");s.Negotiation.ImportCommunication(v.OrderId,v.Id,v.Version,value.ItemId);}; }}
public sealed class SolutionTradeForm : EditorForm { public SolutionVersion Result{get;private set;} public SolutionTradeForm(AppSession s,SolutionVersion v) : base("brilaria · 本方案贸易条件", "改变费用范围后必须重新核对厂家及物流方案；不会自动更改合同或其他方案。") {
    Result=v; var catalog=s.Pricing.Catalog(); var rule=Choice("价格包含到哪里","solutionTradeRule",catalog.Terms.Select(x=>x.Display).ToArray(),catalog.Terms.Single(x=>x.Code==v.Pricing.TradeTerm).Display); var place=Input("指定地点或港口","solutionTradePlace",v.Pricing.NamedPlace,false,false); var currency=Choice("客户报价币种","solutionTradeCurrency",catalog.Currencies.Select(x=>x.Code).ToArray(),v.Pricing.Currency);
    // The code is looked up by the selected display text, so display names must be unique. Pricing
    // and Terms get the same term, place and currency so they stay consistent.
    Commit=()=>{var term=catalog.Terms.Single(x=>x.Display==rule.Text).Code;Result=v with{Pricing=v.Pricing with{TradeTerm=term,NamedPlace=place.Text,Currency=currency.Text},Terms=v.Terms with{TradeTerm=term,NamedPlace=place.Text,Currency=currency.Text}};}; }}
public sealed class SolutionSupplierForm : EditorForm { public SolutionVersion Result{get;private set;} public SolutionSupplierForm(AppSession s,SolutionVersion v,string itemId) : base("brilaria · 采用本产品的厂家方案","采用后会替换本产品采购成本及条件，其他产品保持。型号或材质替代须先核对产品规格版本。") {
    // Only priced offers for this item are kept. Grouping by Id and taking Last keeps the final
    // entry per offer in the order the service returned them.
    Result=v; var offers=s.Matching.Offers(v.OrderId).Where(x=>x.ItemId==itemId&&x.PriceId!=null).GroupBy(x=>x.Id).Select(g=>g.Last()).ToArray();var pick=Choice("已核对厂家方案","solutionSupplierOffer",offers.Select(x=>(s.Masters.Get(x.SupplierId)?.Name??"厂家")+" / V"+x.Version).ToArray(),"");var source=Input("更换或重新确认的依据","solutionSupplierReason","",true,false);
    Commit=()=>{if(string.IsNullOrWhiteSpace(source.Text))throw new ArgumentException("请记录重新确认厂家方案的依据。");
        var o=offers.ElementAtOrDefault(pick.SelectedIndex)??throw new ArgumentException("请先在需求与厂家核对中登记方案及报价。");
        var price=s.PricingExperience.SupplierPrices(v.OrderId).Single(x=>x.Id==o.PriceId);var p=v.Pricing.Products.Single(x=>x.ItemId==itemId);
        // The specification comes from the offer's first Specifications value when present,
        // otherwise the product's current one is kept.
        var specification=o.Fields.GetValueOrDefault("Specifications")?.FirstOrDefault()?.Value??p.Specifications;
        // The cost counts as actual only when the price's trust is Confirmed; otherwise it is
        // estimated.
        var cost=new CostItem{Category="purchase",ItemId=itemId,Amount=price.Price,Currency=price.Currency,Basis=CostBasis.PerInputUnit,PricingBasis=price.Basis,Certainty=price.Trust==UnitTrust.Confirmed?CostCertainty.Actual:CostCertainty.Estimated,Source=price.Source,Date=price.Date,Notes=source.Text};
        // Only this item's purchase cost is replaced; other items' costs and this item's
        // non-purchase costs remain. When the price has no quantity, the existing quantity is
        // kept.
        Result=v with{Offers=v.Offers.Select(x=>x.ItemId==itemId?new SolutionOffer(itemId,o.Id,o.Version,o.RequirementId):x).ToArray(),Pricing=v.Pricing with{Products=v.Pricing.Products.Select(x=>x.ItemId==itemId?x with{Specifications=specification,InputQuantity=price.Quantity??x.InputQuantity}:x).ToArray(),Costs=[..v.Pricing.Costs.Where(x=>x.ItemId!=itemId||x.Category!="purchase"),cost]},Terms=v.Terms with{Lines=v.Terms.Lines.Select(x=>x.Id==itemId?x with{Specification=specification,Quantity=price.Quantity??x.Quantity}:x).ToArray()}};}; }}
/// <summary>
/// Only digits and a decimal point are accepted: "12.5" gives 12.5, while "1,200", "-5" and " 12"
/// all throw.
/// </summary>
static class NegotiationUi { internal static decimal Number(string text) => decimal.TryParse(text,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var n)?n:throw new ArgumentException("目标价请使用小数点输入明确数字，不使用含糊逗号或范围。"); }
