/*
 * Three editor forms for the quotation workflow are built here, each entirely in its constructor
 * from an AppSession and an order id. Each one adds rows through the inherited Field and Input
 * helpers, relabels SaveButton and assigns the Commit delegate that runs on save. The unit-review
 * form maps one customer and one supplier quantity unit to registry units, previews the comparison
 * on every edit, and saves the mapping through Matching. The draft-review form shows the last and
 * current pricing, then saves a new quote version. The checklist lists status lines that link to
 * workspace routes, and its Commit does nothing.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class QuantityUnitReviewForm : EditorForm
{
    public QuantityUnitReviewForm(AppSession s,string order,SupplyProposal offer):base("这两种单位在本产品中怎么对应？","只核对单位含义。客户数量、厂家价格适用条件及原话保持，不会因此变成已确认。")
    {var r=s.Matching.Current(order,offer.ItemId);var a=r.Fields.GetValueOrDefault("Quantity")??Array.Empty<RequirementEvidence>();var b=offer.Fields.GetValueOrDefault("Quantity")??Array.Empty<RequirementEvidence>();if(a.Length!=1||b.Length!=1)throw new ArgumentException("数量存在多个来源或尚未填写，请先逐项核对。");
        var item=s.Orders.Get(order).Items.Single(i=>i.Id==offer.ItemId);Field("当前产品",FlowUi.Label(item.Name,10));Field("客户数量",FlowUi.Label(a[0].Value+" "+a[0].Unit,10));Field("厂家报价",FlowUi.Label(b[0].Value+" "+b[0].Unit,10));
        var result=FlowUi.Label("选择对应单位后查看结果；箱与件必须有产品包装换算依据。",10);Field("核对结果",result);
        // A unit text becomes the initial choice only if the registry has a unit with that exact
        // code; otherwise an empty code is passed instead of the raw text.
        string Known(string raw)=>s.Units.Registry().Units.Any(u=>u.Code==raw)?raw:"";
        var customer=new BusinessUnitChoice(s,"unitCustomer",Known(a[0].Unit));Field("客户的“"+a[0].Unit+"”对应",customer);var cf=Input("每1 "+a[0].Unit+"相当于多少所选单位","unitCustomerFactor","1");
        var supplier=new BusinessUnitChoice(s,"unitSupplier",Known(b[0].Unit));Field("厂家的“"+b[0].Unit+"”对应",supplier);var sf=Input("每1 "+b[0].Unit+"相当于多少所选单位","unitSupplierFactor","1");
        var confirmed=new CheckBox{Name="unitMappingConfirmed",Text="已核对：此对应关系适用于当前产品",AutoSize=true};Field("单位依据",confirmed);
        var proposed=new CheckBox{Name="unitProposedQuantity",Text="本版暂按此数量报价，成交前仍须确认",AutoSize=true};Field("数量尚未确定时",proposed);
        var source=Input("核对说明","unitMappingSource","用户核对当前产品的单位含义");
        // Each side's map is built from the current control state. For example, a customer
        // quantity of 10 箱 mapped to 件 with factor 12 yields 箱→件 ×12. Trust is Confirmed only
        // while the checkbox is ticked. Because the factor text is parsed, bad input can throw.
        QuantityUnitMap Map(RequirementEvidence fact,BusinessUnitChoice choice,TextBox factor)=>new(fact.Unit,choice.Code,PricingUi.Number(factor.Text,"单位对应数量"),confirmed.Checked?UnitTrust.Confirmed:UnitTrust.Pending,source.Text);
        // A throwaway review marked 预览 is run through QuantityUnitRules.Compare, and only its
        // explanation is shown. An ArgumentException from an unselected unit or a bad factor is
        // replaced by a prompt, so partial input never breaks the form.
        void Preview(){try{var review=new QuantityUnitReview(r.Id,OrderService.Json(a),OrderService.Json(b),item.ProductId??"",item.ProductVersionId??"",Map(a[0],customer,cf),Map(b[0],supplier,sf),s.Units.Registry(),s.Units.Effective(order,item.Id),"预览","",proposed.Checked);result.Text=QuantityUnitRules.Compare(a,b,review).Explanation;}catch(ArgumentException){result.Text="需要确认：请选择双方对应单位及正数数量。";}}
        customer.SelectedIndexChanged+=(_,_)=>Preview();supplier.SelectedIndexChanged+=(_,_)=>Preview();cf.TextChanged+=(_,_)=>Preview();sf.TextChanged+=(_,_)=>Preview();confirmed.CheckedChanged+=(_,_)=>Preview();
        SaveButton.Text="保存单位对应，返回报价核对";
        // Save rebuilds both maps from the controls at that moment and passes the offer version
        // captured when the form opened.
        Commit=()=>s.Matching.ReviewQuantityUnits(order,offer.Id,offer.Version,Map(a[0],customer,cf),Map(b[0],supplier,sf),proposed.Checked,true);}
}
public sealed class QuoteReviewCurrentDraftForm : EditorForm
{
    public QuoteReviewCurrentDraftForm(AppSession s,string order):
        base("核对当前报价并保留新版本","已填写的成本和数量保持。保存时仍执行原报价校验；旧报价及文件不变。")
    {var work=s.Pricing.Workspace(order);var old=s.Pricing.Quotes(order).FirstOrDefault();
        Field("上版报价",FlowUi.Label(old==null?"尚无报价":$"{old.Version.Customer.Total} {old.Version.Customer.Currency}",10));
        var draft=s.Pricing.Preview(order);Field("当前核算",FlowUi.Label($"成本 {draft.TotalCost}；报价 {draft.TotalPrice} {work.Input.Currency}\n{string.Join("\n",draft.Warnings.Concat(draft.Errors))}",10));
        Field("本次复核",FlowUi.Label("已核对厂家方案或单位对应。此处不会自动确认数量、费用或成交条件。",10));
        // Pricing is previewed again at save rather than reusing the displayed draft. Any current
        // errors are joined into one exception and block saving. The new version id is a fresh
        // GUID in "N" form, which has no hyphens.
        SaveButton.Text="校验并保存新报价版本";Commit=()=>{var latest=s.Pricing.Preview(order);if(latest.Errors.Length>0)throw new ArgumentException(string.Join("；",latest.Errors));s.Pricing.CreateVersion(order,work.Revision,Guid.NewGuid().ToString("N"));};}
}
public sealed class QuotationChecklistForm : EditorForm
{
    // Preparation is intentionally separate from saving documents.  A missing or
    // estimated item is disclosed for review but this view has no confirmation
    // action, so opening it cannot silently turn uncertainty into fact.
    public QuotationChecklistForm(AppSession s,string order):base("报价前集中检查","当前资料与本版报价分别核对；查看本页不会确认未知资料，也不会修改报价。"){
        var request=s.Orders.Get(order);var v=s.Pricing.Quotes(order).FirstOrDefault();
        // When a saved version exists, its stored input drives the whole checklist; otherwise the
        // live workspace is used. A null selection means every item is listed.
        var input=v?.Version.Internal.Input??s.Pricing.Workspace(order).Input;var selected=input.SelectedItemIds;
        // Customer facts.
        foreach(var item in request.Items.Where(i=>selected==null||selected.Contains(i.Id))){
            var decided=item.Quantity is decimal q;
            Check(item.Name+" · 数量",decided?(item.QuantityStatus==InformationStatus.CONFIRMED?"✓ 已确认：":"🟡 预估 / 待确认：")+item.Quantity+" "+item.Unit:"⚠ 缺失：尚未提供数量","lines");}
        // Matching and supplier-price evidence for the accepted/current supplier version.
        var quote=v==null?null:s.Negotiation.Quotes(order).SingleOrDefault(x=>x.QuoteId==v.Version.Id);
        var solution=quote==null?null:s.Negotiation.Get(order,quote.SolutionId,quote.SolutionVersion);
        if(solution==null)Check("厂家价格与单位对应","⚠ 待确认：本版尚未绑定厂家方案，请核对当前采用的产品和厂家报价。","matching");
        else{var limitedProposal=solution.Origin==SolutionOrigin.Alternative&&solution.Uncertainties.Any(u=>u.Field=="Proposal");
            var matches=s.Negotiation.Match(solution,SpecStage.BeforeQuote,limitedProposal);
        // Single requires each match to correspond to exactly one offer at that id and version.
        foreach(var match in matches){var offer=s.Matching.Offers(order).Single(o=>o.Id==match.ProposalId&&o.Version==match.ProposalVersion);
            var product=request.Items.Single(i=>i.Id==offer.ItemId).Name;
            // Only Quantity rows are listed. Any status not named in the switch falls through to
            // 待确认.
            foreach(var row in match.Rows.Where(r=>r.Field=="Quantity")) Check(product+" · 单位对应",row.Status switch{MatchStatus.Equal=>"✓ 已确认匹配",MatchStatus.NotApplicable=>"○ 不适用",MatchStatus.Proposed=>"🟡 方案待确认",MatchStatus.Conflict=>"🔴 存在冲突",_=>"⚠ 待确认"}+"\n客户："+row.Customer+"\n厂家："+row.Supplier+"\n"+row.Why,"matching");
            var price=s.PricingExperience.SupplierPrices(order).SingleOrDefault(p=>p.Id==offer.PriceId);var money=product+" · 厂家价格";
            // Price trust and quantity-scope trust are reported separately, so a confirmed price
            // can still show its quantity condition as pending.
            if(price!=null)Check(money,(price.Trust==UnitTrust.Confirmed?"✓ 已确认来源：":"🟡 预估 / 待确认：")+price.Price+" "+price.Currency+" / "+price.Basis.Per+" "+price.Basis.Unit+"\n适用数量："+(price.Quantity?.ToString()??"厂家尚未说明")+"；数量适用条件"+(price.Scope?.QuantityTrust==UnitTrust.Confirmed?"已核对":"仍待确认"),"matching");
            else Check(money,"⚠ 缺失：方案未绑定厂家价格","matching");}}
        // Costs, unit basis and exclusions.
        var catalog=s.Pricing.Catalog().Categories;
        if(input.Costs.Length==0)Check("成本及费用","⚠ 缺失：尚未录入成本。","pricing");
        foreach(var cost in input.Costs){
            var line=input.Products.SingleOrDefault(p=>p.ItemId==cost.ItemId);
            // The unit basis comes from the cost itself, then falls back to the item's purchase
            // role in the precision profile.
            var basis=cost.PricingBasis??input.Precision?.Profiles.SingleOrDefault(p=>p.ItemId==cost.ItemId)?.Roles.Purchase;
            // A Total cost reads as a whole fee. A basis of 1 kg reads "每 1 kg". Without any
            // basis, the product line's input unit is used.
            var unit=cost.Basis==CostBasis.Total?"整项总费用（不是单价）":basis is null?("每 "+(line?.InputUnit??"输入单位")):$"每 {basis.Per} {basis.Unit}";
            var val=v==null?null:v.Version.Internal.Result.Allocations.Where(a=>a.CostId==cost.Id).ToArray();
            // The subtotal sums the allocation shares for this cost and appears only when the
            // saved version has at least one allocation.
            var subtotal=val is {Length:>0}?"\n本版核算小计："+val.Sum(a=>a.Share)+" "+v!.Version.Internal.Result.Currency:"";
            // An included cost counts as known only with an amount and a certainty other than
            // Unknown, and only Actual shows as confirmed. An excluded cost shows its exclusion
            // reason.
            Check(catalog.FirstOrDefault(c=>c.Code==cost.Category)?.Name??"其他费用",cost.Included?(cost.Amount is decimal a&&cost.Certainty!=CostCertainty.Unknown?(cost.Certainty==CostCertainty.Actual?"✓ 已确认：":"🟡 预估：")+cost.Amount+" "+cost.Currency+" · "+unit+subtotal:"⚠ 待确认：金额未知"):"○ 不适用 / 不纳入："+cost.ExclusionReason,"pricing");}
        // Quotation conditions disclose their confirmation state; this is not
        // a second save path and does not persist a provisional package.
        var doc=v==null?null:s.Documents.List(order).Where(d=>d.Type==DocumentType.Quotation&&d.QuoteId==v.Version.Id&&d.State!=DocumentState.VOID).OrderByDescending(d=>d.Version).FirstOrDefault();
        // When there is no such document, conditions are prepared from the solution, which may be
        // null.
        var opt=doc?.Options??QuotationConditionPresentation.Prepare(s,solution,false);
        foreach(var (caption,raw) in new[]{("包装",opt.Packing),("交期",opt.Delivery),("付款条件",opt.Payment)}){
            var kind=caption;
            if(string.IsNullOrWhiteSpace(raw))Check(kind,"⚠ 缺失：尚未填写；可在报价文件条件页补充。","quotation");
            else Check(kind,(doc?.State is DocumentState.REVIEWED or DocumentState.FINAL?"✓ 已核对文件条件（其中约定的预估 / 待确认说明仍适用）：":"⚠ 已有条件草稿，正式发布前需核对：")+raw,"quotation");}
        Check("贸易条件",string.IsNullOrWhiteSpace(input.TradeTerm)?"⚠ 缺失：尚未选择贸易条件。":(input.ScopeConfirmed?"✓ 已核对费用范围：":"⚠ 费用范围待确认：")+input.TradeTerm+" "+input.NamedPlace,"pricing");
        if(v!=null){
            foreach(var e in v.Version.Internal.Result.Errors)Check("核算检查","🔴 "+e,"pricing");
            foreach(var w in v.Version.Internal.Result.Warnings)Check("核算提醒","🟡 "+w,"pricing");
            // NeedsRecheck warns that the figures shown still come from the saved version.
            if(v.NeedsRecheck)Check("报价版本","⚠ 当前资料已变化，请重新核算；本页仍显示原报价版本的费用。","pricing");}
        // Only readiness items in the 现在必须处理 category are surfaced.
        foreach(var view in s.Readiness.Views(order).Where(view=>view.Category=="现在必须处理"))Check("当前待办","⚠ "+view.Requirement.Definition.Title,"future");
        SaveButton.Text="返回报价准备";Commit=()=>{};}
    /// <summary>
    /// Each row stacks the status text above a link. On click, the link looks up the hosting
    /// workspace and opens the route, and it does nothing if no workspace is found.
    /// </summary>
    void Check(string title,string value,string route){var panel=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};
        panel.Controls.Add(FlowUi.Label(value,10));var link=new LinkLabel{Text="核对"+title,AutoSize=true};link.LinkClicked+=(_,_)=>WorkspaceAdapter.Find(this)?.OpenRoute(route);panel.Controls.Add(link);Field(title,panel);}
}
