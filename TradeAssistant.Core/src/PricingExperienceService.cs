/*
 * Records supplier price evidence and per-shipment settlement allocations for business orders, and
 * turns them into purchase costs, unit profiles and shipment settlement amounts. Each record is a
 * JSON row in pricing_experience_records, keyed by kind and order. SaveSupplier validates evidence
 * and adjusts its trust. ApplySupplier then writes it into the pricing draft as the item's
 * purchase cost, but only once Configure or ConfirmWeightCandidate has set the item's unit profile
 * to match. ConfirmAllocation stores per-batch net weight or fixed amounts, which ShipmentPrice
 * reads for mixed loads and fixed-total settlement. Every public instance method except Summary
 * takes the session Gate lock and checks a permission before doing any work.
 */
namespace TradeAssistant.Core;
using Microsoft.Data.Sqlite;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed class PricingExperienceService
{
    /// <summary>
    /// Session given to the constructor; every store, the auth check, the database and the Gate
    /// lock come from it.
    /// </summary>
    private AppSession s;
    public PricingExperienceService(AppSession session) { s = session; }
    private static string Json<T>(T value) => OrderService.Json(value);
    /// <summary>
    /// ISO 8601 round-trip UTC timestamp stamped on saved records and profiles.
    /// </summary>
    private static string Now => DateTime.UtcNow.ToString("O");
    /// <summary>
    /// Throws for Completed, Cancelled, Archived and Paused orders; any other status passes. It
    /// takes no lock, so callers hold Gate.
    /// </summary>
    private void Editable(string order)
    { var status = s.Orders.Get(order).Status; if (status is OrderStatus.Completed or OrderStatus.Cancelled or OrderStatus.Archived or OrderStatus.Paused) throw new InvalidOperationException("当前业务不可编辑。"); }
    /// <summary>
    /// ORDER BY rowid returns records in insertion order, so callers using LastOrDefault get the
    /// newest record of a kind.
    /// </summary>
    private T[] Read<T>(string kind, string order) => s.Db.Query("SELECT data_json FROM pricing_experience_records WHERE kind=$k AND order_id=$o ORDER BY rowid", r => OrderService.Decode<T>(r.GetString(0)), ("$k", kind), ("$o", order)).ToArray();
    /// <summary>
    /// Inserts the row positionally as id, kind, order and JSON, then writes an audit entry;
    /// callers wrap it in s.Db.Write.
    /// </summary>
    private void Append<T>(string kind, string id, string order, T value, UserInfo actor)
    { s.Db.Execute("INSERT INTO pricing_experience_records VALUES($i,$k,$o,$j)", ("$i", id), ("$k", kind), ("$o", order), ("$j", Json(value))); s.Audit.Append(actor, "确认计价资料：" + kind, id, null, value); }
    public SupplierPriceEvidence[] SupplierPrices(string order)
    { lock (s.Gate) { s.Auth.Require(Permission.ReadEnterprise); return Read<SupplierPriceEvidence>("supplier", order); } }
    public BusinessOrder UpdateOrderDraft(string id, int revision, OrderDraft draft)
    { lock (s.Gate) { s.Auth.Require(Permission.EditOrders); var before = s.Orders.Get(id); return s.Db.Compose(() => { var updated = s.Orders.Update(id, revision, draft); if (OrderService.Json(before.Items) != OrderService.Json(updated.Items)) { var workspace = s.Pricing.Workspace(id); if (workspace.Revision > 0) s.Pricing.Rebase(id, workspace.Revision); } return updated; }); } }
    public (decimal Quantity, string Unit, string Source)[] QuantityReferences(string order, string item)
    {
        lock (s.Gate)
        {
            s.Auth.Require(Permission.ReadEnterprise);
            // Single throws unless the order holds exactly this item, so an unknown item id fails
            // before any evidence is read.
            var current = s.Orders.Get(order).Items.Single(i => i.Id == item);
            // Collects Quantity fields from requirement records, then offer records, each labelled
            // with its version. It keeps only positive numeric values whose normalized unit is
            // registered. DistinctBy keeps the first source for each (quantity, unit) pair, so a
            // requirement record beats an offer giving the same 500 PCS.
            return s.Matching.Requirements(order).Where(r => r.ItemId == item).Select(r => (r.Fields, "历史需求记录 V" + r.Version))
                .Concat(s.Matching.Offers(order).Where(p => p.ItemId == item).Select(p => (p.Fields, "厂家方案记录 V" + p.Version)))
                .SelectMany(x => (x.Fields.GetValueOrDefault("Quantity") ?? Array.Empty<RequirementEvidence>()).Select(q => (Q: q, x.Item2)))
                .Where(x => decimal.TryParse(x.Q.Value, out var quantity) && quantity > 0 && s.Units.Registry().Units.Any(u => u.Code == PricingService.NormalizeUnit(x.Q.Unit)))
                .Select(x => (Quantity: decimal.Parse(x.Q.Value), Unit: PricingService.NormalizeUnit(x.Q.Unit), x.Item2))
                .DistinctBy(x => (x.Quantity, x.Unit)).ToArray();
        }
    }
    public SupplierPriceEvidence SaveSupplier(SupplierPriceEvidence input, bool confirmed, string? offerId = null)
    {
        lock (s.Gate)
        {
            var actor = s.Auth.Require(Permission.EditOrders);
            Editable(input.OrderId);
            var item = s.Orders.Get(input.OrderId).Items.Single(i => i.Id == input.ItemId);
            var supplier = s.Masters.Get(input.SupplierId);
            // Unconfirmed input, a missing or disabled supplier, or a master that is not a
            // supplier is rejected. So are a price outside (0, 10^21], a non-positive per,
            // quantity or MOQ, an empty date, source or tax status, Pending or Conflict trust, and
            // a currency missing from the pricing catalog.
            if (supplier == null || supplier.Kind != "supplier" || !supplier.Enabled || !confirmed || input.Price <= 0 || input.Price > 1_000_000_000_000_000_000M || input.Basis.Per <= 0 || input.Quantity <= 0 || input.Moq <= 0 || input.Date == default || string.IsNullOrWhiteSpace(input.Source) || string.IsNullOrWhiteSpace(input.TaxStatus) || input.Trust is UnitTrust.Pending or UnitTrust.Conflict || !s.Pricing.Catalog().Currencies.Any(c => c.Code == input.Currency)) throw new ArgumentException("请确认厂家、价格、币种、计价单位、税费状态及报价依据。");
            // The resolved unit is discarded; the call only requires the basis unit to resolve in
            // the registry.
            UnitEngine.Unit(s.Units.Registry(), input.Basis.Unit);
            // A linked message must belong to this order and have the Supplier role.
            if (input.MessageId != null) { var message = s.SmartAssist.Message(input.MessageId); if (message.OrderId != input.OrderId || message.Role != MessageRole.Supplier) throw new ArgumentException("厂家回复不属于本业务。"); }
            // A same-deal confirmation must be dated today by local date, carry evidence and a
            // quantity, have confirmed scope and price trust, and no ValidUntil.
            if (input.TransactionConfirmation is { } transaction && (transaction.Date != DateOnly.FromDateTime(DateTime.Today) || string.IsNullOrWhiteSpace(transaction.Evidence) || !input.Quantity.HasValue || input.Scope?.QuantityTrust is not UnitTrust.Confirmed || input.Trust != UnitTrust.Confirmed || input.ValidUntil != null)) throw new ArgumentException("本次交易人工确认须记录今天的厂家确认依据、明确数量及已确认价格；不能同时冒充厂家有效期。");
            // Scoped evidence needs a resolvable quantity unit and a defined trust that is not
            // Conflict; Confirmed trust also needs a quantity.
            if (input.Scope is { } scope) { UnitEngine.Unit(s.Units.Registry(), scope.QuantityUnit); if (!Enum.IsDefined(scope.QuantityTrust) || scope.QuantityTrust == UnitTrust.Conflict || scope.QuantityTrust == UnitTrust.Confirmed && input.Quantity is null) throw new ArgumentException("厂家确认的适用数量需要填写正数；未知可暂存。"); }
            // Trust drops to Estimated when the tax status holds either pending marker or the
            // scope quantity is unconfirmed. Conditions snapshot the product, quantity, unit,
            // current baseline packing and caller conditions. Unscoped evidence falls back to the
            // item quantity; scoped evidence keeps its own quantity even when null.
            var saved = input with { Id = Guid.NewGuid().ToString("N"), Trust = input.TaxStatus.Contains("待确认") || input.TaxStatus.Contains("未说明") || input.Scope is { QuantityTrust: not UnitTrust.Confirmed } ? UnitTrust.Estimated : input.Trust, ProductVersionId = item.ProductVersionId ?? "", Conditions = Json(new { item.ProductSnapshot, Quantity = input.Scope is null ? input.Quantity ?? item.Quantity : input.Quantity, Unit = input.Scope?.QuantityUnit ?? item.Unit, s.Baselines.Current(input.OrderId)?.Data.Terms.Packing, input.Conditions }), Actor = actor.Id, Utc = Now };
            // Within one write, appends the record, binds it to the offer, and invalidates the
            // cost draft only if scoped evidence replaces an earlier record for the same item and
            // supplier.
            return s.Db.Write(() => { Append("supplier", saved.Id, input.OrderId, saved, actor); s.Matching.BindPrice(saved, actor, offerId); if (saved.Scope != null && SupplierPrices(input.OrderId).Any(p => p.Id != saved.Id && p.ItemId == saved.ItemId && p.SupplierId == saved.SupplierId)) s.Pricing.InvalidateOrder(input.OrderId, "本产品厂家价格或计价条件已更新，请核对本次成本草稿；历史报价保持。"); return saved; });
        }
    }
    public SupplierPriceEvidence SaveSupplierWithPlannedQuantity(SupplierPriceEvidence input, string? offerId, int orderRevision)
    {
        lock (s.Gate)
        {
            s.Auth.Require(Permission.EditOrders);
            // The planned quantity must be positive and must come with a scope that gives its
            // unit.
            var order = s.Orders.Get(input.OrderId); if (input.Quantity is not (> 0) || input.Scope is null) throw new ArgumentException("请在本页填写客户预计数量并选择数量单位；未知时不要勾选记录预计数量。");
            UnitEngine.Unit(s.Units.Registry(), input.Scope.QuantityUnit);
            // Once a baseline exists, quantity and unit changes must go through order change
            // confirmation instead.
            if (s.Baselines.Current(order.Id) is not null) throw new ArgumentException("已成交数量或单位需通过订单变更确认，不能在厂家报价中更改。");
            // Sets the item's quantity and unit with QuantityStatus UNKNOWN and updates the order
            // at the caller's revision. It then rebases pricing at the workspace's current
            // revision before SaveSupplier runs its checks against the updated item.
            return s.Db.Compose(() => { var draft = OrderService.DraftOf(order) with { Items = order.Items.Select(i => i.Id == input.ItemId ? i with { Quantity = input.Quantity, Unit = input.Scope.QuantityUnit, QuantityStatus = InformationStatus.UNKNOWN } : i).ToArray() }; s.Orders.Update(order.Id, orderRevision, draft); var pricing = s.Pricing.Workspace(order.Id); s.Pricing.Rebase(order.Id, pricing.Revision); return SaveSupplier(input, true, offerId); });
        }
    }
    public UnitProfile ConfirmWeightCandidate(string order, string item, string evidenceId, SupplierPriceCandidate candidate, bool confirmed, DateOnly date)
    {
        lock (s.Gate)
        {
            s.Auth.Require(Permission.EditOrders);
            var evidence = SupplierPrices(order).Single(x => x.Id == evidenceId && x.ItemId == item);
            // The candidate must quote the evidence source exactly and serialize identically to a
            // fresh parse of that source, with a positive weight per piece.
            if (!confirmed || evidence.Source != candidate.Original || Json(candidate) != Json(PricingExperienceEngine.ParseSupplier(evidence.Source)) || candidate.KgEach is not (> 0)) throw new ArgumentException("候选重量需要原文来源和用户确认。");
            // The newest unit profile for the item is the one extended; without one the user must
            // confirm pricing units first.
            var current = s.Units.History(order).LastOrDefault(x => x.ItemId == item) ?? throw new ArgumentException("请先确认产品计价单位。");
            if (evidence.ProductVersionId != current.ProductVersionId) throw new ArgumentException("厂家回复适用的产品版本已变化，请重新确认。");
            // Builds a PCS→KG relation at the candidate weight. Trust stays Estimated only when
            // the candidate says so and is Confirmed otherwise.
            var rel = new UnitRelation(Guid.NewGuid().ToString("N"), "PCS", "KG", candidate.KgEach.Value, candidate.WeightTrust == UnitTrust.Estimated ? UnitTrust.Estimated : UnitTrust.Confirmed, "厂家原文证据 " + evidence.Id, date, s.Auth.Require(Permission.ReadEnterprise).Id, current.ProductId, current.ProductVersionId, current.VariantId, current.PackagingVersionId);
            // Drops any earlier PCS→KG relation so one remains, and saves against current.Version.
            return s.Units.Save(current with { Relations = current.Relations.Where(r => r.From != "PCS" || r.To != "KG").Append(rel).ToArray(), Source = rel.Source }, current.Version);
        }
    }
    public PricingBasis[] Recommendations(string order, string item)
    {
        lock (s.Gate)
        {
            s.Auth.Require(Permission.ReadEnterprise);
            // Reverse puts the newest supplier bases first.
            var prices = SupplierPrices(order).Where(p => p.ItemId == item).Reverse().Select(p => p.Basis);
            var unit = s.Units.Effective(order, item); var current = PricingService.NormalizeUnit(s.Orders.Get(order).Items.Single(i => i.Id == item).Unit);
            // Priority order: supplier bases, then the profile's purchase and sales bases, then
            // one of the item's own unit, then fixed defaults. Distinct keeps the first copy, and
            // only units in the registry survive.
            return prices.Concat(unit is null ? [] : [unit.Roles.Purchase, unit.Roles.Sales]).Append(new(current, 1))
                .Concat([new PricingBasis("PCS", 1), new PricingBasis("PCS", 100), new PricingBasis("PCS", 1000), new PricingBasis("SET", 1), new PricingBasis("KG", 1), new PricingBasis("TON", 1), new PricingBasis("BAG", 1), new PricingBasis("CARTON", 1)])
                .Where(b => s.Units.Registry().Units.Any(u => u.Code == b.Unit)).Distinct().ToArray();
        }
    }
    public PricingWorkspace ApplySupplier(string evidenceId, string order, bool confirmed)
    { lock (s.Gate) {
        s.Auth.Require(Permission.EditOrders); Editable(order); if (!confirmed) throw new ArgumentException("请确认后再采用厂家成本。");
        s.Matching.EnsurePriceCurrent(order, evidenceId);
        var evidence=SupplierPrices(order).Single(p=>p.Id==evidenceId); var item=s.Orders.Get(order).Items.Single(i=>i.Id==evidence.ItemId);
        // Unscoped evidence must match the product version and equal the item quantity exactly,
        // with MOQ not above it.
        if((item.ProductVersionId??"")!=evidence.ProductVersionId || evidence.Scope is null && evidence.Quantity != item.Quantity || evidence.Scope is null && evidence.Moq > item.Quantity) throw new ArgumentException("型号/数量或最低起订量与厂家报价条件不同，请重新确认报价。");
        decimal moqToCost = 0;
        if (evidence.Scope is { } scope)
        {
            // Scoped evidence compares after conversion. If the registry turns an item quantity of
            // 2 TON into 2000 KG, evidence quoting 2000 KG with MOQ 1000 passes, while 1800 KG
            // fails.
            if (item.Quantity is not { } cost) throw new ArgumentException("请在本产品填写计划数量后再测算成本。"); moqToCost = UnitEngine.Convert(cost, PricingService.NormalizeUnit(item.Unit), scope.QuantityUnit, s.Units.Registry(), s.Units.Effective(order, item.Id)).Output;
            if (evidence.Quantity != moqToCost || evidence.Moq > moqToCost)
                throw new ArgumentException("本产品数量与厂家报价适用数量或最低起订量不同，请在厂家报价页核对。");
        }
        // Evidence valid until today's local date is still accepted; only earlier dates fail.
        if (evidence.ValidUntil is { } untilDate && untilDate < DateOnly.FromDateTime(DateTime.Today)) throw new ArgumentException("厂家报价已过期，请重新确认。");
        var unit=s.Units.Effective(order,evidence.ItemId)??throw new ArgumentException("请先确认单位关系；未知重量可生成厂家确认内容。");
        // The profile's purchase basis must equal the evidence basis, both per and unit.
        if (unit.Roles.Purchase != evidence.Basis) throw new ArgumentException("请先将采购计价单位改为厂家报价单位；已成交需确认订单变更。");
        if(s.Orders.Get(order).Items.Single(i=>i.Id==evidence.ItemId).Quantity is not {} quantity) throw new ArgumentException("数量待确认");
        // Output is discarded; this requires the quantity to convert from the base unit into the
        // quoted unit.
        UnitEngine.Convert(quantity, unit.Roles.BaseQuantity, evidence.Basis.Unit, s.Units.Registry(), unit);
        var workspace=s.Pricing.Workspace(order);
        if(!workspace.Input.Products.Any(x=>x.ItemId==evidence.ItemId)) throw new ArgumentException("该产品不在本次报价中，请先选择本次报价产品。");
        // EnableCostDraft returns a newer workspace, and its revision is the one SaveDraft must
        // use.
        workspace=s.Units.EnableCostDraft(order, workspace.Revision);
        // Replaces only this item's purchase costs. The cost is Actual only when evidence trust is
        // Confirmed and the item quantity status is CONFIRMED, and Estimated otherwise.
        var costs=workspace.Input.Costs.Where(c=>c.ItemId!=evidence.ItemId || c.Category!="purchase").Append(new CostItem{ItemId=evidence.ItemId,Amount=evidence.Price,Currency=evidence.Currency,Basis=CostBasis.PerInputUnit,PricingBasis=evidence.Basis,Certainty=evidence.Trust==UnitTrust.Confirmed && item.QuantityStatus==InformationStatus.CONFIRMED?CostCertainty.Actual:CostCertainty.Estimated,Source="厂家报价证据 " + evidence.Id,Date=evidence.Date}).ToArray();
        return s.Pricing.SaveDraft(order,workspace.Revision,workspace.Input with{Costs=costs});
    } }
    public UnitProfile Configure(string order,string item,PricingBasis purchase,PricingBasis sales,PricingBasis settlement,PricingExperience ux,decimal? settlementPrice,string reason)
    { lock(s.Gate){ var actor=s.Auth.Require(Permission.EditOrders); var oi=s.Orders.Get(order).Items.Single(i=>i.Id==item); var old=s.Units.History(order).LastOrDefault(p=>p.ItemId==item); bool invalidated=old is not null && (old.ProductId!=(oi.ProductId??"") || old.ProductVersionId!=(oi.ProductVersionId??"") || old.Roles.BaseQuantity!=PricingService.NormalizeUnit(oi.Unit)); if(invalidated && old!.Relations.Length>0) throw new ArgumentException("产品规格已变化，请先重新确认单件重量或包装换算依据，不能沿用旧产品换算。"); var profile=old is null||invalidated?new UnitProfile(old?.Id??"",old?.Version??0,order,item,oi.ProductId??"",oi.ProductVersionId??"",s.Units.Legacy(order,item),[],reason,actor.Id,Now): old; return s.Units.Save(profile with{Roles=profile.Roles with{Purchase=purchase,Sales=sales,Settlement=settlement},Experience=ux,ActualWeightSettlement=ux.Settlement==SettlementMode.ActualWeight,SettlementPrice=settlementPrice,Source=reason},profile.Version); } }
    /// <summary>
    /// Without an effective profile, returns a prompt line. Otherwise it gives three lines
    /// (supplier, customer and contract basis), then each relation's status and direction joined by
    /// "；".
    /// </summary>
    public string Summary(string order,string item){ var p=s.Units.Effective(order,item); return p is null ? "⚠ 请确认厂家和客户各自按什么计价。" : $"厂家按：{p.Roles.Purchase.Per} {p.Roles.Purchase.Unit}\n客户按：{p.Roles.Sales.Per} {p.Roles.Sales.Unit}\n合同按：{p.Roles.Settlement.Per} {p.Roles.Settlement.Unit}\n"+string.Join("；",p.Relations.Select(r=>PricingExperienceEngine.Status(r.Trust)+" "+r.From+"→"+r.To)); }
    /// <summary>
    /// Serializes the baseline id and actual loading. Any change to either gives a new fingerprint,
    /// so Allocation stops matching earlier allocations.
    /// </summary>
    public static string ShipmentFingerprint(ShipmentRecord s) => Json(new { s.BaselineId, s.Actual });
    public ShipmentPriceAllocation ConfirmAllocation(string shipment,string item,decimal? netKg,decimal? fixedAmount,string source,bool confirmed)
    { lock(s.Gate){ var actor=s.Auth.Require(Permission.EditOrders); var ship=s.Shipments.Get(shipment); Editable(ship.OrderId); if(ship.Actual is null || ship.Status==ShipmentStatus.Cancelled || !confirmed || string.IsNullOrWhiteSpace(source)) throw new ArgumentException("请先确认本批实际装货及分配依据。"); var baseline=s.Baselines.Current(ship.OrderId)?.Data; if(baseline is null || baseline.Id!=ship.BaselineId) throw new ArgumentException("本批成交来源已变化。"); var line=baseline.Terms.Lines.Single(l=>l.Id==item); var profile=baseline.Terms.Precision?.Profiles.SingleOrDefault(p=>p.ItemId==item); if(profile?.Experience is null || !CargoMath.Calculate(ship.Actual.Packing.Select(p=>p.Package).ToArray()).Quantities.ContainsKey(item)) throw new ArgumentException("产品或结算规则不属于本批。"); if(profile.Experience.Settlement==SettlementMode.FixedTotal){ if(fixedAmount is not (> 0) || netKg.HasValue || decimal.Round(fixedAmount.Value,baseline.CurrencyDigits)!=fixedAmount!.Value) throw new ArgumentException("固定金额需要明确本批分配的币种金额。"); var allocated=s.Shipments.List(ship.OrderId).Where(x=>x.Id!=ship.Id && x.Status!=ShipmentStatus.Cancelled).Select(x=>Read<ShipmentPriceAllocation>("allocation",ship.OrderId).LastOrDefault(a=>a.ShipmentId==x.Id && a.ItemId==item)).Where(x=>x!=null).Sum(x=>x!.FixedAmount??0); if(allocated+fixedAmount>line.Amount) throw new ArgumentException("分批累计固定金额超过成交金额。"); }
            else if(profile.Experience.Settlement==SettlementMode.ActualWeight){ if(netKg is not (>0) || fixedAmount.HasValue) throw new ArgumentException("混装分配需明确产品实际净重。"); decimal actualNet=CargoMath.Calculate(ship.Actual.Packing.Select(p=>p.Package).ToArray()).NetKg; decimal allocatedNet=baseline.Terms.Lines.Where(l=>l.Id!=item).Select(l=>Allocation(ship,l.Id)).Where(a=>a!=null).Sum(a=>a!.NetKg ?? 0); if(allocatedNet+netKg>actualNet) throw new ArgumentException("产品分配净重不能超过本批实际净重。"); }
            else throw new ArgumentException("当前结算方式无需重量/固定金额分配。"); var existing=Allocation(ship,item); if(existing!=null) return netKg==existing.NetKg && fixedAmount==existing.FixedAmount ? existing : throw new ArgumentException("本批结算已确认；请修订本批实际资料后重新确认，旧文件保留。"); var row=new ShipmentPriceAllocation(Guid.NewGuid().ToString("N"),ship.Id,ShipmentFingerprint(ship),baseline.Id,item,netKg,fixedAmount,source,actor.Id,Now); return s.Db.Write(()=>{Append("allocation",row.Id,ship.OrderId,row,actor);return row;}); } }
    /// <summary>
    /// Newest allocation for this shipment and item whose fingerprint still matches the shipment.
    /// </summary>
    private ShipmentPriceAllocation? Allocation(ShipmentRecord s,string item)=>Read<ShipmentPriceAllocation>("allocation",s.OrderId).LastOrDefault(a=>a.ShipmentId==s.Id && a.ItemId==item && a.Fingerprint==ShipmentFingerprint(s));
    public PricePresentation? ShipmentPrice(string shipment,string item)
    { lock(s.Gate){ s.Auth.Require(Permission.ReadEnterprise); var ship=s.Shipments.Get(shipment); var baseline=s.Baselines.Get(ship.BaselineId).Data; var profile=baseline.Terms.Precision?.Profiles.SingleOrDefault(p=>p.ItemId==item); if(profile?.Experience is null) return null; if(ship.Actual is null || ship.Status==ShipmentStatus.Cancelled) throw new ArgumentException("实际货物尚未确认，不能计算本批结算金额。"); var totals=CargoMath.Calculate(ship.Actual.Packing.Select(p=>p.Package).ToArray()); decimal qty=totals.Quantities[item]; var line=baseline.Terms.Lines.Single(l=>l.Id==item); var ux=profile.Experience; decimal baseAmount,per,inputAmount,total; string unit; if(ux.Settlement==SettlementMode.ActualWeight){ decimal net = totals.Quantities.Count==1 ? totals.NetKg : Enumerable.ToArray(totals.Quantities.Keys.Select(k=>Allocation(ship,k))) is { Length: > 0 } allocs && !allocs.Any(a=>a==null || a.NetKg is null) && allocs.Sum(a=>a!.NetKg ?? 0)==totals.NetKg ? allocs.Single(a=>a!.ItemId==item)!.NetKg!.Value : throw new ArgumentException("混装各产品实际净重需明确分配，合计必须等于本批净重。"); unit=profile.Roles.Settlement.Unit; per=profile.Roles.Settlement.Per; inputAmount=UnitEngine.Convert(net,"KG",unit,baseline.Terms.Precision!.Registry).Output; baseAmount=profile.SettlementPrice!.Value; total=inputAmount/per*baseAmount; }
            else if(ux.Settlement==SettlementMode.AgreedPackage){ unit=profile.Roles.Settlement.Unit; per=profile.Roles.Settlement.Per; var converted=UnitEngine.Convert(qty,profile.Roles.BaseQuantity,unit,baseline.Terms.Precision!.Registry,profile); if(converted.Trust!=UnitTrust.Confirmed) throw new ArgumentException("实际包箱结算需要已确认换算。"); inputAmount=converted.Output; if(inputAmount!=decimal.Truncate(inputAmount)){ if(ux.Tail==TailPackageRule.Pending) throw new ArgumentException("存在尾箱/尾包，请通过成交变更明确按比例或按整包装收费。"); if(ux.Tail==TailPackageRule.FullPackageConfirmed) inputAmount=decimal.Ceiling(inputAmount); } baseAmount=profile.SettlementPrice!.Value; total=inputAmount/per*baseAmount; }
            else if(ux.Settlement==SettlementMode.FixedTotal){ var allocation=Allocation(ship,item) ?? throw new ArgumentException("固定总金额分批需要确认本批金额分配，不能每批重复整单金额。"); unit=profile.Roles.BaseQuantity; per=1; inputAmount=qty; total=allocation.FixedAmount!.Value; baseAmount=total/qty;} else { unit=line.Unit; per=1; inputAmount=qty; baseAmount=line.UnitPrice; total=qty*line.UnitPrice;} decimal amount=UnitEngine.Round(total,baseline.CurrencyDigits,baseline.Terms.Precision!.Rounding,"shipment:"+shipment+":"+item).After; decimal display=decimal.Round(baseAmount,ux.DisplayDigits,baseline.Terms.Precision!.Rounding.Mode); decimal back=decimal.Round(display*inputAmount/per,baseline.CurrencyDigits,baseline.Terms.Precision!.Rounding.Mode); var result=new PricePresentation(unit,per,inputAmount,baseAmount,display,amount,back,back-amount,UnitTrust.Confirmed,ux.Settlement.ToString(),"PUX-1.0",ux.AllowedDifference); var error=PricingExperienceEngine.Guard(result,ux); return error is null ? result : throw new ArgumentException(error); } }
}
/// <summary>
/// Fingerprint ties the allocation to one actual loading. NetKg is set for weight settlement and
/// FixedAmount for fixed totals.
/// </summary>
public sealed record ShipmentPriceAllocation(string Id,string ShipmentId,string Fingerprint,string BaselineId,string ItemId,decimal? NetKg,decimal? FixedAmount,string Source,string Actor,string Utc);
