/*
 * Manages each order's negotiation record: versioned trade solutions, negotiation events,
 * accepted-deal records and quote-to-solution links, all kept as JSON rows in negotiation_records
 * and solution_quote_links. Every public entry takes session.Gate, and C# locks are re-entrant, so
 * the methods can call each other freely while holding it. A typical path: PrepareQuotation
 * proposes offers from a quote, then Save or SaveForQuotation validates a solution against its
 * supplier offers, prices and the precision calculator and appends a new version. BindQuote or
 * CreateQuote then ties that version to a quote, and Record and the import methods log feedback.
 * SaveDealConditions, ConfirmDealCost and ConfirmDealSupplier add review versions,
 * AcceptanceIssues gates Accept, and ConfirmCollectionAccount later binds the bank account. Writes
 * are guarded by caller-supplied expected versions.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace TradeAssistant.Core;

/// <summary>
/// Every member works through the captured session: its Gate lock, Db, Auth and the related
/// services.
/// </summary>
public sealed class NegotiationService(AppSession session)
{
    public const string SolutionVersion="SOL-1.0";
    /// <summary>
    /// Stamped into every NegotiationEvent this class creates, including the automatic acceptance
    /// events written by AcceptCore.
    /// </summary>
    public const string Version="NEG-1.0";
    /// <summary>
    /// Binds an approved collection account to a deal that is already accepted. The caller's
    /// expected baseline, explicit confirmation and evidence must match the current state. The
    /// account must match the approved id and revision, must not be test-only on a live order, and
    /// must use the deal currency. It then writes a solution version, runs an order revision
    /// through create, save, review and confirm, and records a fresh acceptance against the
    /// resulting baseline. Editable runs before the ManageBank check, so both edit and bank rights
    /// are needed.
    /// </summary>
    public AcceptedSolution ConfirmCollectionAccount(string order,string expectedBaseline,string bankId,int bankRevision,string evidence,bool confirmed)
    {lock(session.Gate){var actor=Editable(order);session.Auth.Require(Permission.ManageBank);var accepted=Current(order)??throw new InvalidOperationException("请先完成成交确认。");var b=session.Baselines.Get(accepted.BaselineId).Data;
        if(b.Id!=expectedBaseline||!confirmed||string.IsNullOrWhiteSpace(evidence))throw new InvalidOperationException("请核对当前收款资料并明确确认，资料已变化时须重新打开。");
        var bank=session.Banks.ListApproved().SingleOrDefault(x=>x.Id==bankId&&x.Revision==bankRevision)??throw new ArgumentException("账户未获批准、已停用或已变化。");
        if(bank.TestOnly&&!session.Beta.IsTest(order))throw new ArgumentException("测试账户不能用于正式业务。");
        if(bank.Currency!=b.Terms.Currency)throw new ArgumentException("请选择与本次成交币种一致的账户。");
        // If the baseline already carries this exact account id and revision, nothing is written
        // and the existing acceptance is returned, so a repeated call is harmless.
        if(b.Bank?.Id==bank.Id&&b.Bank.Revision==bank.Revision)return accepted;
        var solution=Get(order,accepted.SolutionId,accepted.SolutionVersion);
        // The accepted solution's terms must still equal the baseline's terms. Otherwise the new
        // revision would silently carry other, unreviewed changes along with the bank binding.
        if(Json(solution.Terms)!=Json(b.Terms))throw new InvalidOperationException("当前成交条件与方案不一致，请先核对已有变更。");
        return session.Db.Compose(()=>{var terms=b.Terms with{BankId=bank.Id,BankVersion=bank.Revision};
            // Rechecked inside the composed write: if any later version of this solution exists,
            // the bank change would be based on a stale version.
            if(Solutions(order).Where(x=>x.Id==solution.Id).Max(x=>x.Version)!=solution.Version)throw new InvalidOperationException("已有未完成的方案变更，请先处理该变更再确认账户。");
            var saved=Save(solution with{Terms=terms,Evidence=evidence},solution.Version);
            // Each revision step returns a new EditVersion, and the next step must be passed that
            // value, so the four calls must run in this order.
            var revision=session.Baselines.CreateRevision(order,evidence);
            revision=session.Baselines.SaveRevision(revision.Id,revision.EditVersion,terms,evidence);
            revision=session.Baselines.Review(revision.Id,revision.EditVersion);
            AcceptedSolution? result=null;
            // Current(order) only finds an acceptance whose BaselineId is the current baseline.
            // After confirmation a new baseline becomes current, so this new acceptance must be
            // appended inside the callback to keep the deal counted as accepted.
            session.Baselines.ConfirmRevisionCore(revision.Id,revision.EditVersion,true,accepted.QuoteId,next=>{result=new AcceptedSolution(Id(),order,saved.Id,saved.Version,accepted.QuoteId,next.Data.Id,evidence,actor.Id,Now);Append("确认成交方案",result.Id,1,order,result,actor);});
            // result stays null if ConfirmRevisionCore never invokes the callback, and that is
            // reported as an incomplete change.
            return result??throw new InvalidOperationException("收款资料变更未完成。");});}}
    /// <summary>
    /// An explicit ValidUntil decides alone and is valid through that day inclusive. For example,
    /// ValidUntil equal to today gives true, and yesterday gives false even with a confirmation.
    /// Without it, the price counts only if a transaction confirmation dated today has evidence,
    /// and the confirmed scope quantity, a positive quantity and confirmed trust are all present.
    /// Dates use the local machine's today.
    /// </summary>
    public static bool SupplierPriceCurrent(SupplierPriceEvidence p)
    {
        if(p.ValidUntil is DateOnly until)return until>=DateOnly.FromDateTime(DateTime.Today);
        var confirmation=p.TransactionConfirmation;
        return confirmation!=null&&confirmation.Date==DateOnly.FromDateTime(DateTime.Today)&&!string.IsNullOrWhiteSpace(confirmation.Evidence)&&p.Scope?.QuantityTrust==UnitTrust.Confirmed&&p.Quantity>0&&p.Trust==UnitTrust.Confirmed;
    }
    /// <summary>
    /// Gives the display text for the same two cases as SupplierPriceCurrent: a dated validity,
    /// marked expired when it is before today, or otherwise the confirmation wording.
    /// </summary>
    public static string SupplierValidity(SupplierPriceEvidence p)
    {
        if(p.ValidUntil is DateOnly until)return (until<DateOnly.FromDateTime(DateTime.Today)?"已过期：":"厂家有效期：")+until.ToString("yyyy-MM-dd");
        return SupplierPriceCurrent(p)?"已人工记录厂家对本次交易的确认（未承诺通用有效期）":"厂家未提供有效期 / 尚需确认本次交易";
    }
    /// <summary>
    /// Resolves the working solution version for a quote. It uses the version noted by the latest
    /// DealConditionReview for that quote, or else the version the quote was bound to. Single
    /// throws when the quote has no link for this order.
    /// </summary>
    public SolutionVersion DealReview(string order,string quoteId){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);var link=Quotes(order).Single(x=>x.QuoteId==quoteId);var review=Read<DealConditionReview>("成交条件补充",order).LastOrDefault(x=>x.QuoteId==quoteId);return Get(order,link.SolutionId,review?.Version??link.SolutionVersion);}}
    /// <summary>
    /// Compares two pricing inputs while ignoring each cost's Source, Date, Notes and Certainty.
    /// Turning an estimated cost of 100 into an actual cost of 100 counts as the same. Changing it
    /// to 120, or changing any product, rate or currency, does not.
    /// </summary>
    private static bool SameEconomics(PricingInput a,PricingInput b)
    {
        static CostItem Clean(CostItem c)=>c with{Source="",Date=null,Notes="",Certainty=CostCertainty.Unknown};
        return Json(a with{Costs=a.Costs.Select(Clean).ToArray()})==Json(b with{Costs=b.Costs.Select(Clean).ToArray()});
    }
    /// <summary>
    /// Stores a condition-only revision before the deal. The proposed pricing must keep the quote's
    /// economics, so the bound quote stays valid. The appended DealConditionReview is what
    /// DealReview follows afterwards. Pass composed=true only when the caller is already inside
    /// session.Db.Compose.
    /// </summary>
    private SolutionVersion SaveReview(string quoteId,SolutionVersion current,SolutionVersion proposed,string evidence,bool composed=false)
    {
        var actor=Editable(current.OrderId);var q=session.Pricing.Get(quoteId);
        // Once an acceptance exists for the current baseline, changes must go through order
        // revisions instead.
        if(Current(current.OrderId)!=null)throw new ArgumentException("已成交，请使用订单变更。");
        if(string.IsNullOrWhiteSpace(evidence)||!SameEconomics(q.Version.Internal.Input,proposed.Pricing))throw new ArgumentException("成本金额、币种或计价条件改变，请修订方案并重新核价；原报价保持。");
        SolutionVersion Store(){var saved=Save(proposed with{Evidence=evidence},current.Version);var review=new DealConditionReview(Id(),current.OrderId,quoteId,current.Id,current.Version,saved.Version,evidence,actor.Id,Now);Append("成交条件补充",review.Id,1,current.OrderId,review,actor);return saved;}
        return composed?Store():session.Db.Compose(()=>Store());
    }
    /// <summary>
    /// Marks one non-purchase cost as confirmed from its provider. SaveReview ignores Certainty and
    /// Source but compares amounts against the quote. The confirmed amount must therefore equal the
    /// amount already quoted, and a different figure is rejected there and needs a requote. Single
    /// throws if cost.Id is not in the current version.
    /// </summary>
    public SolutionVersion ConfirmDealCost(string order,string quoteId,int expected,CostItem cost,string evidence,bool confirmed)
    {lock(session.Gate){Editable(order);var current=DealReview(order,quoteId);if(current.Version!=expected)throw new ArgumentException("资料已变化，请重新核对。");
        if(current.Pricing.Costs.Single(x=>x.Id==cost.Id).Category=="purchase")throw new ArgumentException("采购费用请通过本产品厂家报价确认，不能绕过厂家价格依据。");
        // An unknown amount is never replaced by zero. The cost must arrive as Actual with an
        // amount, a source and evidence.
        if(!confirmed||cost.Certainty!=CostCertainty.Actual||cost.Amount==null||string.IsNullOrWhiteSpace(evidence)||string.IsNullOrWhiteSpace(cost.Source))throw new ArgumentException("请记录费用提供方的明确金额、来源和确认；未知费用可保留待确认，不能用零代替。");
        return SaveReview(quoteId,current,current with{Pricing=current.Pricing with{Costs=current.Pricing.Costs.Select(x=>x.Id==cost.Id?cost:x).ToArray()}},evidence);}}
    /// <summary>
    /// Records manually confirmed customer and supplier values for named matching fields, then
    /// rebuilds the chain in one composed write. It saves the requirement if changed, a new offer
    /// version, a supplier price linked to it, the purchase cost for the item, and a review version
    /// of the solution. Quantity and PriceConditions are excluded because they change the quotation
    /// itself.
    /// </summary>
    public SolutionVersion ConfirmDealSupplier(string order,string quoteId,int expected,string item,DealFieldConfirmation[] fields,SupplierPriceEvidence price,string evidence,bool confirmed)
    {lock(session.Gate){Editable(order);var current=DealReview(order,quoteId);
        if(current.Version!=expected||!confirmed||string.IsNullOrWhiteSpace(evidence))throw new ArgumentException("请明确核对双方条件及厂家最新报价；资料变化后需重新打开。");
        var offer=Offer(current,current.Offers.Single(x=>x.ItemId==item));var requirement=session.Matching.Current(order,item);
        // The price must belong to the same order, item and supplier as the offer currently bound
        // in the solution.
        if(price.ItemId!=item||price.OrderId!=order||price.SupplierId!=offer.SupplierId)throw new ArgumentException("厂家价格不属于本产品。");
        var customer=requirement.Fields.ToDictionary(x=>x.Key,x=>x.Value);var supplier=offer.Fields.ToDictionary(x=>x.Key,x=>x.Value);
        foreach(var f in fields)
        {
            if(!session.Matching.Fields(order,item).Any(x=>x.Id==f.Field)||f.Field is "PriceConditions" or "Quantity")throw new ArgumentException("数量或计价变化请使用报价修订。");
            if(string.IsNullOrWhiteSpace(f.Customer)||string.IsNullOrWhiteSpace(f.Supplier))throw new ArgumentException("未明确的条件请继续保留待确认，不能自动填写一致。");
            // Each confirmed field replaces the whole evidence list for that key with a single
            // manual entry. The customer and supplier confirmed flags are kept separately.
            customer[f.Field]=[new RequirementEvidence(f.Customer,"",evidence,RequirementSourceKind.Manual,f.CustomerConfirmed,null,null)];
            supplier[f.Field]=[new RequirementEvidence(f.Supplier,"",evidence,RequirementSourceKind.Manual,f.SupplierConfirmed,null,null)];
        }
        return session.Db.Compose(()=>{
            // The requirement is saved only when the JSON differs, so unchanged confirmations keep
            // the existing requirement id.
            var r=Json(customer)==Json(requirement.Fields)?requirement:session.Matching.SaveRequirement(order,item,customer,evidence,requirement.Id,null,null);
            // Meaning reviews carry over only for fields whose customer and supplier fact
            // snapshots are byte-for-byte unchanged. Any edited field loses its review and must be
            // reviewed again.
            var reviews=(offer.MeaningReviews??new Dictionary<string,FieldMeaningReview>()).Where(x=>x.Value.CustomerFacts==Json(r.Fields.GetValueOrDefault(x.Key)??[])&&x.Value.SupplierFacts==Json(supplier.GetValueOrDefault(x.Key)??[])).ToDictionary(x=>x.Key,x=>x.Value with{RequirementId=r.Id});
            var material=offer.MaterialReview;
            // The material review survives only if both Specifications snapshots are unchanged.
            // Otherwise it is dropped.
            if(material!=null)material=material.CustomerSpecification==Json(r.Fields.GetValueOrDefault("Specifications")??[])&&material.SupplierSpecification==Json(supplier.GetValueOrDefault("Specifications")??[])?material with{RequirementId=r.Id}:null;
            // PriceId is cleared here, and the new supplier price is attached to this saved offer
            // by SaveSupplier on the next line.
            var saved=session.Matching.SaveOffer(offer with{RequirementId=r.Id,Fields=supplier,PriceId=null,MeaningReviews=reviews,MaterialReview=material,Source=evidence},offer.Version);
            var p=session.PricingExperience.SaveSupplier(price with{Source=evidence},true,saved.Id);
            // The newest offer version that carries the new price id is the one the solution will
            // point to. The kept reviews are written onto that version as well.
            var linked=session.Matching.Offers(order).Last(x=>x.PriceId==p.Id);
            linked=session.Matching.SaveOffer(linked with{MeaningReviews=reviews,MaterialReview=material},linked.Version);
            // Only the purchase cost of this item changes. Certainty becomes Actual only for a
            // confirmed supplier price. SaveReview still requires the amount and currency to equal
            // the quoted cost, so a different supplier price ends in a requote.
            var costs=current.Pricing.Costs.Select(c=>c.ItemId!=item||c.Category!="purchase"?c:c with{Amount=p.Price,Currency=p.Currency,PricingBasis=c.PricingBasis,Certainty=p.Trust==UnitTrust.Confirmed?CostCertainty.Actual:CostCertainty.Estimated,Source=evidence,Date=p.Date}).ToArray();
            // composed is true because this already runs inside Compose.
            return SaveReview(quoteId,current,current with{Offers=current.Offers.Select(x=>x.ItemId==item?new SolutionOffer(item,linked.Id,linked.Version,r.Id):x).ToArray(),Pricing=current.Pricing with{Costs=costs}},evidence,true);
        });}}
    /// <summary>
    /// Clears the quote's recheck flag after a person re-verifies the current deal version against
    /// the original quote. The customer validity date must be today or later. Every other
    /// acceptance issue must already be resolved.
    /// </summary>
    public void RevalidateDealQuotation(string order,string quoteId,int expected,string evidence,bool confirmed)
    {lock(session.Gate){var actor=Editable(order);var current=DealReview(order,quoteId);var q=session.Pricing.Get(quoteId);
        if(current.Version!=expected||!confirmed||string.IsNullOrWhiteSpace(evidence)||!HasQuotationSource(order,current.Id,current.Version,quoteId))throw new ArgumentException("请核对本版成交条件与原报价。");
        if(q.Version.Customer.ValidUntil is not DateOnly until||until<DateOnly.FromDateTime(DateTime.Today))throw new ArgumentException("客户报价有效期未明确或已过期，请修订报价。");
        // Only the recheck or expiry message is ignored, because this call is what clears it. The
        // text must stay identical to the message added at the end of AcceptanceIssues.
        var issues=AcceptanceIssues(order,current.Id,current.Version,quoteId).Where(x=>x!="报价需要重算或有效期尚未确认。").ToArray();
        if(issues.Length!=0)throw new ArgumentException(string.Join("\n",issues));
        // Clears needs_recheck, increments the state revision and records a reason, while the
        // quote's stored calculation and amounts stay as they are.
        session.Db.Write(()=>{session.Db.Execute("UPDATE quotation_states SET needs_recheck=0,revision=revision+1,reason=$r WHERE quote_id=$q",("$r","逐项核对成交来源；原报价计算与金额保持"),("$q",quoteId));session.Audit.Append(actor,"成交前重新核对原报价",quoteId,q,new{version=current.Version,evidence});return 0;});}}
    /// <summary>
    /// Saves supplementary deal terms, such as payment or inspection, as a new solution version
    /// plus a DealConditionReview. Save then re-runs all solution validation on the new terms.
    /// </summary>
    public SolutionVersion SaveDealConditions(string order,string quoteId,int expected,DealTerms terms,string evidence)
    {lock(session.Gate){var actor=Editable(order);var current=DealReview(order,quoteId);
        if(current.Version!=expected)throw new ArgumentException("成交条件已变化，请重新打开核对。");
        if(Current(order)!=null)throw new ArgumentException("已经成交，请通过订单变更修改条件。");
        if(string.IsNullOrWhiteSpace(evidence))throw new ArgumentException("请保留本次补充条件的客户回复或人工记录。");
        var before=current.Terms;
        // Lines, total, currency, trade term, named place and precision must be identical. Any
        // change to these is a requote, not a supplement.
        if(Json(terms.Lines)!=Json(before.Lines)||terms.Total!=before.Total||terms.Currency!=before.Currency||terms.TradeTerm!=before.TradeTerm||terms.NamedPlace!=before.NamedPlace||Json(terms.Precision)!=Json(before.Precision))throw new ArgumentException("产品、数量、价格、币种或贸易范围发生变化，请修订报价；不能作为条件补充保存。");
        return session.Db.Compose(()=>{var saved=Save(current with{Terms=terms,Evidence=evidence},expected);var review=new DealConditionReview(Id(),order,quoteId,current.Id,expected,saved.Version,evidence,actor.Id,Now);Append("成交条件补充",review.Id,1,order,review,actor);return saved;});}}
    /// <summary>
    /// True when the quote is linked to this solution id and either links exactly this version, or
    /// the latest review for the quote produced this version with pricing economically equal to the
    /// quote's input. For example, a quote bound to v2 whose latest review produced v3 accepts both
    /// v2 and v3, but not a v4 saved by other means.
    /// </summary>
    private bool HasQuotationSource(string order,string id,int version,string quoteId)
    {
        var link=Quotes(order).SingleOrDefault(x=>x.QuoteId==quoteId);
        if(link==null||link.SolutionId!=id)return false;
        if(link.SolutionVersion==version)return true;
        var review=Read<DealConditionReview>("成交条件补充",order).LastOrDefault(x=>x.QuoteId==quoteId);
        return review!=null&&review.SolutionId==id&&review.Version==version&&SameEconomics(Get(order,id,version).Pricing,session.Pricing.Get(quoteId).Version.Internal.Input);
    }
    /// <summary>
    /// ISO 8601 round-trip UTC text, used for every Utc and timestamp field written here.
    /// </summary>
    private static string Now => DateTime.UtcNow.ToString("O");
    /// <summary>
    /// 32 hex digits with no hyphens.
    /// </summary>
    private static string Id()=>Guid.NewGuid().ToString("N");
    private static string Json<T>(T value)=>OrderService.Json(value);
    /// <summary>
    /// Requires edit rights and an order that is not completed, cancelled or paused, and returns
    /// the user for audit entries.
    /// </summary>
    private UserInfo Editable(string order){var a=session.Auth.Require(Permission.EditOrders);if(session.Orders.Get(order).Status is OrderStatus.Completed or OrderStatus.Cancelled or OrderStatus.Paused)throw new InvalidOperationException("已结束或暂停的业务只可查看历史方案。");return a;}
    /// <summary>
    /// Rows come back in rowid order, that is in insert order, so LastOrDefault callers get the
    /// most recent record.
    /// </summary>
    private T[]Read<T>(string kind,string order)=>session.Db.Query("SELECT data_json FROM negotiation_records WHERE kind=$k AND order_id=$o ORDER BY rowid",r=>OrderService.Decode<T>(r.GetString(0)),("$k",kind),("$o",order)).ToArray();
    /// <summary>
    /// Inserts positionally as kind, id, version, order and JSON, then writes an audit entry. It
    /// opens no write scope of its own, so callers wrap it in Db.Write or Compose.
    /// </summary>
    private void Append<T>(string kind,string id,int version,string order,T data,UserInfo a)
    {session.Db.Execute("INSERT INTO negotiation_records VALUES($k,$i,$v,$o,$j)",("$k",kind),("$i",id),("$v",version),("$o",order),("$j",Json(data)));session.Audit.Append(a,"保存"+kind,id,null,data);}
    /// <summary>
    /// Returns every stored version of every solution for the order, oldest first.
    /// </summary>
    public SolutionVersion[]Solutions(string order){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return Read<SolutionVersion>("方案",order);}}
    /// <summary>
    /// The lock and read permission come from Solutions. A missing id and version pair throws, and
    /// so does a duplicated one.
    /// </summary>
    public SolutionVersion Get(string order,string id,int version)=>Solutions(order).SingleOrDefault(x=>x.Id==id&&x.Version==version)??throw new ArgumentException("方案版本不存在或不属于本业务。");
    public NegotiationEvent[]Events(string order){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return Read<NegotiationEvent>("谈判",order);}}
    public AcceptedSolution[]Accepted(string order){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return Read<AcceptedSolution>("确认成交方案",order);}}
    /// <summary>
    /// Returns the newest acceptance tied to the current baseline. It is null when there is no
    /// baseline, or when every acceptance points at an older baseline.
    /// </summary>
    public AcceptedSolution? Current(string order){lock(session.Gate){var baseline=session.Baselines.Current(order);return Accepted(order).LastOrDefault(x=>x.BaselineId==baseline?.Data.Id);}}
    public SolutionQuote[]Quotes(string order){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return session.Db.Query("SELECT data_json FROM solution_quote_links WHERE order_id=$o ORDER BY rowid",r=>OrderService.Decode<SolutionQuote>(r.GetString(0)),("$o",order)).ToArray();}}
    /// <summary>
    /// Runs the historical match for each bound offer version. The proposed-quotation mode applies
    /// only to alternative solutions that carry a Proposal uncertainty.
    /// </summary>
    public RequirementMatch[]Match(SolutionVersion s,SpecStage stage=SpecStage.BeforeDeal,bool proposedQuotation=false){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return s.Offers.Select(x=>session.Matching.HistoricalCheck(s.OrderId,x.RequirementId,x.OfferId,x.Version,stage,proposedQuotation&&s.Origin==SolutionOrigin.Alternative&&s.Uncertainties.Any(u=>u.Field=="Proposal"))).ToArray();}}
    /// <summary>
    /// Requires the exact offer version with the same item and requirement. Any mismatch throws
    /// instead of falling back to another version.
    /// </summary>
    private SupplyProposal Offer(SolutionVersion s,SolutionOffer x)=>session.Matching.Offers(s.OrderId).Single(o=>o.Id==x.OfferId&&o.Version==x.Version&&o.ItemId==x.ItemId&&o.RequirementId==x.RequirementId);
    /// <summary>
    /// For example, with TradeTerm FOB and NamedPlace Port, both "fob port" and "FOB Port,
    /// Incoterms® 2020" match, while "FOB Port 2020" does not.
    /// </summary>
    private static bool SameTradeCondition(string value,DealTerms terms)
    {
        // 接受贸易术语与地点后附 Incoterms 2020 的几种写法（空格或半角逗号）。
        string supplied=value.Trim();
        string expected=(terms.TradeTerm+" "+terms.NamedPlace).Trim();
        string[] accepted={"",", Incoterms 2020", ", Incoterms® 2020"," Incoterms 2020"," Incoterms® 2020"};
        return accepted.Any(suffix=>string.Equals(supplied,expected+suffix,StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Validates and appends a new solution version. Each product needs its own offer with a
    /// confirmed price source, and the purchase cost must mirror that price. Product snapshots must
    /// agree with confirmed supplier fields. Terms must agree with the offers and with a fresh
    /// precision calculation. Ids are kept across versions, and versions count up from 1.
    /// </summary>
    public SolutionVersion Save(SolutionVersion input,int expected=0)
    {
        lock(session.Gate){var a=Editable(input.OrderId);var old=Solutions(input.OrderId).LastOrDefault(x=>x.Id==input.Id);
            if(!Enum.IsDefined(input.Origin)||input.Name.Length>200||input.Evidence.Length>8000)throw new ArgumentException("方案名称、来源类型或说明无效。");
            // Optimistic concurrency: a new solution must pass expected 0, and an existing one
            // must pass its latest version, which becomes expected+1.
            if((old?.Version??0)!=expected||string.IsNullOrWhiteSpace(input.Name)||string.IsNullOrWhiteSpace(input.Evidence))throw new ArgumentException("方案已变化或缺少名称、建立依据。");
            // Offers and products must cover the same item set, one offer per item. Products A and
            // B with offers A and A fail because only 1 distinct item is bound to 2 offers.
            if(input.Offers.Length==0||input.Offers.Select(x=>x.ItemId).Distinct().Count()!=input.Offers.Length||!input.Offers.Select(x=>x.ItemId).Order().SequenceEqual(input.Pricing.Products.Select(x=>x.ItemId).Order()))throw new ArgumentException("每个方案产品必须独立绑定厂家方案。");
            foreach(var x in input.Offers)
            {
                var o=Offer(input,x);var p=input.Pricing.Products.Single(db=>db.ItemId==x.ItemId);
                if(o.PriceId is null)throw new ArgumentException("请先确认本厂家方案的价格与计价条件。");
                var price=session.PricingExperience.SupplierPrices(input.OrderId).Single(y=>y.Id==o.PriceId);
                if(price.ProductVersionId!=(p.ProductVersionId??""))throw new ArgumentException("厂家报价的产品版本与本方案不同，请重新确认产品、单位和价格。");
                var cost=input.Pricing.Costs.Where(c=>c.ItemId==x.ItemId&&c.Category=="purchase"&&c.Included).ToArray();
                // Exactly one included purchase cost per item must equal the bound price in amount
                // and currency. It must be charged per input unit and priced on the same basis as
                // the supplier price.
                if(cost.Length!=1||cost[0].Amount!=price.Price||cost[0].Currency!=price.Currency||cost[0].Basis!=CostBasis.PerInputUnit||!UnambiguousLegacyBasis(input.Pricing,p,cost[0])||PurchaseBasis(input.Pricing,p,cost[0])!=price.Basis)throw new ArgumentException("采购成本必须来自当前绑定的厂家价格，不能沿用另一家成本或计价单位。");
                if(price.Trust!=UnitTrust.Confirmed&&cost[0].Certainty==CostCertainty.Actual)throw new ArgumentException("预估厂家价格不能变成已确认成本。");
                // Only quantity values that parse as plain invariant decimals are compared. Values
                // such as "1,000" or "-5" do not parse and are skipped.
                if((o.Fields.GetValueOrDefault("Quantity")??[]).Any(v=>decimal.TryParse(v.Value,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var d)&&d!=p.InputQuantity))throw new ArgumentException("方案数量与厂家报价条件不同，请重新确认厂家方案。");
            }
            foreach(var p in input.Pricing.Products)
            {
                // Each pricing product needs a terms line with the same id, product version, names
                // and specification.
                var line=input.Terms.Lines.SingleOrDefault(l=>l.Id==p.ItemId);if(line==null||line.ProductVersionId!=p.ProductVersionId||line.Name!=p.Name||line.EnglishName!=p.EnglishName||line.Specification!=p.Specifications)throw new ArgumentException("产品名称、版本及规格必须与方案计算快照一致。");
                var price=Offer(input,input.Offers.Single(x=>x.ItemId==p.ItemId));
                // 厂家已确认的型号、材质和颜色必须与冻结的产品快照一致。
                foreach(var field in new[]{"Model","Material","Color"})
                {
                    // A frozen value that is empty or whitespace disables the check for that
                    // field.
                    string? frozen=line.ProductSnapshot?.Value(field);
                    if(!string.IsNullOrWhiteSpace(frozen)&&(price.Fields.GetValueOrDefault(field)??[]).Any(v=>v.Confirmed&&!string.Equals(v.Value.Trim(),frozen.Trim(),StringComparison.Ordinal)))
                        throw new ArgumentException($"厂家提出了不同的"+field+"，请先建立并确认对应产品规格版本，不能继续沿用原产品快照。");
                }
                // Specifications are compared after trimming and are case-sensitive, and only
                // confirmed supplier values count.
                if((price.Fields.GetValueOrDefault("Specifications")??[]).Any(v=>v.Confirmed&&v.Value.Trim()!=p.Specifications.Trim()))throw new ArgumentException("厂家方案规格与报价产品不同，请重新绑定正确方案。");
            }
            // 包装、交货和交易条件必须来自被选中的厂家方案。
            foreach(var x in input.Offers)
            {
                var proposal=Offer(input,x);
                // Each confirmed supplier value must equal the term after trimming. With several
                // offers, Packing and Delivery may instead appear inside the combined term text,
                // and TradeTerm may also match through SameTradeCondition.
                foreach(var pair in new[]{("Packing",input.Terms.Packing),("Delivery",input.Terms.Delivery),("TradeTerm",input.Terms.TradeTerm)})
                    if((proposal.Fields.GetValueOrDefault(pair.Item1)??[]).Any(v=>v.Confirmed&&v.Value.Trim()!=pair.Item2.Trim()&&
                        !(input.Offers.Length>1&&(pair.Item1=="Packing"||pair.Item1=="Delivery")&&pair.Item2.Contains(v.Value,StringComparison.Ordinal))&&
                        !(pair.Item1=="TradeTerm"&&SameTradeCondition(v.Value,input.Terms))))throw new ArgumentException($"交易条件与厂家方案不同：{pair.Item1}。请先确认新厂家方案与价格范围。");
            }
            // Terms are normalized before comparison, and it is the normalized terms that get
            // stored.
            var terms=session.Baselines.Normalize(input.Terms);var result=PrecisionCalculator.Calculate(input.Pricing,session.Pricing.Catalog(),session.Pricing.Policy());
            if(result.Errors.Length!=0)throw new ArgumentException(string.Join('\n',result.Errors));
            // The stored terms must reproduce the calculator's result exactly: currency, trade
            // term, place, total, and per line the quantity, unit, unit price and amount.
            if(terms.Currency!=input.Pricing.Currency||terms.TradeTerm!=input.Pricing.TradeTerm||terms.NamedPlace!=input.Pricing.NamedPlace||terms.Total!=result.TotalPrice||terms.Lines.Length!=result.Lines.Length||terms.Lines.Any(l=>!result.Lines.Any(c=>c.ItemId==l.Id&&c.Quantity==l.Quantity&&c.Unit==l.Unit&&c.UnitPrice==l.UnitPrice&&c.Amount==l.Amount)))throw new ArgumentException("方案交易条件与精确计算结果不一致。");
            if(input.Uncertainties.Any(u=>string.IsNullOrWhiteSpace(u.Source)||string.IsNullOrWhiteSpace(u.Description)))throw new ArgumentException("待确认项必须保留来源和确认方向。");
            // The actor and timestamp are overwritten here, so callers cannot set them.
            var saved=input with{Id=old?.Id??Id(),Version=expected+1,Terms=terms,Actor=a.Id,Utc=Now};
            return session.Db.Write(()=>{Append("方案",saved.Id,saved.Version,saved.OrderId,saved,a);return saved;});
        }
    }
    /// <summary>
    /// Links a quote to one solution version. The solution's pricing must equal the quote's
    /// internal input exactly, with no SameEconomics leniency. Rebinding to the same version
    /// returns the existing link. Binding a quote that is already linked to another version throws.
    /// A JSON snapshot of the solution is stored with the link.
    /// </summary>
    public SolutionQuote BindQuote(string order,string id,int version,string quoteId){lock(session.Gate){var actor=Editable(order);var s=Get(order,id,version);var q=session.Pricing.Get(quoteId);if(q.Version.OrderId!=order||Json(s.Pricing)!=Json(q.Version.Internal.Input))throw new ArgumentException("这份报价不属于当前方案的冻结输入，请重新核价。");var existing=Quotes(order).SingleOrDefault(x=>x.QuoteId==quoteId);if(existing!=null){if(existing.SolutionId!=id||existing.SolutionVersion!=version)throw new ArgumentException("报价已绑定其他方案版本。");return existing;}
        var value=new SolutionQuote(quoteId,id,version,order,Json(s),actor.Id,Now);return session.Db.Write(()=>{session.Db.Execute("INSERT INTO solution_quote_links VALUES($q,$i,$v,$o,$j)",("$q",quoteId),("$i",id),("$v",version),("$o",order),("$j",Json(value)));session.Audit.Append(actor,"方案绑定报价版本",id,null,value);return value;});}}
    /// <summary>
    /// Collects every reason a solution version cannot yet be accepted for a quote, without
    /// duplicates. An empty array means AcceptCore may proceed.
    /// </summary>
    public string [] AcceptanceIssues(string order,string id,int version,string quoteId)
    {lock(session.Gate){var s=Get(order,id,version);var issues=new List<string>();
        if(!HasQuotationSource(order,id,version,quoteId))issues.Add("报价未绑定当前方案版本。");
        // For each offer, the checks are whether the customer requirement changed, whether the
        // supplier price needs rechecking, and whether a newer offer version exists than the bound
        // one.
        foreach(var x in s.Offers){if(!session.Matching.RequirementConditionsUnchanged(order,x.ItemId,x.RequirementId))issues.Add("客户需求已经变化，请重新匹配并建立方案版本。");var o=Offer(s,x);if(session.Matching.Check(order,x.OfferId,SpecStage.BeforeDeal).PriceNeedsRecheck)issues.Add("厂家价格条件已变化，需要重新确认。");if(session.Matching.Offers(order).Where(y=>y.Id==x.OfferId).Last().Version!=x.Version)issues.Add("厂家方案已有新版，请核对价格、包装、MOQ和交期。");
            // Each price is judged by SupplierPriceCurrent, so a price without a validity date
            // needs a same-day transaction confirmation.
            var priceKey=o.PriceId;if(priceKey!=null&&!SupplierPriceCurrent(session.PricingExperience.SupplierPrices(order).Single(p=>p.Id==priceKey)))issues.Add("厂家价格有效期需要重新确认："+s.Pricing.Products.Single(p=>p.ItemId==x.ItemId).Name+"。");}
        issues.AddRange(Match(s).SelectMany(m=>m.Rows).Where(r=>r.Blocking).Select(r=>r.Name+"："+r.Why));
        // A critical uncertainty always blocks acceptance. A non-critical one blocks when it must be
        // settled by the deal.
        issues.AddRange(s.Uncertainties.Where(u=>u.Critical||u.Latest<=SpecStage.BeforeDeal).Select(u=>"待确认："+u.Description));
        // Critical costs must be Actual. The category name comes from the catalog, with a generic
        // label for unknown codes.
        issues.AddRange(s.Pricing.Costs.Where(c=>c.Included&&c.Critical&&c.Certainty!=CostCertainty.Actual).Select(c=>"关键费用仍未确认："+(session.Pricing.Catalog().Categories.FirstOrDefault(x=>x.Code==c.Category)?.Name??"其他费用")));
        // With precision data, the quantity must convert with confirmed trust into the sales basis
        // and into the basis of every critical per-input-unit cost. A missing input quantity is
        // converted as 0.
        if(s.Pricing.Precision is var precision&&precision!=null)
            foreach(var p in s.Pricing.Products)
            {var profile=precision.Profiles.Single(x=>x.ItemId==p.ItemId);foreach(var basis in s.Pricing.Costs.Where(c=>c.Included&&c.Critical&&c.ItemId==p.ItemId&&c.Basis==CostBasis.PerInputUnit).Select(c=>c.PricingBasis??profile.Roles.Purchase).Append(profile.Roles.Sales))if(UnitEngine.Convert(p.InputQuantity??0m,p.InputUnit,basis.Unit,precision.Registry,profile).Trust!=UnitTrust.Confirmed)issues.Add("计价或关键成本使用预估换算，请先确认换算依据："+p.Name);}
        if(new[]{s.Terms.Packing,s.Terms.Delivery,s.Terms.Payment,s.Terms.Quality,s.Terms.Inspection,s.Terms.Samples,s.Terms.Other}.Any(string.IsNullOrWhiteSpace))issues.Add("请补齐包装、交货、付款、质量、验货、样品及其他交易约定。");
        // Also blocks when the quote needs recalculation or its customer validity is missing or
        // before today. RevalidateDealQuotation filters this exact text.
        var q=session.Pricing.Get(quoteId);if(q.NeedsRecheck||q.Version.Customer.ValidUntil is not DateOnly until||until<DateOnly.FromDateTime(DateTime.Today))issues.Add("报价需要重算或有效期尚未确认。");
        return issues.Distinct().ToArray();}}
    /// <summary>
    /// Recalculates the solution with one item's price replaced by a target unit price, and reports
    /// the original total beside the scenario's total, cost, profit and margin. The below-minimum
    /// block is turned off so a low target can still be analyzed. Price must be above 0, at most
    /// 10^18, and in the quote currency.
    /// </summary>
    public TargetPriceAnalysis Target(string order,string id,int version,decimal unitPrice,string currency,string itemId)
    {lock(session.Gate){var s=Get(order,id,version);if(unitPrice<=0||unitPrice>1_000_000_000_000_000_000m||currency!=s.Pricing.Currency)throw new ArgumentException("目标价必须为正数且币种与当前报价一致；换币种需重新核算。");
        // Single is used only to throw when itemId is not a product of this solution.
        var original=PrecisionCalculator.Calculate(s.Pricing,session.Pricing.Catalog(),session.Pricing.Policy());_=s.Pricing.Products.Single(x=>x.ItemId==itemId);
        var scenario=PrecisionCalculator.Calculate(s.Pricing with{Products=s.Pricing.Products.Select(x=>x.ItemId==itemId?x with{Rule=new PriceRule(PriceMethod.TargetUnitPrice,unitPrice)}:x).ToArray()},session.Pricing.Catalog(),session.Pricing.Policy()with{BlockBelowMinimum=false});
        if(scenario.Errors.Any())throw new ArgumentException(string.Join('\n',scenario.Errors));
        return new(original.TotalPrice,scenario.TotalPrice,scenario.TotalCost,scenario.Profit,scenario.GrossMargin,currency,scenario.Warnings.Concat(s.Uncertainties.Select(u=>"⚠ 待确认："+u.Description)).ToArray());}}
    /// <summary>
    /// Logs a negotiation step after checking the solution exists, the status is valid and not
    /// Accepted, evidence is present, and any message belongs to the order. If a target price is
    /// given, it runs Target and discards the result, so an unusable target rejects the event.
    /// </summary>
    public NegotiationEvent Record(string order,string id,int version,NegotiationStatus status,string note,string evidence,string? messageId=null,decimal? targetPrice=null,string currency="",string? itemId=null)
    {lock(session.Gate){var a=Editable(order);Get(order,id,version);if(!Enum.IsDefined(status))throw new ArgumentException("谈判状态无效。");if(status==NegotiationStatus.Accepted)throw new ArgumentException("客户接受须使用确认成交方案，不能只改状态。");if(string.IsNullOrWhiteSpace(evidence))throw new ArgumentException("请记录客户反馈或人工操作依据。");if(messageId!=null&&!session.SmartAssist.Messages(order).Any(m=>m.Id==messageId))throw new ArgumentException("来源消息不属于本订单。");if(targetPrice!=null)_=Target(order,id,version,targetPrice.Value,currency,itemId??throw new ArgumentException("请选择目标价对应产品。"));
        // Sending needs a linked quote for this version. A READY quote moves to SENT, an already
        // SENT quote is accepted as it is, and any other status throws.
        if(status==NegotiationStatus.Sent){var link=Quotes(order).LastOrDefault(l=>l.SolutionId==id&&l.SolutionVersion==version)??throw new ArgumentException("请先为当前方案建立报价版本。");var q=session.Pricing.Get(link.QuoteId);if(q.Status==QuoteStatus.READY)session.Pricing.ChangeStatus(link.QuoteId,q.StateRevision,QuoteStatus.SENT);else if(q.Status!=QuoteStatus.SENT)throw new ArgumentException("当前报价尚未通过正式报价检查。");} 
        var e=new NegotiationEvent(Id(),order,id,version,status,note,evidence,messageId,targetPrice,currency,itemId,a.Id,Now,Version);return session.Db.Write(()=>{Append("谈判",e.Id,1,order,e,a);return e;});}}
    /// <summary>
    /// Runs the whole acceptance inside one composed write.
    /// </summary>
    public AcceptedSolution Accept(string order,string id,int version,string quoteId,string evidence,bool explicitlyConfirmed)
    {lock(session.Gate){return session.Db.Compose(()=>AcceptCore(order,id,version,quoteId,evidence,explicitlyConfirmed));}}
    /// <summary>
    /// Returns the existing acceptance for the same solution, version and quote, so a retry writes
    /// nothing. Otherwise it needs explicit confirmation, evidence, no AcceptanceIssues and a SENT
    /// or ACCEPTED quote. A SENT quote moves to ACCEPTED. It then either activates a first baseline
    /// or confirms an order revision, recording the acceptance and an Accepted event in the
    /// callback.
    /// </summary>
    private AcceptedSolution AcceptCore(string order,string id,int version,string quoteId,string evidence,bool explicitlyConfirmed)
    {lock(session.Gate){var a=Editable(order);var accepted=Accepted(order).SingleOrDefault(x=>x.SolutionId==id&&x.SolutionVersion==version&&x.QuoteId==quoteId);if(accepted!=null)return accepted;if(!explicitlyConfirmed||string.IsNullOrWhiteSpace(evidence))throw new ArgumentException("请核对当前方案并记录客户明确接受的依据。");var issues=AcceptanceIssues(order,id,version,quoteId);if(issues.Length!=0)throw new InvalidOperationException(string.Join("\n",issues));var s=Get(order,id,version);var q=session.Pricing.Get(quoteId);
if(q.Status!=QuoteStatus.SENT&&q.Status!=QuoteStatus.ACCEPTED)throw new InvalidOperationException("请先记录当前报价已发送及客户反馈。");
if(q.Status==QuoteStatus.SENT)session.Pricing.ChangeStatus(quoteId,q.StateRevision,QuoteStatus.ACCEPTED);
        accepted=null;var current=session.Baselines.Current(order);
        // No contract yet: a draft baseline for this quote with identical terms is reused, so
        // retries do not pile up drafts. Otherwise a new draft is created.
        if(current==null)
        {
            var baseline=session.Baselines.List(order).FirstOrDefault(b=>b.Status==BaselineStatus.DRAFT&&b.Data.SourceQuoteId==quoteId&&Json(b.Data.Terms)==Json(s.Terms))
                ?? session.Baselines.CreateDraft(quoteId,s.Terms,evidence);
            // The quote reset, the acceptance record and the Accepted negotiation event are
            // written inside the activation callback with the new baseline id.
            session.Baselines.ActivateCore(baseline.Data.Id,true,b=>{
                session.Db.Execute("UPDATE quotation_states SET needs_recheck=0,revision=revision+1,reason=$r WHERE quote_id=$q",("$r","已核对为本次成交方案来源；历史计算快照保持"),("$q",quoteId));session.Audit.Append(a,"确认当前成交报价来源",quoteId,null,new{solution=id,version,baseline=b.Data.Id});
                accepted=new AcceptedSolution(Id(),order,id,version,quoteId,b.Data.Id,evidence,a.Id,Now);Append("确认成交方案",accepted.Id,1,order,accepted,a);
                var acceptance=new NegotiationEvent(Id(),order,id,version,NegotiationStatus.Accepted,"客户已明确接受",evidence,null,null,s.Pricing.Currency,null,a.Id,Now,Version);
                Append("谈判",acceptance.Id,1,order,acceptance,a);
            });
        }
        else
        {
            // 已建立订单合同后，成交条件只能通过订单变更草案生效。
            var products=s.Offers.Select(x=>session.Matching.Requirements(order).Single(r=>r.Id==x.RequirementId).RevisionId).Where(x=>x!=null).Distinct().Cast<string>().ToArray();
            // Requirements already tied to one pending revision reuse it, and with none a new
            // revision is created. Ties to two or more revisions are rejected.
            if(products.Length>1)throw new InvalidOperationException("当前产品需求关联多个变更草稿，请先合并到同一订单变更并重新核对。");
            var revision=products.Length==1?session.Baselines.Revision(products[0]):session.Baselines.CreateRevision(order,evidence);
            // The revision must start from the current baseline and still be open.
            if(revision.FromBaseline!=current.Data.Id||revision.Status is RevisionStatus.CONFIRMED or RevisionStatus.CANCELLED)throw new InvalidOperationException("方案所关联订单变更已过期，请从当前成交条件建立新变更。");
            revision=session.Baselines.SaveRevision(revision.Id,revision.EditVersion,s.Terms,evidence);
            revision=session.Baselines.Review(revision.Id,revision.EditVersion);
            session.Baselines.ConfirmRevisionCore(revision.Id,revision.EditVersion,true,quoteId,b=>{
                session.Db.Execute("UPDATE quotation_states SET needs_recheck=0,revision=revision+1,reason=$r WHERE quote_id=$q",("$r","已核对为本次成交方案来源；历史计算快照保持"),("$q",quoteId));session.Audit.Append(a,"确认当前成交报价来源",quoteId,null,new{solution=id,version,baseline=b.Data.Id});
                accepted=new AcceptedSolution(Id(),order,id,version,quoteId,b.Data.Id,evidence,a.Id,Now);Append("确认成交方案",accepted.Id,1,order,accepted,a);
                var acceptance=new NegotiationEvent(Id(),order,id,version,NegotiationStatus.Accepted,"客户已明确接受",evidence,null,null,s.Pricing.Currency,null,a.Id,Now,Version);
                Append("谈判",acceptance.Id,1,order,acceptance,a);
});
        }
        // accepted stays null if the callback never ran.
        return accepted??throw new InvalidOperationException("成交事务未完成。");}}
    /// <summary>
    /// Creates a quote from a solution version and binds it. The caller's GUID is hashed with the
    /// solution id and version, using the first 16 bytes of SHA-256. The same solution, version and
    /// request id therefore always yield the same derived id, while other solutions reusing that
    /// request id get different ones.
    /// </summary>
    public SolutionQuote CreateQuote(string order,string id,int version,string requestId)
    {lock(session.Gate){Editable(order);var s=Get(order,id,version);if(!Guid.TryParse(requestId,out var provided))throw new ArgumentException("提交标识无效。");
        provided=new Guid(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{id}:{version}:{requestId}"))[..16]);
        var request=provided.ToString();var q=session.Pricing.CreateSolutionVersion(s,request);return BindQuote(order,id,version,q.Version.Id);}}
    /// <summary>
    /// Returns a fixed caution followed by one line for each historical exchange rate stored in the
    /// solution.
    /// </summary>
    public string[]ReuseWarnings(string order,string id,int version)
    {var s=Get(order,id,version);return new List<string>{"历史方案仅供参考，厂家价格、汇率、物流费用、政策及交期需要重新确认。"}.Concat(s.Pricing.Rates.Select(r=>$"历史汇率：{r.From}/{r.To} {r.Rate}，{r.Date}")).ToArray();}
    /// <summary>
    /// Turns an accepted SmartAssist candidate from this order's customer message into a Feedback
    /// event. A price candidate must parse as an invariant decimal, and its unit must equal the
    /// solution's sales basis label. For example, a basis of 1 pcs gives "pcs" and a basis of 1000
    /// pcs gives "1000 pcs".
    /// </summary>
    public NegotiationEvent ImportFeedback(string order,string id,int version,string analysisId,string candidateId,string? itemId=null)
    {lock(session.Gate){Editable(order);var analysis=session.SmartAssist.Analysis(analysisId);var msg=session.SmartAssist.Messages(order).SingleOrDefault(m=>m.Id==analysis.MessageId);if(msg==null||msg.Role!=MessageRole.Customer)throw new ArgumentException("请选择本订单客户的原始消息。");var candidate=analysis.Candidates.Single(x=>x.Id==candidateId);var decision=session.SmartAssist.Decisions(analysisId).LastOrDefault(x=>x.CandidateId==candidateId);if(decision==null||!decision.Accepted)throw new ArgumentException("请先明确确认候选，不能直接使用可能值。");
        // The evidence text SmartAssist:decisionId makes the import idempotent per solution
        // version, and the earlier event is returned.
        var current=Events(order).LastOrDefault(e=>e.Evidence=="SmartAssist:"+decision.Id&&e.SolutionId==id&&e.SolutionVersion==version);if(current!=null)return current;
        decimal? target=null;if(candidate.Field is "Price" or "TargetPrice"){if(!decimal.TryParse(decision.Value,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var d))throw new ArgumentException("目标价仍不明确。");target=d;var s=Get(order,id,version);var product=s.Pricing.Products.Single(x=>x.ItemId==(itemId??candidate.ItemId));var basis=s.Pricing.Precision?.Profiles.Single(x=>x.ItemId==product.ItemId).Roles.Sales??new PricingBasis(product.QuoteUnit,1);var expected=basis.Per==1?basis.Unit:basis.Per.ToString(CultureInfo.InvariantCulture)+" "+basis.Unit;if(decision.Unit!=expected)throw new ArgumentException("目标价计价单位与本方案不同，请明确换算后再测算。");}
        return Record(order,id,version,NegotiationStatus.Feedback,"客户已确认信息："+candidate.Label+" / "+decision.Value+"；需要核对方案影响，未自动确认成交。","SmartAssist:"+decision.Id,msg.Id,target,decision.Currency,itemId??candidate.ItemId);}}
    /// <summary>
    /// Imports a confirmed customer communication value as a Feedback event, keyed by
    /// Communication:valueId so that repeats return the earlier event. A target price needs the
    /// same sales-basis unit label check as ImportFeedback and is parsed with the invariant
    /// culture.
    /// </summary>
    public NegotiationEvent ImportCommunication(string order,string id,int version,string communicationId)
    {lock(session.Gate){Editable(order);var item=session.Communication.Get(communicationId);var value=session.Communication.Values(order).SingleOrDefault(b=>b.Id==item.BusinessValueId);if(item.OrderId!=order||value==null||!value.Confirmed||value.Role!=MessageRole.Customer||item.Status is not (CommunicationStatus.Confirmed or CommunicationStatus.Resolved))throw new ArgumentException("请先确认本订单客户沟通事项，不能采用未确认候选。");
        var evidence="Communication:"+value.Id;var current=Events(order).LastOrDefault(e=>e.Evidence==evidence&&e.SolutionId==id&&e.SolutionVersion==version);if(current!=null)return current;
        decimal? target=null;if(value.Field=="TargetPrice"){var s=Get(order,id,version);var product=s.Pricing.Products.Single(x=>x.ItemId==value.ProductItemId);var basis=s.Pricing.Precision?.Profiles.Single(x=>x.ItemId==product.ItemId).Roles.Sales??new PricingBasis(product.QuoteUnit,1);var expected=basis.Per==1?basis.Unit:basis.Per.ToString(CultureInfo.InvariantCulture)+" "+basis.Unit;if(value.Unit!=expected)throw new ArgumentException("客户目标价计价基数与方案不同，请明确确认后再测算。");target=decimal.Parse(value.Value,CultureInfo.InvariantCulture);}
        return Record(order,id,version,NegotiationStatus.Feedback,"客户确认："+item.Candidate.Label+" / "+value.Value+"；请核对当前方案及影响。",evidence,value.SourceMessage,target,value.Currency,value.ProductItemId);}}
    /// <summary>
    /// Changes which products and quantities the customer wants before any contract exists. It
    /// checks the order and pricing workspace revisions, and each line must keep its product
    /// version and normalized unit, since nothing is converted. It then updates order quantities as
    /// confirmed, records Quantity evidence in the requirements, reselects the quotation lines and
    /// returns the new pricing workspace for recalculation.
    /// </summary>
    public PricingWorkspace ReviseCustomerScope(string order,string quoteId,int orderRevision,int pricingRevision,CustomerScopeLine[] lines,string evidence,bool explicitlyConfirmed)
    {lock(session.Gate){var actor=Editable(order);var q=session.Pricing.Get(quoteId);var current=session.Orders.Get(order);if(q.Version.OrderId!=order)throw new ArgumentException("报价不属于本业务。");if(session.Baselines.Current(order)!=null)throw new ArgumentException("这笔业务已经成交，请从订单变更修改产品和数量，原合同保持不变。");if(current.Revision!=orderRevision||session.Pricing.Workspace(order).Revision!=pricingRevision)throw new ArgumentException("业务或成本草稿已变化，请重新打开并核对。");
        if(!explicitlyConfirmed||string.IsNullOrWhiteSpace(evidence))throw new ArgumentException("请确认客户本次选择的产品、数量，并记录客户反馈。");
        // Items must be distinct, and each quantity must be above 0 and at most 10^18.
        if(lines.Length==0||lines.Select(x=>x.ItemId).Distinct().Count()!=lines.Length||lines.Any(x=>x.Quantity<=0||x.Quantity>1_000_000_000_000_000_000m))throw new ArgumentException("请至少选择一个产品，数量必须为有效正数。");
        foreach(var line in lines){var p=q.Version.Internal.Input.Products.SingleOrDefault(p=>p.ItemId==line.ItemId);var item=current.Items.SingleOrDefault(i=>i.Id==line.ItemId);if(p==null||item==null||item.ProductVersionId!=p.ProductVersionId||PricingService.NormalizeUnit(item.Unit)!=p.InputUnit)throw new ArgumentException("产品或单位已变化，请先核对当前产品与客户回复的报价；不会自动换算。");}
        return session.Db.Compose(()=>{var requested=lines.ToDictionary(x=>x.ItemId,x=>x.Quantity);var updated=session.Orders.Update(order,current.Revision,new OrderDraft{CustomerId=current.CustomerId,Country=current.Country,Progress=current.Progress,Items=current.Items.Select(i=>requested.TryGetValue(i.Id,out var quantity)?i with{Quantity=quantity,QuantityStatus=InformationStatus.CONFIRMED}:i).ToArray(),Fields=current.Fields});
        // A requirement is saved only when its Quantity evidence differs from the new single
        // manual entry.
        foreach(var line in lines){var item=updated.Items.Single(i=>i.Id==line.ItemId);var existing=session.Matching.Current(order,line.ItemId);var fields=(existing?.Fields??session.Matching.ExistingCandidates(order,line.ItemId)).ToDictionary(x=>x.Key,x=>x.Value);var quantity=new RequirementEvidence(line.Quantity.ToString(CultureInfo.InvariantCulture),item.Unit,evidence,RequirementSourceKind.Manual,true,null,null);if(OrderService.Json(fields.GetValueOrDefault("Quantity"))!=OrderService.Json(new[]{quantity})){fields["Quantity"]=[quantity];session.Matching.SaveRequirement(order,line.ItemId,fields,"客户调整报价范围："+evidence,existing?.Id,null,null);}}
        var pricing=session.BusinessLines.SelectQuotationLines(order,lines.Select(x=>x.ItemId).ToArray());session.Audit.Append(actor,"客户调整报价产品范围；需重新核价",order,new{quote=quoteId,previous=q.Version.Internal.Input.Products},new{lines,evidence});return pricing;});}}
    /// <summary>
    /// Without precision data the purchase basis is one input unit. Otherwise it is the cost's own
    /// basis, or the product profile's purchase role.
    /// </summary>
    private static PricingBasis PurchaseBasis(PricingInput input,PricingProduct product,CostItem cost)=>input.Precision==null?new PricingBasis(product.InputUnit,1):cost.PricingBasis??input.Precision.Profiles.Single(p=>p.ItemId==product.ItemId).Roles.Purchase;
    // 只有单元、产品和计价口径无歧义时才允许旧草稿采用已确认的最新厂家价格，
    // 避免把另一种包装或另一家厂家的价格沿用到本次草稿。
    private static bool UnambiguousLegacyBasis(PricingInput input,PricingProduct product,CostItem cost)=>input.Precision!=null||cost.PricingBasis==null||cost.PricingBasis==new PricingBasis(product.InputUnit,1);
    /// <summary>
    /// Builds a starting point for a solution from an existing quote. Terms come from the quote and
    /// are overlaid with packing, delivery and payment from the highest-version final or sent
    /// quotation document. Offers are proposed per product, and warnings cover anything ambiguous
    /// or outdated.
    /// </summary>
    public QuotationContinuation PrepareQuotation(string order,string quoteId)
    {lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);var quote=session.Pricing.Get(quoteId);if(quote.Version.OrderId!=order)throw new ArgumentException("这份报价不属于当前业务。");
        var terms=session.Baselines.FromQuote(quoteId);var document=session.Documents.List(order).Where(d=>d.QuoteId==quoteId&&d.Type==DocumentType.Quotation&&d.State!=DocumentState.VOID).Where(d=>d.State is DocumentState.FINAL or DocumentState.SENT).OrderByDescending(d=>d.Version).FirstOrDefault();if(document!=null)terms=terms with{Packing=document.Options.Packing,Delivery=document.Options.Delivery,Payment=document.Options.Payment};
        var offers=new List<SolutionOffer>();var warnings=new List<string>();
        // Per product, only the latest version of each offer is considered. It must carry a price
        // that passes the same cost checks as Save, and it is proposed only when exactly one offer
        // matches.
        var prices=session.PricingExperience.SupplierPrices(order);
        // 厂家方案要能回到本版报价采用的具体采购成本；只有唯一匹配到该产品价格条件时才采用。
        foreach(var product in quote.Version.Internal.Input.Products){var costs=quote.Version.Internal.Input.Costs.Where(c=>c.Included&&c.Category=="purchase"&&c.ItemId==product.ItemId).ToArray();var matches=session.Matching.Offers(order).Where(o=>o.ItemId==product.ItemId).GroupBy(o=>o.Id).Select(g=>g.OrderByDescending(o=>o.Version).First()).Where(o=>o.PriceId!=null&&prices.Any(p=>p.Id==o.PriceId&&p.ProductVersionId==(product.ProductVersionId??"")&&costs.Length==1&&costs[0].Amount==p.Price&&costs[0].Currency==p.Currency&&costs[0].Basis==CostBasis.PerInputUnit&&UnambiguousLegacyBasis(quote.Version.Internal.Input,product,costs[0])&&PurchaseBasis(quote.Version.Internal.Input,product,costs[0])==p.Basis&&(p.Trust==UnitTrust.Confirmed||costs[0].Certainty!=CostCertainty.Actual))).ToArray();if(matches.Length==1)offers.Add(new(product.ItemId,matches[0].Id,matches[0].Version,matches[0].RequirementId));else warnings.Add(product.Name+(matches.Length==0?"：请核对与这版报价对应的厂家价格及计价条件。":"：有多个厂家方案符合这版成本，请选择实际采用的一家。"));}
        // A newer quote version for the order only adds a warning, and this quote is still used.
        if(session.Pricing.Quotes(order).Any(q=>q.Version.Version>quote.Version.Version))warnings.Add("已有更新报价。请确认客户接受的是哪一版，并核对变化后的条件。");
        if(quote.NeedsRecheck)warnings.Add("这版报价之后已有条件变化，须重新核对；历史报价不会改变。");
        // Offers that could not be matched are left out and described in the warnings.
        return new(quoteId,terms,document?.Id,[.. offers],[.. warnings]);}}
    /// <summary>
    /// Saves the version and binds the quote inside one Compose call. BindQuote requires the saved
    /// pricing to equal the quote's input exactly.
    /// </summary>
    public SolutionVersion SaveForQuotation(SolutionVersion input,string quoteId,int expected=0){lock(session.Gate){return session.Db.Compose(()=>{var saved=Save(input,expected);BindQuote(saved.OrderId,saved.Id,saved.Version,quoteId);return saved;});}}
    /// <summary>
    /// Builds a context for a customer reply to an earlier request to confirm a quotation. It
    /// returns null unless the message and request share order, role and contact, and exactly one
    /// sent quotation document matches a question in that request. Warnings from PrepareQuotation
    /// are extended when the reply mentions other quotation numbers.
    /// </summary>
    public QuotationReplyContext? QuotationReply(string order,string messageId)
    {lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);var message=session.SmartAssist.Message(messageId);if(message.OrderId!=order)throw new ArgumentException("回复不属于当前业务。");var request=session.SmartAssist.ForMessage(messageId).Context.PreviousQuestions;if(message.Role!=MessageRole.Customer||request==null||request.OrderId!=order||request.Role!=message.Role||request.Contact!=message.Contact)return null;var documents=session.Documents.List(order).Where(d=>d.Type==DocumentType.Quotation).ToArray();var matching=documents.Where(d=>d.State==DocumentState.SENT&&request.Questions.Any(q=>q.Text=="请确认报价单 "+d.Number+"，或提出需要调整的条件。")).ToArray();if(matching.Length!=1)return null;var doc=matching[0];var preparation=PrepareQuotation(order,doc.QuoteId);
        var warnings=preparation.Warnings.ToList();if(documents.Any(d=>d.Id!=doc.Id&&message.Original.Contains(d.Number,StringComparison.OrdinalIgnoreCase)))warnings.Add("回复提到了其他报价单，请先核对客户实际接受的版本；不会自动采用最新报价。");
        // A solution is attached only when exactly one solution version is linked to the quote.
        // With several links it stays null and a warning is added.
        var solutions=Quotes(order).Where(l=>l.QuoteId==doc.QuoteId).ToArray();var solution=solutions.Length==1?Get(order,solutions[0].SolutionId,solutions[0].SolutionVersion):null;
        if(solutions.Length>1)warnings.Add("这版报价关联了多个方案，请先核对实际成交方案。");
        string reply=$"客户回复（{message.Contact}，{message.Utc}）：\n{message.Original}";return new(order,messageId,request.Id,doc.Id,doc.Number,doc.QuoteId,message.Original,reply,solution,warnings.ToArray());}}
}
