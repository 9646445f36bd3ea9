/*
 * Keeps the agreed deal terms for each business order as numbered baseline versions, and changes
 * them through a revision workflow. An accepted quote feeds FromQuote, then CreateDraft stores a
 * DRAFT baseline, and ActivateCore makes it CURRENT and applies it to the order. Later changes go
 * as an OrderRevision from CreateRevision through SaveRevision and Review to ConfirmRevisionCore,
 * which supersedes the old baseline, inserts a new CURRENT one, stores dependency impacts and
 * notifies the order, customs and pricing services. Every public entry point locks session.Gate,
 * and nested calls such as Get into List take that same Monitor again, which is reentrant on one
 * thread. Revisions carry an EditVersion that callers must echo back, so a stale edit is rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace TradeAssistant.Core;
public sealed partial class BaselineService
{
    /// <summary>
    /// ModelVersion is stamped into every baseline that CreateDraft builds.
    /// </summary>
    private AppSession session; public const string ModelVersion = "BASE-1.0";public BaselineService(AppSession session) { this.session = session; }
    /// <summary>
    /// Now gives a UTC ISO 8601 round-trip timestamp, and Id gives a 32-hex-digit GUID with no
    /// dashes, used for baseline and revision keys.
    /// </summary>
    private static string Now => DateTime.UtcNow.ToString("O"); private static string Id() => Guid.NewGuid().ToString("N"); private static string Json<T>(T x) => OrderService.Json(x);
    /// <summary>
    /// Actor requires the EditOrders permission and returns the user for audit and CreatedBy
    /// fields. Editable blocks deal changes when the order is Cancelled, Completed or Paused.
    /// </summary>
    private UserInfo Actor() => session.Auth.Require(Permission.EditOrders); private void Editable(string id) { var s = session.Orders.Get(id).Status; if (s is OrderStatus.Cancelled or OrderStatus.Completed or OrderStatus.Paused) throw new InvalidOperationException("已结束或暂停的业务不能确认成交或变更。"); }
    /// <summary>
    /// Seeds the built-in dependency pack. InsertPack accepts a pack identical to the stored one,
    /// so calling this again on an existing database changes nothing.
    /// </summary>
    internal void Initialize() { lock (session.Gate) { DependencyPack seed = DependencyEngine.Seed(); session.Db.Write(() => { InsertPack(seed); return 0; }); } }
    private void InsertPack(DependencyPack pack)
    {
        // Collects every node id across all stored flow definitions, so a pack target can refer to
        // a node in any flow.
        DependencyEngine.Validate(pack); var nodes = session.Db.Query("SELECT data_json FROM flow_definitions", r => OrderService.Decode<FlowDefinition>(r.GetString(0))).SelectMany(d => d.Nodes).Select(n => n.NodeId).ToHashSet();
        // A stored pack version can't be overwritten. If the same version exists with
        // byte-identical JSON the call returns quietly, and if the JSON differs it throws.
        if (pack.Targets.Any(t => t.FlowNode != null && !nodes.Contains(t.FlowNode))) throw new ArgumentException("依赖引用了不存在的流程节点。"); string? existing = (string?)session.Db.Scalar("SELECT data_json FROM dependency_packs WHERE version=$v", ("$v", pack.Version)); if (existing != null) { if (existing != Json(pack)) throw new InvalidOperationException("依赖版本不可覆盖。"); return; } session.Db.Execute("INSERT INTO dependency_packs VALUES($v,$j)", ("$v", pack.Version), ("$j", Json(pack)));
    }
    /// <summary>
    /// With version null the newest pack by version number is read. The $v parameter is still
    /// bound, as DBNull, but that query doesn't use it. Single throws if no pack matches.
    /// </summary>
    public DependencyPack Rules(int? version = null) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return session.Db.Query(version is null ? "SELECT data_json FROM dependency_packs ORDER BY version DESC LIMIT 1" : "SELECT data_json FROM dependency_packs WHERE version=$v", r => OrderService.Decode<DependencyPack>(r.GetString(0)), ("$v", (object?)version ?? DBNull.Value)).Single(); } }
    /// <summary>
    /// Newest version first. ConfirmedUtc comes from the state row, not the stored JSON, because
    /// activation updates only deal_baseline_states and leaves data_json as it was written.
    /// </summary>
    public BaselineView[] List(string order) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return session.Db.Query("SELECT b.data_json,s.status,s.confirmed_utc FROM deal_baselines b JOIN deal_baseline_states s ON s.id=b.id WHERE b.order_id=$o ORDER BY b.version DESC", r => new BaselineView(OrderService.Decode<DealBaseline>(r.GetString(0)) with { ConfirmedUtc = r.IsDBNull(2) ? null : r.GetString(2) }, Enum.Parse<BaselineStatus>(r.GetString(1))), ("$o", order)).ToArray(); } }
    /// <summary>
    /// Resolves the order first and reuses List, so the returned view carries the live status and
    /// confirmation time.
    /// </summary>
    public BaselineView Get(string id) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); string order = (string?)session.Db.Scalar("SELECT order_id FROM deal_baselines WHERE id=$i", ("$i", id)) ?? throw new ArgumentException("成交版本不存在。"); return List(order).Single(b => b.Data.Id == id); } }
    /// <summary>
    /// SingleOrDefault throws if an order ever had two CURRENT rows. The methods below keep at most
    /// one by superseding before inserting.
    /// </summary>
    public BaselineView? Current(string order) => List(order).SingleOrDefault(b => b.Status == BaselineStatus.CURRENT);
    public OrderRevision Revision(string id) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return session.Db.Query("SELECT data_json FROM order_revisions WHERE id=$i", r => OrderService.Decode<OrderRevision>(r.GetString(0)), ("$i", id)).SingleOrDefault() ?? throw new ArgumentException("订单变更不存在。"); } }
    /// <summary>
    /// rowid DESC lists revisions in reverse insertion order.
    /// </summary>
    public OrderRevision[] Revisions(string order) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return session.Db.Query("SELECT data_json FROM order_revisions WHERE order_id=$o ORDER BY rowid DESC", r => OrderService.Decode<OrderRevision>(r.GetString(0)), ("$o", order)).ToArray(); } }
    /// <summary>
    /// Pairs each customer-facing quote line with the internal input product at the same index, so
    /// both arrays must be in the same order. A quoted item that no longer exists on the order
    /// stops the conversion.
    /// </summary>
    public DealTerms FromQuote(string quoteId) { lock (session.Gate) { Actor(); QuoteView q=session.Pricing.Get(quoteId); BusinessOrder o=session.Orders.Get(q.Version.OrderId); CustomerQuoteData d=q.Version.Customer; DealLine[] lines=d.Lines.Select((l,i)=>{ var p=q.Version.Internal.Input.Products[i]; var item=o.Items.SingleOrDefault(x=>x.Id==p.ItemId)??throw new InvalidOperationException("报价产品已变化，请先重新报价。"); return new DealLine(item.Id,item.ProductId,p.ProductVersionId,item.ProductSnapshot,l.ProductName,l.EnglishName,l.Specifications,l.Unit,l.Quantity,l.UnitPrice,l.Amount);}).ToArray(); return new DealTerms { Precision=q.Version.Internal.Input.Precision, Lines=lines,Currency=d.Currency,TradeTerm=d.TradeTerm,NamedPlace=d.NamedPlace,Total=d.Total}; } }
    /// <summary>
    /// Validates the terms and recomputes every line amount. Precision, when present, must match
    /// the stored unit registry and rounding of its version, use engine "UOM-1.0", and have 1 to
    /// line-count profiles with distinct ItemIds, each matching a line's product, version and base
    /// unit. Amount is Quantity×UnitPrice rounded to the currency digits: quantity 3, price 1.005,
    /// 2 digits, AwayFromZero gives 3.015, then 3.02. The 12-decimal price limit applies only when
    /// there is no Precision.
    /// </summary>
    public DealTerms Normalize(DealTerms terms) { lock(session.Gate){ Actor(); var cat=session.Pricing.Catalog(); var currency=cat.Currencies.SingleOrDefault(c=>c.Code==terms.Currency)??throw new ArgumentException("请选择明确币种。"); if(!cat.Terms.Any(t=>t.Code==terms.TradeTerm)||string.IsNullOrWhiteSpace(terms.NamedPlace))throw new ArgumentException("请填写贸易条件和指定地点。"); if(terms.Lines.Length<1||terms.Lines.Length>100||terms.Lines.Any(l=>string.IsNullOrWhiteSpace(l.Id))||terms.Lines.Select(l=>l.Id).Distinct().Count()!=terms.Lines.Length)throw new ArgumentException("需要1～100个不同产品行。"); if(typeof(DealTerms).GetProperties().Where(p=>p.PropertyType==typeof(string)).Any(p=>((string?)p.GetValue(terms))?.Length>16000))throw new ArgumentException("交易条件过长。"); var originalPrecision=terms.Precision; if(originalPrecision is not null){ if(OrderService.Json(session.Units.Registry(originalPrecision.Registry.Version))!=Json(originalPrecision.Registry)||originalPrecision.Rounding!=session.Units.Rounding(originalPrecision.Rounding.Version)||originalPrecision.Engine!="UOM-1.0"||originalPrecision.Profiles.Length<1||originalPrecision.Profiles.Length>terms.Lines.Length||originalPrecision.Profiles.Select(p=>p.ItemId).Distinct().Count()!=originalPrecision.Profiles.Length)throw new ArgumentException("成交单位规则无效。"); foreach(UnitProfile p in originalPrecision.Profiles){ session.Units.ValidateContext(p.OrderId,originalPrecision with{Profiles=new[]{p}},false);UnitEngine.Validate(originalPrecision.Registry,p);var expected=terms.Lines.Single(x=>x.Id==p.ItemId);if(expected.ProductId!=p.ProductId||expected.ProductVersionId!=p.ProductVersionId||expected.Unit!=p.Roles.BaseQuantity)throw new ArgumentException("成交单位产品范围不符。");} } var lines=terms.Lines.Select(l=>{ if(l.Name.Length>500||l.EnglishName.Length>2000||l.Specification.Length>16000||string.IsNullOrWhiteSpace(l.Name)||string.IsNullOrWhiteSpace(l.EnglishName)||string.IsNullOrWhiteSpace(l.Specification)||(!cat.Units.Any(u=>u.Code==l.Unit)&&!(terms.Precision?.Registry.Units.Any(u=>u.Code==l.Unit)??false)) ||l.Quantity<=0||l.Quantity>1000000000||l.UnitPrice<=0||l.UnitPrice>1000000000000000000m||decimal.Round(l.Quantity,6)!=l.Quantity||(terms.Precision is null&&decimal.Round(l.UnitPrice,12)!=l.UnitPrice)) throw new ArgumentException("请核对产品名称、规格、数量、单位和单价（数量6位、单价12位小数）。"); if(l.ProductId!=null&&!session.Masters.Versions(l.ProductId).Any(v=>v.Id==l.ProductVersionId))throw new ArgumentException("产品版本引用无效。");var amount=decimal.Round(l.Quantity*l.UnitPrice,currency.Digits,terms.Precision?.Rounding.Mode??MidpointRounding.AwayFromZero);if(amount<=0||amount>1000000000000000000m)throw new ArgumentException("成交金额必须大于零且不超过10^18。");return l with{Amount=amount}; }).ToArray(); var total=lines.Sum(l=>l.Amount); if(total>1000000000000000000m)throw new ArgumentException("成交总额超过10^18。");
      // Each payment part but the last is rounded separately, and the last takes the remainder, so
      // the parts always add up to total exactly. For example, total 100.01 at 33.33/33.33/33.34%
      // gives 33.33, 33.33 and 100.01−66.66=33.35.
      var schedule=terms.PaymentSchedule; if(schedule.Length>0){ if(schedule.Length>20||schedule.Any(p=>p.Percent<=0||p.Percent>100||string.IsNullOrWhiteSpace(p.Name)||string.IsNullOrWhiteSpace(p.Trigger))||schedule.Sum(p=>p.Percent)!=100m)throw new ArgumentException("付款比例合计必须100%，每笔需有触发条件。");decimal allocated=0;schedule=schedule.Select((p,i)=>{decimal amount=i==schedule.Length-1?total-allocated:decimal.Round(total*p.Percent/100m,currency.Digits,originalPrecision?.Rounding.Mode??MidpointRounding.AwayFromZero);allocated+=amount;if(amount<0)throw new ArgumentException("付款舍入产生负数，请调整计划。");return p with{Amount=amount};}).ToArray();}
      // With a schedule, the free-text Payment is rebuilt from it in invariant culture, one line
      // per part. BankVersion is refreshed from the referenced account's Revision, or null when no
      // bank is set.
      string payment=schedule.Length==0?terms.Payment:string.Join("\n",schedule.Select(p=>$"{p.Name}: {p.Percent.ToString(System.Globalization.CultureInfo.InvariantCulture)}% / {p.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)} {terms.Currency} / {p.Trigger}")); return terms with{Lines=lines,Total=total,BankVersion=Bank(terms)?.Revision,PaymentSchedule=schedule,Payment=payment}; } }
    /// <summary>
    /// An empty BankId means no bank. Otherwise the account must appear in the approved list and
    /// use the deal currency.
    /// </summary>
    private BankAccount? Bank(DealTerms terms) { if(string.IsNullOrEmpty(terms.BankId))return null; var b=session.Banks.ListApproved().SingleOrDefault(b=>b.Id==terms.BankId)?? throw new ArgumentException("只能引用已批准且启用的银行账户。"); if(b.Currency!=terms.Currency)throw new ArgumentException("银行账户币种不适用。"); return b; }
    /// <summary>
    /// All seven clause texts must be non-blank before activation, review or confirmation. Drafts
    /// may still leave them empty.
    /// </summary>
    private static void Confirmable(DealTerms t) { if(new[]{t.Packing,t.Delivery,t.Payment,t.Quality,t.Inspection,t.Samples,t.Other}.Any(string.IsNullOrWhiteSpace))throw new ArgumentException("请确认包装、交付、付款、质量、验货、样品和其他约定；没有的项目请明确填写不适用。"); }
    /// <summary>
    /// The source quote must be ACCEPTED and not flagged for recheck. Its order fingerprint must
    /// also match the order as it is now, so any order edit after quoting blocks it.
    /// </summary>
    private void Source(string quoteId) { var q=session.Pricing.Get(quoteId); if(q.Status!=QuoteStatus.ACCEPTED||q.NeedsRecheck||q.Version.OrderFingerprint!=PricingService.Fingerprint(session.Orders.Get(q.Version.OrderId)))throw new InvalidOperationException("请先使用客户已接受且无需重新计算的报价版本。"); }
    /// <summary>
    /// Writes two rows: the baseline JSON, which is not changed later, and a separate state row
    /// that holds status and confirmation time. The VALUES lists are positional, so their order
    /// must match the table columns.
    /// </summary>
    private void Insert(DealBaseline b, BaselineStatus state) { session.Db.Execute("INSERT INTO deal_baselines VALUES($i,$o,$v,$q,$j)",("$i",b.Id),("$o",b.OrderId),("$v",b.Version),("$q",b.SourceQuoteId),("$j",Json(b))); session.Db.Execute("INSERT INTO deal_baseline_states VALUES($i,$o,$s,$t)",("$i",b.Id),("$o",b.OrderId),("$s",state.ToString()),("$t",(object?)b.ConfirmedUtc??DBNull.Value)); }
    /// <summary>
    /// First version for an order is 1 (COALESCE of no rows gives 0, plus 1); after versions 1 and
    /// 2 it returns 3.
    /// </summary>
    private int Next(string order)=>Convert.ToInt32(session.Db.Scalar("SELECT COALESCE(MAX(version),0)+1 FROM deal_baselines WHERE order_id=$o",("$o",order)));
    /// <summary>
    /// Returns without error when there is no Precision.
    /// </summary>
    private static void CheckUnitOrder(string order, DealTerms terms) { if(terms.Precision?.Profiles.Any(p=>p.OrderId!=order)==true) throw new ArgumentException("单位快照不能引用另一笔业务。"); }
    /// <summary>
    /// Every check runs before the write. A draft is refused once a CURRENT baseline exists,
    /// because later changes must go through revisions. Seller profile, buyer record, logo, bank
    /// and currency digits are all copied into the baseline, so later edits to master data don't
    /// change a saved version.
    /// </summary>
    public BaselineView CreateDraft(string quoteId, DealTerms terms, string confirmationReference) { lock(session.Gate){ var a=Actor(); Source(quoteId); var q=session.Pricing.Get(quoteId); var o=session.Orders.Get(q.Version.OrderId); Editable(o.Id); if(Current(o.Id)!=null)throw new InvalidOperationException("已经确认成交，请使用订单变更。"); if(string.IsNullOrWhiteSpace(confirmationReference))throw new ArgumentException("请记录客户确认依据，例如邮件日期或双方确认记录。"); terms=Normalize(terms); CheckUnitOrder(o.Id,terms); var bank=Bank(terms); if(bank?.TestOnly==true&&!session.Beta.IsTest(o.Id))throw new ArgumentException("测试账户不能用于正式业务。"); var seller=session.Enterprise.GetProfile()?.Data??throw new ArgumentException("请补齐企业资料。"); var buyer=(o.CustomerId==null?null:session.Masters.Get(o.CustomerId))??throw new ArgumentException("请先选择成交客户。"); if(new[]{seller.EnglishName,seller.EnglishAddress,buyer.Value("EnglishName"),buyer.Value("EnglishAddress")}.Any(string.IsNullOrWhiteSpace))throw new ArgumentException("请先补齐企业和客户英文名称、地址，避免将缺失内容冻结进成交版本。"); var logo=seller.LogoAttachmentId==null?null:session.Enterprise.ReadAttachment(seller.LogoAttachmentId); return session.Db.Write(()=>{var b=new DealBaseline(Id(),o.Id,Next(o.Id),quoteId,null,a.Id,Now,confirmationReference,null,seller,buyer,logo,bank,terms,ModelVersion,session.Pricing.Catalog().Currencies.Single(c=>c.Code==terms.Currency).Digits);Insert(b,BaselineStatus.DRAFT);session.Audit.Append(a,"保存成交条件草稿",b.Id,null,b);return new BaselineView(b,BaselineStatus.DRAFT);}); } }
    public BaselineView Activate(string id, bool explicitlyConfirmed) => ActivateCore(id, explicitlyConfirmed, null);
    /// <summary>
    /// committed is null only on the public Activate path. That path is refused when negotiation
    /// solutions exist for the order. A CURRENT baseline is returned as is. Quote source, spec
    /// readiness and the bank snapshot are all checked again, the bank by comparing JSON with the
    /// live account. committed runs inside the write callback, after the state update and
    /// ApplyDeal.
    /// </summary>
    internal BaselineView ActivateCore(string id, bool explicitlyConfirmed, Action<BaselineView>? committed) { lock(session.Gate){ var a=Actor(); var b=Get(id); if(committed==null && session.Negotiation.Solutions(b.Data.OrderId).Length>0)throw new InvalidOperationException("此报价属于独立方案，请在方案与客户反馈中确认成交。"); if(b.Status==BaselineStatus.CURRENT)return b; if(!explicitlyConfirmed)throw new InvalidOperationException("请逐项核对并明确确认成交条件。"); Editable(b.Data.OrderId); if(b.Status!=BaselineStatus.DRAFT || Current(b.Data.OrderId)!=null)throw new InvalidOperationException("草稿已失效或已有成交版本。"); session.ProductSpecs.EnsureReady(b.Data.OrderId,SpecStage.BeforeDeal,b.Data.Terms.Lines.Select(l=>l.Id).ToArray()); Source(b.Data.SourceQuoteId); Confirmable(b.Data.Terms); if(Json(Bank(b.Data.Terms))!=Json(b.Data.Bank))throw new InvalidOperationException("银行账户已变化，请重新核对并建立成交草稿。"); return session.Db.Write(()=>{session.Db.Execute("UPDATE deal_baseline_states SET status='CURRENT',confirmed_utc=$t WHERE id=$i",("$t",Now),("$i",id));session.Orders.ApplyDeal(b.Data,Array.Empty<RevisionImpact>(),a);session.Audit.Append(a,"确认成交条件",id,b,Get(id));var view=Get(id);committed?.Invoke(view);return view;}); } }
    /// <summary>
    /// Only DRAFT baselines can be cancelled, and a reason is required. The stored JSON stays and
    /// only the state row changes.
    /// </summary>
    public void CancelDraft(string id,string reason) { lock(session.Gate){ var a=Actor(); var b=Get(id); if(b.Status!=BaselineStatus.DRAFT||string.IsNullOrWhiteSpace(reason))throw new ArgumentException("只能取消草稿，且必须说明原因。"); session.Db.Write(()=>{session.Db.Execute("UPDATE deal_baseline_states SET status='CANCELLED' WHERE id=$i",("$i",id));session.Audit.Append(a,"取消成交草稿",id,b,reason);return 0;}); } }
    /// <summary>
    /// A new revision starts as DRAFT with EditVersion 1, ProposedChanges set to the current terms,
    /// and the latest dependency pack version pinned for later impact analysis.
    /// </summary>
    public OrderRevision CreateRevision(string order,string reason) { lock(session.Gate){ var a=Actor(); Editable(order); var cur=Current(order)??throw new InvalidOperationException("请先确认成交条件。"); if(string.IsNullOrWhiteSpace(reason))throw new ArgumentException("请填写客户为什么要修改。"); return session.Db.Write(()=>{var r=new OrderRevision(Id(),order,cur.Data.Id,cur.Data.Terms,reason,a.Id,Now,RevisionStatus.DRAFT,1,Rules().Version,null,null);session.Db.Execute("INSERT INTO order_revisions VALUES($i,$o,$b,$s,$j)",("$i",r.Id),("$o",order),("$b",r.FromBaseline),("$s",r.Status.ToString()),("$j",Json(r)));session.Audit.Append(a,"提出订单变更",r.Id,null,r);return r;});} }
    /// <summary>
    /// Updates the status column together with the JSON so that status-based queries and the
    /// decoded record agree.
    /// </summary>
    private void Write(OrderRevision r) { session.Db.Execute("UPDATE order_revisions SET status=$s,data_json=$j WHERE id=$i",("$s",r.Status.ToString()),("$j",Json(r)),("$i",r.Id)); }
    /// <summary>
    /// Optimistic check: the caller's version must equal EditVersion, the revision must be DRAFT or
    /// REVIEWING, and its FromBaseline must still be the order's CURRENT baseline.
    /// </summary>
    private OrderRevision Editing(string id,int version){ var r=Revision(id); Editable(r.OrderId); if(r.EditVersion!=version||r.Status is not (RevisionStatus.DRAFT or RevisionStatus.REVIEWING)||Current(r.OrderId)?.Data.Id!=r.FromBaseline)throw new InvalidOperationException("变更已确认、已取消或来源过期，请重新打开当前成交条件。"); return r; }
    /// <summary>
    /// Changing the bank id or bank version also needs ManageBank. Saving puts the status back to
    /// DRAFT, so a revision under review must be reviewed again after any edit.
    /// </summary>
    public OrderRevision SaveRevision(string id,int version,DealTerms proposed,string reason) { lock(session.Gate){ var a=Actor(); var r=Editing(id,version); if(string.IsNullOrWhiteSpace(reason))throw new ArgumentException("请填写变更原因。");proposed=Normalize(proposed);CheckUnitOrder(r.OrderId,proposed);var current=Get(r.FromBaseline).Data;if(proposed.BankId!=current.Terms.BankId||proposed.BankVersion!=current.Terms.BankVersion)session.Auth.Require(Permission.ManageBank);Bank(proposed);var next=r with{ProposedChanges=proposed,Reason=reason,Status=RevisionStatus.DRAFT,EditVersion=version+1};return session.Db.Write(()=>{Write(next);session.Audit.Append(a,"保存订单变更草稿",id,r,next);return next;});} }
    /// <summary>
    /// Analyses the difference from the source baseline using the pack version pinned on the
    /// revision, not the newest pack.
    /// </summary>
    public RevisionImpact[] PreviewImpact(string id) { lock(session.Gate){ Actor(); var r=Revision(id);return DependencyEngine.Analyze(r.Id,r.OrderId,DependencyEngine.Changes(Get(r.FromBaseline).Data.Terms,r.ProposedChanges),Rules(r.DependencyVersion)); } }
    /// <summary>
    /// A revision with no detected impacts can't enter review, and all seven clauses must be
    /// filled.
    /// </summary>
    public OrderRevision Review(string id,int version){ lock(session.Gate){ var a=Actor(); var r=Editing(id,version);var impacts=PreviewImpact(id);if(impacts.Length==0)throw new ArgumentException("交易条件没有变化，无需创建新成交版本。");Confirmable(r.ProposedChanges);var next=r with{Status=RevisionStatus.REVIEWING,EditVersion=version+1};return session.Db.Write(()=>{Write(next);session.Audit.Append(a,"核对订单变更影响",id,r,new{Revision=next,Impacts=impacts});return next;});} }
    public BaselineView ConfirmRevision(string id,int version,bool explicitlyConfirmed) => ConfirmRevisionCore(id, version, explicitlyConfirmed, null, null);
    /// <summary>
    /// An already CONFIRMED revision returns its new baseline before Editing runs, because Editing
    /// would reject a confirmed revision. Outside the negotiation path, orders with accepted
    /// solutions are refused.
    /// </summary>
    internal BaselineView ConfirmRevisionCore(string id,int version,bool explicitlyConfirmed,string? sourceQuote,Action<BaselineView>? committed){ lock(session.Gate){ var a=Actor(); var done=Revision(id);if(committed==null && session.Negotiation.Accepted(done.OrderId).Length>0)throw new InvalidOperationException("本业务已通过方案确认成交，请在方案与客户反馈中确认新方案；订单变更草稿仍保留。"); if(done.Status==RevisionStatus.CONFIRMED)return Get(done.NewBaselineId!); var r=Editing(id,version);if(!explicitlyConfirmed||r.Status!=RevisionStatus.REVIEWING)throw new InvalidOperationException("请先核对影响并明确确认。");
      var old=Get(r.FromBaseline).Data;var t=Normalize(r.ProposedChanges);CheckUnitOrder(r.OrderId,t);Confirmable(t);
      // Normalizing again and comparing JSON catches catalog, bank or unit-rule changes made since
      // the revision was saved.
      if(OrderService.Json(t)!=OrderService.Json(r.ProposedChanges))throw new InvalidOperationException("资料在核对后发生变化，请重新保存并检查影响。");
      // The same ManageBank rule as in SaveRevision, checked again against the old baseline.
      if(t.BankId!=old.Terms.BankId||t.BankVersion!=old.Terms.BankVersion)session.Auth.Require(Permission.ManageBank);var bank=Bank(t);
      if(bank?.TestOnly==true&&!session.Beta.IsTest(r.OrderId))throw new ArgumentException("测试账户不能用于正式业务。");
      // Impacts are recomputed here instead of reusing those shown at review.
      var impacts=PreviewImpact(id);if(impacts.Length==0)throw new InvalidOperationException("无实际变更。");
      // The new baseline copies the old one and sets a fresh id, the next version, both timestamps
      // and the revision reason as confirmation reference. The old row is superseded only if still
      // CURRENT, then the new one is inserted as CURRENT, so one CURRENT row remains. Pricing is
      // invalidated only when an impact targets "cost" or "quote".
      return session.Db.Write(()=>{var b=old with{Id=Id(),Version=Next(r.OrderId),FromRevisionId=id,SourceQuoteId=sourceQuote??old.SourceQuoteId,CreatedBy=a.Id,CreatedUtc=Now,ConfirmedUtc=Now,ConfirmationReference=r.Reason,Terms=t,Bank=bank,CurrencyDigits=session.Pricing.Catalog().Currencies.Single(c=>c.Code==t.Currency).Digits};session.Db.Execute("UPDATE deal_baseline_states SET status='SUPERSEDED' WHERE id=$i AND status='CURRENT'",("$i",old.Id));Insert(b,BaselineStatus.CURRENT);var next=r with{Status=RevisionStatus.CONFIRMED,ConfirmedAt=Now,NewBaselineId=b.Id,EditVersion=version+1};Write(next);StoreImpacts(impacts);session.Orders.ApplyDeal(b,impacts,a);session.Customs.SourceChanged(r.OrderId,a);session.Orders.SyncFulfillment(r.OrderId,"成交变更后核对履约安排",false,a);if(impacts.Any(i=>i.Target is "cost" or "quote"))session.Pricing.InvalidateOrder(r.OrderId,"成交条件已变更（"+id+"），请同步并重算新报价；旧报价保留。");session.Audit.Append(a,"确认订单变更",id,old,new{Baseline=b,Revision=next,Impacts=impacts});var view=new BaselineView(b,BaselineStatus.CURRENT);committed?.Invoke(view);return view;});}}
    /// <summary>
    /// One row per impact, keyed by the impact's own Id.
    /// </summary>
    private void StoreImpacts(IEnumerable<RevisionImpact> impacts){foreach(var i in impacts)session.Db.Execute("INSERT INTO revision_impacts VALUES($i,$r,$o,$v,$t,$j)",("$i",i.Id),("$r",i.RevisionId),("$o",i.OrderId),("$v",i.RuleVersion),("$t",i.Target),("$j",Json(i)));}
    /// <summary>
    /// Cancelling twice is a no-op. Unlike Editing, this doesn't require the source baseline to
    /// still be current, so stale revisions can still be cancelled.
    /// </summary>
    public void CancelRevision(string id,int version){lock(session.Gate){var a=Actor();var r=Revision(id);if(r.Status==RevisionStatus.CANCELLED)return;if(r.EditVersion!=version||r.Status==RevisionStatus.CONFIRMED)throw new InvalidOperationException("变更已确认或已变化。");session.Db.Write(()=>{Write(r with{Status=RevisionStatus.CANCELLED,EditVersion=version+1});session.Audit.Append(a,"取消订单变更",id,r,r.Reason);return 0;});}}
    /// <summary>
    /// The LEFT JOIN with IS NULL keeps only impacts that have no review row. Sorting by Level,
    /// then Priority, both descending, happens in memory.
    /// </summary>
    public RevisionImpact[] Impacts(string order,bool pendingOnly=false){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return session.Db.Query("SELECT i.data_json FROM revision_impacts i LEFT JOIN impact_reviews r ON r.impact_id=i.id WHERE i.order_id=$o"+(pendingOnly?" AND r.impact_id IS NULL":""),r=>OrderService.Decode<RevisionImpact>(r.GetString(0)),("$o",order)).OrderByDescending(i=>i.Level).ThenByDescending(i=>i.Priority).ToArray();}}
    /// <summary>
    /// Level L5 impacts also need ManageBank. The existing-review check runs inside the write, so a
    /// second resolution returns quietly and keeps the first note.
    /// </summary>
    public void ResolveImpact(string id,string note){lock(session.Gate){var a=Actor();if(string.IsNullOrWhiteSpace(note))throw new ArgumentException("请记录检查结果或后续处理依据。");var data=(string?)session.Db.Scalar("SELECT data_json FROM revision_impacts WHERE id=$i",("$i",id))??throw new ArgumentException("检查项不存在。");var impact=OrderService.Decode<RevisionImpact>(data);Editable(impact.OrderId);if(impact.Level==ImpactLevel.L5)session.Auth.Require(Permission.ManageBank);session.Db.Write(()=>{if(Convert.ToInt32(session.Db.Scalar("SELECT COUNT(*) FROM impact_reviews WHERE impact_id=$i",("$i",id)))>0)return 0;session.Db.Execute("INSERT INTO impact_reviews VALUES($i,$a,$t,$n)",("$i",id),("$a",a.Id),("$t",Now),("$n",note));session.Audit.Append(a,"完成变更影响检查",id,impact,note);return 0;});}}
    /// <summary>
    /// Closed or paused orders return 0. Confirmed revisions pinned below the given version are
    /// analysed again with the new pack, and only impacts whose Id isn't already stored for that
    /// revision are added, stored and passed to RecheckDeal. The result is the number added.
    /// </summary>
    public int UpgradeDependencies(string order,int version){lock(session.Gate){var a=Actor();var status=session.Orders.Get(order).Status;if(status is OrderStatus.Cancelled or OrderStatus.Completed or OrderStatus.Paused)return 0;var pack=Rules(version);var added=new List<RevisionImpact>();foreach(var r in Revisions(order).Where(r=>r.Status==RevisionStatus.CONFIRMED&&r.DependencyVersion<version)){var old=Impacts(order).Where(i=>i.RevisionId==r.Id).ToArray();foreach(var i in DependencyEngine.Analyze(r.Id,order,DependencyEngine.Changes(Get(r.FromBaseline).Data.Terms,r.ProposedChanges),pack))if(!old.Any(o=>o.Id==i.Id))added.Add(i);}if(added.Count==0)return 0;return session.Db.Write(()=>{StoreImpacts(added);session.Orders.RecheckDeal(order,added.ToArray(),a);session.Audit.Append(a,"增量补检成交依赖",order,null,new{version,added});return added.Count;});}}
    /// <summary>
    /// Runs only after a CURRENT baseline exists. Customer, country, items and the listed deal
    /// fields are compared across the union of old and new field keys, so adding or removing one of
    /// those keys also counts as a change.
    /// </summary>
    internal void ProtectOrder(BusinessOrder before,OrderDraft next){ if(Current(before.Id)==null)return;var old=OrderService.DraftOf(before);if(before.CustomerId!=next.CustomerId||before.Country!=next.Country||OrderService.Json(before.Items)!=OrderService.Json(next.Items)||next.Fields.Keys.Union(old.Fields.Keys).Any(k=>new[]{"Products","Quantity","Unit","Customer","Country","TradeTerm","NamedPlace","Packing","Delivery","DeliveryDate","Payment","Currency","Quality","Inspection","Samples","BankId","BankVersion","UnitPrice","Price","Total","PaymentSchedule","Other"}.Contains(k)&&OrderService.Json(next.Fields.GetValueOrDefault(k))!=OrderService.Json(old.Fields.GetValueOrDefault(k))))throw new InvalidOperationException("这笔业务已经确认成交。产品、数量和交易条件请通过“订单变更”修改，原版本会保留。"); }
    /// <summary>
    /// Warns when the document's baseline id differs from the current one. It uses
    /// Options.BaselineId, or else the snapshot field. There's no warning for void documents or
    /// orders without a CURRENT baseline.
    /// </summary>
    public DocumentIssue[] DocumentWarnings(string id){lock(session.Gate){var d=session.Documents.Get(id);var cur=Current(d.OrderId);if(cur==null||(d.Options.BaselineId??d.Snapshot.Fields.GetValueOrDefault("SHIPMENT.BASELINE"))==cur.Data.Id||d.State==DocumentState.VOID)return Array.Empty<DocumentIssue>();return new[]{new DocumentIssue("BASELINE","当前文件基于旧成交条件，需要检查是否生成新版本。"+(session.Documents.WasSent(id)?"旧版本曾对外发送，请确保相关方收到新版本。":""),"BASELINE",true)};}}

    /// <summary>
    /// Unlike the public methods, this doesn't take session.Gate or wrap its insert and audit in
    /// session.Db.Write.
    /// </summary>
    internal OrderRevision CreateAssistRevision(DealBaseline baseline, AssistCandidate c, CandidateConfirmation input, string message, UserInfo actor)
    {
        // Quantity, Price and Specification edit one line, and the unit (and currency, for price)
        // must equal the deal's, or the change is refused. Numbers are parsed in invariant
        // culture. Packing stores value and unit joined by a space. Any other field name leaves
        // the terms unchanged.
        var terms = baseline.Terms; var line = terms.Lines.SingleOrDefault(l=>l.Id==input.ItemId); switch(c.Field){ case"Quantity"or"Price"or"Specification": if(line==null)throw new ArgumentException("成交产品行不存在。");if(c.Field=="Quantity"&&input.Unit!=line.Unit)throw new ArgumentException("数量单位与成交单位不一致，请先在正式变更页面核对换算。");if(c.Field=="Price"&&(input.Currency!=terms.Currency||input.Unit!=line.Unit))throw new ArgumentException("单价币种或计价单位与成交条件不一致，请一并通过正式变更页面核对。");terms=terms with{Lines=terms.Lines.Select(l=>l.Id!=line.Id?l:c.Field=="Quantity"?l with{Quantity=decimal.Parse(input.Value,System.Globalization.CultureInfo.InvariantCulture)}:c.Field=="Price"?l with{UnitPrice=decimal.Parse(input.Value,System.Globalization.CultureInfo.InvariantCulture)}:l with{Specification=input.Value}).ToArray()};break; case"Currency":terms=terms with{Currency=input.Value};break; case"TradeTerm":terms=terms with{TradeTerm=input.Value};break; case"NamedPlace":terms=terms with{NamedPlace=input.Value};break; case"Packing":terms=terms with{Packing=$"{input.Value} {input.Unit}"};break; }
        // Normalizing recomputes line amounts, total and payment parts after the single-field
        // edit, and validates the result.
        terms=Normalize(terms);
        // The reason records the message, the candidate label, the value with its unit and
        // currency, and the user's note.
        var revision=new OrderRevision(Guid.NewGuid().ToString("N"),baseline.OrderId,baseline.Id,terms,$"沟通消息 {message}；{c.Label}={input.Value} {input.Unit} {input.Currency}；请核对具体事件/适用对象；{input.Note}",actor.Id,DateTime.UtcNow.ToString("O"),RevisionStatus.DRAFT,1,Rules().Version,null,null);
        session.Db.Execute("INSERT INTO order_revisions VALUES($i,$o,$b,$s,$j)",("$i",revision.Id),("$o",revision.OrderId),("$b",revision.FromBaseline),("$s",revision.Status.ToString()),("$j",OrderService.Json(revision)));
        session.Audit.Append(actor,"由沟通确认提出订单变更",revision.Id,baseline.Terms,revision);return revision;
    }
    /// <summary>
    /// Refused while any DRAFT or REVIEWING revision exists for the order. An optional revisionId
    /// lets the caller set the new revision's key.
    /// </summary>
    internal OrderRevision ProposeUnits(DealBaseline b,DealTerms proposed,string reason,UserInfo actor,string? revisionId=null){if(Revisions(b.OrderId).Any(r=>r.Status is RevisionStatus.DRAFT or RevisionStatus.REVIEWING))throw new InvalidOperationException("请先处理已有订单变更。");var r=new OrderRevision(revisionId??Guid.NewGuid().ToString("N"),b.OrderId,b.Id,Normalize(proposed),reason,actor.Id,DateTime.UtcNow.ToString("O"),RevisionStatus.DRAFT,1,Rules().Version,null,null);session.Db.Execute("INSERT INTO order_revisions VALUES($i,$o,$b,$s,$j)",("$i",r.Id),("$o",r.OrderId),("$b",r.FromBaseline),("$s",r.Status.ToString()),("$j",OrderService.Json(r)));session.Audit.Append(actor,"提出单位/结算变更",r.Id,b.Terms,r);return r;
    }
}
