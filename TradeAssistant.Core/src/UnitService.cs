/*
 * Keeps per-item unit profiles for orders, along with a versioned unit registry, rounding
 * policies, measured weights and settlement calculations, all stored as JSON rows. Public methods
 * take the session's Gate lock and check a permission, and writes run inside Db.Write with an
 * audit entry. Profiles are append-only: each save adds a version, and Effective picks the newest
 * one whose scope fingerprint still matches and whose revision, if any, is confirmed. When a
 * current baseline exists, unit changes and settlement amounts are proposed as baseline revisions.
 * Initialize must run first, because Registry and Rounding throw on empty tables.
 */
namespace TradeAssistant.Core;
using System.Text.Json;
public sealed class UnitService(AppSession session)
{
    AppSession es=session;
    /// <summary>
    /// Builds the scope fingerprint as JSON of the product and version ids, the quotation
    /// specification, the item unit and this item's spec bindings, with each binding's values
    /// sorted by key in ordinal order so key order cannot change the string. A saved profile whose
    /// fingerprint differs from this string is treated as stale by Effective, ValidateContext and
    /// Settle.
    /// </summary>
    string Scope(string order,OrderItem i){return OrderService.Json(new {i.ProductId,i.ProductVersionId,Specs=es.ProductSpecs.QuotationSpecification(order,i.Id,i.ProductSnapshot?.Value("Specifications")??""),i.Unit,Bindings=es.ProductSpecs.Bindings(order).Where(b=>b.ItemId==i.Id).Select(b=>b.Values.OrderBy(v=>v.Key,StringComparer.Ordinal).ToArray()).ToArray()});}
    /// <summary>
    /// 32 hex characters with no hyphens.
    /// </summary>
    static string Id()=>Guid.NewGuid().ToString("N");
    /// <summary>
    /// ISO 8601 round-trip text in UTC.
    /// </summary>
    static string Now=>DateTime.UtcNow.ToString("O");
    /// <summary>
    /// INSERT OR IGNORE leaves existing rows untouched, so calling this again keeps registry
    /// version 1 and the ROUND-1.0 policy as they were first stored.
    /// </summary>
    internal void Initialize(){es.Db.Write(()=>{es.Db.Execute("INSERT OR IGNORE INTO unit_registry VALUES(1,$j)",("$j",OrderService.Json(UnitEngine.Seed())));es.Db.Execute("INSERT OR IGNORE INTO rounding_policies VALUES($v,$j)",("$v","ROUND-1.0"),("$j",OrderService.Json(new RoundingPolicy("ROUND-1.0",MidpointRounding.AwayFromZero))));return 0;});}
    /// <summary>
    /// Throws ArgumentException when the version has no row, rather than returning null.
    /// </summary>
    public RoundingPolicy Rounding(string version="ROUND-1.0"){lock(es.Gate){es.Auth.Require(Permission.ReadEnterprise);return es.Db.Query("SELECT data_json FROM rounding_policies WHERE version=$v",r=>OrderService.Decode<RoundingPolicy>(r.GetString(0)),("$v",version)).SingleOrDefault()??throw new ArgumentException("舍入策略未登记。");}}
    /// <summary>
    /// The trial round of 1.005 to 2 digits is discarded; it only lets UnitEngine.Round reject the
    /// policy before anything is written. Only the AwayFromZero and ToEven modes pass the check
    /// after it.
    /// </summary>
    public RoundingPolicy RegisterRounding(RoundingPolicy policy){lock(es.Gate){var actor=es.Auth.Require(Permission.EditEnterprise);UnitEngine.Round(1.005m,2,policy,"validation");if(policy.Mode is not(MidpointRounding.AwayFromZero or MidpointRounding.ToEven))throw new ArgumentException("本阶段最终金额仅支持四舍五入或偶数舍入。");return es.Db.Write(()=>{es.Db.Execute("INSERT INTO rounding_policies VALUES($v,$j)",("$v",policy.Version),("$j",OrderService.Json(policy)));es.Audit.Append(actor,"新增舍入策略",policy.Version,null,policy);return policy;});}}
    /// <summary>
    /// With no version, the highest stored version is returned; Single throws when no row matches,
    /// which includes any call before Initialize.
    /// </summary>
    public UnitRegistry Registry(int? version=null){lock(es.Gate){es.Auth.Require(Permission.ReadEnterprise);return es.Db.Query(version is null?"SELECT data_json FROM unit_registry ORDER BY version DESC LIMIT 1":"SELECT data_json FROM unit_registry WHERE version=$v",r=>OrderService.Decode<UnitRegistry>(r.GetString(0)),("$v",(object?)version??DBNull.Value)).Single();}}
    /// <summary>
    /// A new registry must be exactly one version above the latest (latest 3 accepts only 4) and
    /// must still contain every unit of the latest, so units can be added but not redefined.
    /// </summary>
    public UnitRegistry Register(UnitRegistry registry){lock(es.Gate){var actor=es.Auth.Require(Permission.EditEnterprise);UnitEngine.Validate(registry);var old=Registry();if(registry.Version!=old.Version+1||old.Units.Any(u=>!registry.Units.Contains(u)))throw new ArgumentException("新增单位库版本不能改变已有单位定义；新含义应使用新标识。");return es.Db.Write(()=>{es.Db.Execute("INSERT INTO unit_registry VALUES($v,$j)",("$v",registry.Version),("$j",OrderService.Json(registry)));es.Audit.Append(actor,"新增单位库版本",registry.Version.ToString(),old,registry);return registry;});}}
    /// <summary>
    /// Ordering by rowid returns records in insertion order, so "last" in History, Effective and
    /// Settle means newest.
    /// </summary>
    T[] Read<T>(string kind,string order)=>es.Db.Query("SELECT data_json FROM unit_records WHERE kind=$k AND order_id=$o ORDER BY rowid",r=>OrderService.Decode<T>(r.GetString(0)),("$k",kind),("$o",order)).ToArray();
    /// <summary>
    /// Opens no transaction of its own; every caller wraps it in Db.Write so the row and its audit
    /// entry commit together.
    /// </summary>
    void Append<T>(string kind,string id,int version,string order,T value,UserInfo actor){es.Db.Execute("INSERT INTO unit_records VALUES($k,$i,$v,$o,$j)",("$k",kind),("$i",id),("$v",version),("$o",order),("$j",OrderService.Json(value)));es.Audit.Append(actor,"保存单位/精度"+kind,id,null,value);}
    /// <summary>
    /// Completed, cancelled and paused orders reject all unit, weight and settlement writes.
    /// </summary>
    void Editable(string order){var s=es.Orders.Get(order).Status;if(s is OrderStatus.Completed or OrderStatus.Cancelled or OrderStatus.Paused)throw new InvalidOperationException("已结束或暂停订单保持原单位，不强制补填。");}
    public UnitProfile[] History(string order){lock(es.Gate){es.Auth.Require(Permission.ReadEnterprise);return Read<UnitProfile>("profile",order);}}
    /// <summary>
    /// Scope is recomputed against the order's current item for each profile. A profile that
    /// carries a revision counts only once that revision is CONFIRMED. The newest survivor wins, or
    /// the result is null if none survives.
    /// </summary>
    public UnitProfile? Effective(string order,string item){lock(es.Gate)return History(order).Where(p=>p.ItemId==item&&(p.ScopeFingerprint==Scope(order,es.Orders.Get(order).Items.Single(i=>i.Id==item)))&&(p.RevisionId==null||es.Baselines.Revision(p.RevisionId).Status==RevisionStatus.CONFIRMED)).LastOrDefault();}
    /// <summary>
    /// Derives roles only from the item's normalized unit, with each quantity role at that unit per
    /// 1, plus fixed unit codes; it reads no saved profile and stores nothing.
    /// </summary>
    public UnitRoles Legacy(string order,string item){var u=PricingService.NormalizeUnit(es.Orders.Get(order).Items.Single(i=>i.Id==item).Unit);return new(u,new(u,1),new(u,1),new(u,1),"CARTON","KG","M³","CARTON");}
    /// <summary>
    /// expectedVersion must equal the version of the item's latest saved profile, or 0 when there
    /// is none; a mismatch, or a latest profile tied to a DRAFT or REVIEWING revision, is rejected.
    /// The next check accepts an experience-only profile for an item without a product or version
    /// (empty product ids, no relations, variant or packaging). Otherwise product and version must
    /// match the item. In both cases the base quantity unit must equal the item's normalized unit
    /// and a source must be given.
    /// </summary>
    public UnitProfile Save(UnitProfile input,int expectedVersion){lock(es.Gate){var actor=es.Auth.Require(Permission.EditOrders);Editable(input.OrderId);var o=es.Orders.Get(input.OrderId);var item=o.Items.Single(i=>i.Id==input.ItemId);var p=History(o.Id).LastOrDefault(x=>x.ItemId==item.Id);var pid=p?.RevisionId;if((p?.Version??0)!=expectedVersion||(pid is not null&&es.Baselines.Revision(pid).Status is RevisionStatus.DRAFT or RevisionStatus.REVIEWING))throw new InvalidOperationException("单位资料已变化或存在待确认变更。");if(!(input.Experience is not null&&item.ProductId is null&&item.ProductVersionId is null&&input.ProductId is ""&&input.ProductVersionId is ""&&input.Relations.Length==0&&input.VariantId is null&&input.PackagingVersionId is null)&&(
    item.ProductId is null||item.ProductVersionId is null||input.ProductId!=item.ProductId||input.ProductVersionId!=item.ProductVersionId)||input.Roles.BaseQuantity!=PricingService.NormalizeUnit(item.Unit)||string.IsNullOrWhiteSpace(input.Source))throw new ArgumentException("请完善产品版本后记录产品专用换算，并保留订单基础单位和依据。仅固定数学换算可先按当前订单产品记录。");
    // A variant must be one of the input product's variants.
    if(input.VariantId is not null&&!es.ProductSpecs.Variants(input.ProductId).Any(v=>v.Id==input.VariantId))throw new ArgumentException("型号不属于本产品。");
    // The packaging reference has the form "id:version", so "P7:3" gives id P7 and version 3. The
    // packing record must belong to the same product and, if it names a variant, to the same
    // variant.
    if(input.PackagingVersionId is not null){var parts=input.PackagingVersionId.Split(':');if(parts.Length!=2||!int.TryParse(parts[1],out var v))throw new ArgumentException("包装引用须为ID:版本。");var packing=es.Db.Query("SELECT data_json FROM spec_records WHERE kind='packing' AND id=$i AND version=$v",r=>OrderService.Decode<CommonPacking>(r.GetString(0)),("$i",parts[0]),("$v",v)).SingleOrDefault();if(packing is null||packing.ProductId!=input.ProductId||packing.VariantId is not null&&packing.VariantId!=input.VariantId)throw new ArgumentException("包装版本与产品/型号不符。");}
    // The profile keeps the previous Id so all versions for one item share it, and its version
    // becomes expectedVersion + 1. Other items' effective profiles are collected before the
    // append, so the proposed context holds exactly one profile for this item. With an active
    // baseline a revision id is attached, which keeps the new profile out of Effective until that
    // revision is confirmed.
    var next=input with{Id=p?.Id??Id(),Version=expectedVersion+1,Actor=actor.Id,Utc=Now,RevisionId=null,ScopeFingerprint=Scope(input.OrderId,item)};UnitEngine.Validate(Registry(),next);if(next.Experience is not null)es.Baselines.EnsurePricingDependencies();return es.Db.Write(()=>{var active=es.Baselines.Current(o.Id)?.Data;var others=o.Items.Where(i=>i.Id!=item.Id).Select(i=>Effective(o.Id,i.Id)).OfType<UnitProfile>().ToArray();if(active is not null){next=next with{RevisionId=Id()};}
    Append("profile",next.Id,next.Version,o.Id,next,actor);
    // The proposed precision keeps the baseline's rounding policy when it has one, and otherwise
    // uses ROUND-1.0 away from zero.
    if(active is not null){var all=others.Append(next).ToArray();var ctx=new PrecisionContext(Registry(),all,active.Terms.Precision?.Rounding??new("ROUND-1.0",MidpointRounding.AwayFromZero),"UOM-1.0");es.Baselines.ProposeUnits(active,active.Terms with{Precision=ctx},input.Source,actor,next.RevisionId);}
    else{es.Pricing.InvalidateOrder(o.Id,"单位角色/换算发生变化，请重新计算；旧报价不变。");es.Orders.NotifyPricingChange(o.Id);}
    return next;});}}
    /// <summary>
    /// Every requested item must already have an effective profile; a null itemIds means all items.
    /// The context here always uses ROUND-1.0 away from zero and engine UOM-1.0.
    /// </summary>
    public PrecisionContext Context(string order,string[]? itemIds=null){lock(es.Gate){es.Auth.Require(Permission.ReadEnterprise);var items=es.Orders.Get(order).Items.Where(i=>itemIds is null||itemIds.Contains(i.Id)).Select(i=>Effective(order,i.Id)??throw new ArgumentException("请先明确该产品的单位角色，不自动猜测旧单位含义。")).ToArray();return new(Registry(),items,new("ROUND-1.0",MidpointRounding.AwayFromZero),"UOM-1.0");}}
    /// <summary>
    /// The registry JSON must equal the stored version, and the rounding policy must equal its
    /// registered row. Each profile must match its saved id and version once both sides drop
    /// RevisionId. With current true, the fingerprint must also match today's item and the profile
    /// must still be the effective version; false skips those two checks for older contexts.
    /// </summary>
    public void ValidateContext(string order,PrecisionContext context,bool current=true){if(OrderService.Json(Registry(context.Registry.Version))!=OrderService.Json(context.Registry)||context.Engine!="UOM-1.0"||context.Rounding!=Rounding(context.Rounding.Version))throw new ArgumentException("单位库/舍入策略未登记。");foreach(var p in context.Profiles){var item=es.Orders.Get(order).Items.Single(i=>i.Id==p.ItemId);if(current&&p.ScopeFingerprint!=Scope(order,item))throw new ArgumentException("规格或基础单位变化，原换算需要重新确认。");var saved=OrderService.Json((History(order).SingleOrDefault(x=>x.Id==p.Id&&x.Version==p.Version)??throw new ArgumentException("单位快照未登记。"))with{RevisionId=null});if(saved!=OrderService.Json(p with{RevisionId=null})||(current&&Effective(order,p.ItemId)?.Version!=p.Version))throw new ArgumentException("单位快照已失效或被修改，请重新确认。");UnitEngine.Validate(context.Registry,p);}}
    public PricingWorkspace Enable(string order,int revision)=>Enable(order,revision,false);
    /// <summary>
    /// The cost-draft path passes true, so items without an effective profile are skipped instead
    /// of throwing.
    /// </summary>
    internal PricingWorkspace EnableCostDraft(string order,int revision)=>Enable(order,revision,true);
    /// <summary>
    /// The workspace revision acts as an optimistic lock on the draft.
    /// </summary>
    PricingWorkspace Enable(string order,int revision,bool allowIncompleteDraft){lock(es.Gate){var w=es.Pricing.Workspace(order);if(w.Revision!=revision)throw new InvalidOperationException("成本草稿已变化。");
    var ctx=allowIncompleteDraft?new PrecisionContext(Registry(),w.Input.Products.Select(i=>Effective(order,i.ItemId)).OfType<UnitProfile>().ToArray(),new("ROUND-1.0",MidpointRounding.AwayFromZero),"UOM-1.0"):Context(order,w.Input.SelectedItemIds);
    // Only PerInputUnit costs that have an amount and no PricingBasis get one filled in. Purchase
    // costs take the profile's purchase role when the item has a profile. All other costs, and
    // purchase costs without a profile, take the product's input unit per 1.
    var costs=w.Input.Costs.Select(c=>c with{PricingBasis=c.Basis!=CostBasis.PerInputUnit||c.Amount is null||c.PricingBasis is not null?c.PricingBasis:c.Category=="purchase"?ctx.Profiles.SingleOrDefault(p=>p.ItemId==c.ItemId)?.Roles.Purchase??new(w.Input.Products.Single(p=>p.ItemId==c.ItemId).InputUnit,1):new(w.Input.Products.Single(p=>p.ItemId==c.ItemId).InputUnit,1)}).ToArray();
    // Quote units are reset to the input unit and manual conversions are dropped.
    // ExperienceVersion becomes PUX-1.0 when every profile has Experience, and All is also true
    // for an empty profile list.
    var input=w.Input with{Costs=costs,Precision=ctx,ExperienceVersion=ctx.Profiles.All(p=>p.Experience is not null)?"PUX-1.0":w.Input.ExperienceVersion,Products=w.Input.Products.Select(p=>p with{QuoteUnit=p.InputUnit,ManualConversion=null}).ToArray()};return es.Pricing.SaveDraft(order,revision,input);}}
    /// <summary>
    /// Effective may be null, and UnitEngine.Convert receives it as it is.
    /// </summary>
    public UnitConversion Convert(string order,string item,decimal quantity,string from,string to){lock(es.Gate){es.Auth.Require(Permission.ReadEnterprise);return UnitEngine.Convert(quantity,from,to,Registry(),Effective(order,item));}}
    public MeasuredWeight[] Weights(string order){lock(es.Gate){es.Auth.Require(Permission.ReadEnterprise);return Read<MeasuredWeight>("weight",order);}}
    /// <summary>
    /// A measured weight needs a current baseline that lists the item, explicit confirmation, a
    /// source, a real date, a weight-dimension unit, and 0 &lt; net ≤ gross, so net 10 with gross 9
    /// fails. The record stores the baseline id so Settle only accepts weights from the same deal.
    /// </summary>
    public MeasuredWeight Measure(string order,string item,decimal net,decimal gross,string unit,string source,DateOnly date,bool confirmed){lock(es.Gate){var actor=es.Auth.Require(Permission.EditOrders);Editable(order);var baseline=es.Baselines.Current(order)?.Data??throw new ArgumentException("请先确认成交条件。");if(!baseline.Terms.Lines.Any(l=>l.Id==item)||!confirmed||net<=0||gross<net||date==DateOnly.MinValue||string.IsNullOrWhiteSpace(source)||UnitEngine.Unit(Registry(),unit).Dimension!="weight")throw new ArgumentException("实际称重需明确确认、来源、日期，且0<净重≤毛重。");var record=new MeasuredWeight(Id(),order,item,net,gross,unit,source,date,actor.Id,Now,baseline.Id);return es.Db.Write(()=>{Append("weight",record.Id,1,order,record,actor);return record;});}}
    public SettlementCalculation[] Settlements(string order){lock(es.Gate){es.Auth.Require(Permission.ReadEnterprise);return Read<SettlementCalculation>("settlement",order);}}
    /// <summary>
    /// The profile and line come from the baseline's own precision context, not the latest saved
    /// profile, and the item's current fingerprint must still match that profile.
    /// </summary>
    public SettlementCalculation Settle(string order,string item,string? weightId,string reason,bool confirmed){lock(es.Gate){var actor=es.Auth.Require(Permission.EditOrders);Editable(order);if(!confirmed||string.IsNullOrWhiteSpace(reason))throw new ArgumentException("请明确确认实际结算依据。");var baseObj=es.Baselines.Current(order)?.Data??throw new ArgumentException("尚未成交。");var b=baseObj;var ctx=b.Terms.Precision??throw new ArgumentException("当前合同未约定新单位结算规则，请先通过订单变更确认。");var p=ctx.Profiles.Single(d=>d.ItemId==item);var line=b.Terms.Lines.Single(l=>l.Id==item);if(p.ScopeFingerprint!=Scope(order,es.Orders.Get(order).Items.Single(i=>i.Id==item)))throw new ArgumentException("成交规格已变化，需重新核验结算换算。");
    // Without actual-weight settlement the weight id is ignored. A repeat request for the same
    // baseline, profile id and weight id returns the earlier record instead of adding one.
    if(!p.ActualWeightSettlement)weightId=null;var existing=Settlements(order).LastOrDefault(s=>s.BaselineId==b.Id&&s.ProfileId==p.Id&&s.WeightId==weightId);if(existing is not null)return existing;
    // Exactly one branch below sets these. The package branch needs a Confirmed conversion of the
    // line quantity; a fractional result is rejected while the tail rule is Pending, rounded up
    // under FullPackageConfirmed (12.4 becomes 13), and kept as it is under any other rule.
    decimal quantity;string unit;decimal price;decimal per;decimal amount;
    // Net weight is converted to the settlement unit through the registry alone, then priced per
    // block: 1200 with per 1000 at price 800 gives 960.
    if(p.ActualWeightSettlement){var w=Weights(order).SingleOrDefault(w=>w.Id==weightId&&w.ItemId==item&&w.BaselineId==b.Id)??throw new ArgumentException("请选择本次成交下该产品的实际称重记录；预估重量不能结算。");quantity=UnitEngine.Convert(w.Net,w.Unit,p.Roles.Settlement.Unit,ctx.Registry,null).Output;price=p.SettlementPrice!.Value;per=p.Roles.Settlement.Per;unit=p.Roles.Settlement.Unit;amount=quantity/per*price;}
    else if(p.Experience?.Settlement==SettlementMode.AgreedPackage){unit=p.Roles.Settlement.Unit;per=p.Roles.Settlement.Per;var c=UnitEngine.Convert(line.Quantity,p.Roles.BaseQuantity,unit,ctx.Registry,p);if(c.Trust!=UnitTrust.Confirmed)throw new ArgumentException("包箱结算换算仍为预估，请确认。");quantity=c.Output;if(quantity!=decimal.Truncate(quantity)){if(p.Experience.Tail==TailPackageRule.Pending)throw new ArgumentException("尾包/尾箱结算规则待确认。");if(p.Experience.Tail==TailPackageRule.FullPackageConfirmed)quantity=decimal.Ceiling(quantity);}price=p.SettlementPrice!.Value;amount=quantity/per*price;weightId=null;}
    else{quantity=line.Quantity;price=line.UnitPrice;per=1;unit=line.Unit;amount=line.Amount;weightId=null;}
    // Rounds to the baseline currency's digits with the context's policy, and rejects results of
    // zero or less or above 10^18.
    var trace=UnitEngine.Round(amount,b.CurrencyDigits,ctx.Rounding,"settlement:"+item);if(trace.After<=0||trace.After>1000000000000000000m)throw new ArgumentException("结算金额无效。");
    return es.Db.Write(()=>{
    string? revision=null;
    // A changed amount is proposed as a baseline revision whose unit price is the rounded amount
    // divided by the line quantity, left unrounded: 960.00 over 100 gives 9.6.
    if(trace.After!=line.Amount)
    {var newPrice=trace.After/line.Quantity;var proposed=b.Terms with{Lines=b.Terms.Lines.Select(l=>l.Id==item?l with{UnitPrice=newPrice,Amount=trace.After}:l).ToArray()};revision=es.Baselines.ProposeUnits(b,proposed,"实际重量结算："+reason,actor,null).Id;}
    // The record keeps the profile version and any proposed revision id, so the calculation can be
    // traced back later.
    var record=new SettlementCalculation(Id(),order,b.Id,p.Id,p.Version,weightId,quantity,unit,price,per,b.Terms.Currency,trace,revision,actor.Id,Now);Append("settlement",record.Id,1,order,record,actor);return record;});}}
}
