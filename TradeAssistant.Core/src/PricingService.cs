/*
 * Keeps the pricing reference catalog (currencies, units, cost categories, trade terms), a
 * versioned pricing policy, a per-order pricing draft called a workspace, and numbered quote
 * versions with a status workflow, all stored as JSON rows in SQLite through the shared
 * AppSession. Each public call takes s.Gate and checks a permission first; writes run inside
 * s.Db.Write and append an audit entry. Draft saves and order syncs bump a revision that callers
 * must echo back, and through InvalidateOrder they flag the workspace and every existing quote for
 * recheck. CreateVersion computes with PrecisionCalculator and stores the cost sheet, cost items,
 * quote and a DRAFT state, while ChangeStatus replays that stored snapshot before allowing READY,
 * SENT or ACCEPTED.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace TradeAssistant.Core;
public sealed class PricingService
{
    private readonly AppSession s; public PricingService(AppSession session) => s = session;
    /// <summary>
    /// JSON text compared or hashed in this class comes from the OrderService serializer, so equal
    /// values must serialize to equal text for the equality checks in InsertCatalog and SaveDraft
    /// to hold.
    /// </summary>
    private static string Json<T>(T value) => OrderService.Json(value); private static T Decode<T>(string text) => OrderService.Decode<T>(text);
    private static string Now => DateTime.UtcNow.ToString("O"); private static string Id() => Guid.NewGuid().ToString("N");
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 JSON text, so two values hash alike only when their
    /// serialized forms are identical.
    /// </summary>
    private static string Hash<T>(T value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Json(value))));
    /// <summary>
    /// Covers only customer id, customer snapshot, country and items; any other order change leaves
    /// the fingerprint, and so drafts and quotes, untouched.
    /// </summary>
    public static string Fingerprint(BusinessOrder o) => Hash(new { o.CustomerId, o.CustomerSnapshot, o.Country, o.Items });
    private UserInfo Actor() => s.Auth.Require(Permission.EditOrders);
    /// <summary>
    /// Paused, Archived and Cancelled orders reject every pricing write; any other status passes.
    /// </summary>
    private BusinessOrder Editable(string id) { var o = s.Orders.Get(id); if (o.Status is OrderStatus.Paused or OrderStatus.Archived or OrderStatus.Cancelled) throw new InvalidOperationException("此业务已暂停或结束，不能修改报价。"); return o; }

    public static PricingCatalog DefaultCatalog()
    {
        using var stream = typeof(PricingService).Assembly.GetManifestResourceStream("TradeAssistant.Core.Pricing.catalog-v1.json") ?? throw new InvalidDataException("缺少计算标准库。");
        using var reader = new StreamReader(stream); return Decode<PricingCatalog>(reader.ReadToEnd());
    }
    /// <summary>
    /// Seeding is repeatable: identical catalog entries are skipped and INSERT OR IGNORE leaves an
    /// existing policy row in place, but a stored entry that differs from the bundled default makes
    /// InsertCatalog throw.
    /// </summary>
    internal void Initialize() { lock (s.Gate) s.Db.Write(() => {
        var defaults = DefaultCatalog();
        foreach (var c in defaults.Currencies) InsertCatalog("currency", c.Code, c);
        foreach (var u in defaults.Units) InsertCatalog("unit", u.Code, u);
        foreach (var c in defaults.Categories) InsertCatalog("category", c.Code, c);
        foreach (var t in defaults.Terms) InsertCatalog("term", t.Code, t);
        s.Db.Execute("INSERT OR IGNORE INTO pricing_policies VALUES(1,$j,$t)", ("$j", Json(new PricingPolicy(1, null, null, "USD", true, true))), ("$t", Now));
        return 0; }); }
    /// <summary>
    /// Entries are write-once per kind and code: absent is inserted, identical JSON is a no-op,
    /// different JSON throws, so changing a definition needs a new code of at most 40 characters.
    /// </summary>
    private void InsertCatalog<T>(string kind, string code, T value)
    {
        if (string.IsNullOrWhiteSpace(code) || code.Length > 40) throw new ArgumentException("标准标识不能为空或过长。");
        var text = (string?)s.Db.Scalar("SELECT data_json FROM pricing_catalog WHERE kind=$k AND code=$c", ("$k", kind), ("$c", code));
        if (text is not null) { if (text != Json(value)) throw new InvalidOperationException("标准定义不可覆盖，请新增标识。"); return; }
        s.Db.Execute("INSERT INTO pricing_catalog VALUES($k,$c,$j)", ("$k", kind), ("$c", code), ("$j", Json(value)));
    }
    /// <summary>
    /// Ordered by rowid, so lists come back in insertion order with seeded defaults first.
    /// </summary>
    private T[] Entries<T>(string kind) => s.Db.Query("SELECT data_json FROM pricing_catalog WHERE kind=$k ORDER BY rowid", r => Decode<T>(r.GetString(0)), ("$k", kind)).ToArray();
    public PricingCatalog Catalog() { lock (s.Gate) { s.Auth.Require(Permission.ReadEnterprise); return new(Entries<CurrencyDefinition>("currency"), Entries<UnitDefinition>("unit"), Entries<CostCategory>("category"), Entries<TradeCondition>("term")); } }
    private void Add<T>(string kind, string code, T value) { lock (s.Gate) { var actor = s.Auth.Require(Permission.EditEnterprise); s.Db.Write(() => { InsertCatalog(kind, code, value); s.Audit.Append(actor, "新增报价标准定义", $"{kind}:{code}", null, value); return 0; }); } }
    /// <summary>
    /// "USD" passes; "usd", "US" or "US1" fail the 3 to 8 uppercase A–Z rule, and Digits must lie
    /// between 0 and 6.
    /// </summary>
    public void AddCurrency(CurrencyDefinition c) { if (c.Code.Length is < 3 or > 8 || c.Code.Any(ch => ch is < 'A' or > 'Z') || c.Digits is < 0 or > 6 || string.IsNullOrWhiteSpace(c.Name)) throw new ArgumentException("币种使用3～8位大写标识、中文名称及0～6位精度。"); Add("currency", c.Code, c); }
    /// <summary>
    /// ToBase must lie in (0, 1000000000]; the code itself is only checked by InsertCatalog.
    /// </summary>
    public void AddUnit(UnitDefinition u) { if (u.ToBase <= 0 || u.ToBase > 1000000000m || string.IsNullOrWhiteSpace(u.Dimension) || string.IsNullOrWhiteSpace(u.Name)) throw new ArgumentException("单位必须有明确维度和正数换算关系。"); Add("unit", u.Code, u); }
    public void AddCategory(CostCategory c) { if (string.IsNullOrWhiteSpace(c.Name)) throw new ArgumentException("请填写费用类别名称。"); Add("category", c.Code, c); }
    /// <summary>
    /// Reads the highest version row; Single throws if Initialize never ran and the table is empty.
    /// </summary>
    public PricingPolicy Policy() { lock (s.Gate) { s.Auth.Require(Permission.ReadEnterprise); return s.Db.Query("SELECT data_json FROM pricing_policies ORDER BY version DESC LIMIT 1", r => Decode<PricingPolicy>(r.GetString(0))).Single(); } }
    /// <summary>
    /// A null MinimumMargin or MinimumPrice matches none of the range patterns and is accepted. The
    /// caller must pass the version it read: reading version 3 and saving inserts a version 4 row
    /// and keeps older rows, while a concurrent save already at 4 makes this one throw.
    /// </summary>
    public PricingPolicy SavePolicy(PricingPolicy value) { lock (s.Gate) { var actor = s.Auth.Require(Permission.EditEnterprise); if (value.MinimumMargin is < 0 or >= 1m || value.MinimumPrice is < 0 or > 1000000000000000000m || !Catalog().Currencies.Any(c => c.Code == value.Currency)) throw new ArgumentException("最低毛利率需在0至100%之间，最低总价必须为非负且有币种。"); return s.Db.Write(() => { var old = Policy(); if (value.Version != old.Version) throw new InvalidOperationException("企业阈值已改变，请重新打开。"); var next = value with { Version = old.Version + 1 }; s.Db.Execute("INSERT INTO pricing_policies VALUES($v,$j,$t)", ("$v", next.Version), ("$j", Json(next)), ("$t", Now)); s.Audit.Append(actor, "修改报价保护阈值", "pricing-policy", old, next); return next; }); } }
    /// <summary>
    /// Trims and uppercases before mapping, so " kg " gives "KG", "t" gives "TON" and "m2" gives
    /// "M²"; unmapped text is returned uppercased.
    /// </summary>
    public static string NormalizeUnit(string value) => value.Trim().ToUpperInvariant() switch { "件" or "根" => "PCS", "套" => "SET", "千克" or "公斤" => "KG", "吨" or "T" => "TON", "米" => "M", "M2" or "平方米" => "M²", "M3" or "立方米" => "M³", "箱" => "CARTON", var u => u };
    /// <summary>
    /// Order fields are always refreshed from the item, while QuoteUnit, manual conversion, its
    /// source and the price rule carry over from old; a new product gets Markup 0.2. When an order
    /// id is given, specifications go through ProductSpecs.QuotationSpecification.
    /// </summary>
    private PricingProduct Product(OrderItem item, PricingProduct? old = null, string? order = null) => new()
    {
        ItemId = item.Id, Name = item.Name, EnglishName = item.ProductSnapshot?.Value("EnglishName") ?? "",
        Specifications = order == null ? item.ProductSnapshot?.Value("Specifications") ?? "" : s.ProductSpecs.QuotationSpecification(order, item.Id, item.ProductSnapshot?.Value("Specifications") ?? ""),
        ProductVersionId = item.ProductVersionId, InputQuantity = item.Quantity, OriginalUnit = item.Unit,
        InputUnit = NormalizeUnit(item.Unit), QuoteUnit = string.IsNullOrWhiteSpace(old?.QuoteUnit) ? NormalizeUnit(item.Unit) : old!.QuoteUnit,
        ManualConversion = old?.ManualConversion, ConversionSource = old?.ConversionSource ?? "",
        Rule = old?.Rule ?? new(PriceMethod.Markup, 0.2m)
    };
    /// <summary>
    /// One product and one PerInputUnit cost per order item, with no selection.
    /// </summary>
    private PricingInput Initial(BusinessOrder o) => new()
    {
        Products = o.Items.Select(i => Product(i, order: o.Id)).ToArray(),
        Costs = o.Items.Select(i => new CostItem { ItemId = i.Id, Basis = CostBasis.PerInputUnit }).ToArray()
    };
    private PricingWorkspace? ReadWorkspace(string id) => s.Db.Query("SELECT data_json FROM pricing_workspaces WHERE order_id=$o", r => Decode<PricingWorkspace>(r.GetString(0)), ("$o", id)).SingleOrDefault();
    /// <summary>
    /// With no saved row, a revision-0 workspace is built on the fly from the current order and
    /// flagged for recheck; nothing is written.
    /// </summary>
    public PricingWorkspace Workspace(string id) { lock (s.Gate) { s.Auth.Require(Permission.ReadEnterprise); var o = s.Orders.Get(id); return ReadWorkspace(id) ?? new PricingWorkspace(id, 0, Fingerprint(o), Initial(o), true, "尚未保存成本报价草稿"); } }
    public PricingWorkspace SaveDraft(string id, int revision, PricingInput input)
    {
        lock (s.Gate) { var actor = Actor(); var o = Editable(id); var old = Workspace(id);
            // Costs carrying their own PricingBasis are only accepted with Precision set, and a
            // set Precision must pass Units.ValidateContext.
            if (input.Precision is null && input.Costs.Any(c => c.PricingBasis is not null)) throw new ArgumentException("独立费用计价单位需要明确启用CALC-1.1。");
            else if (input.Precision is not null) s.Units.ValidateContext(id, input.Precision, true);
            // Optimistic check: the caller's revision must equal the stored one, otherwise another
            // window's save would be overwritten.
            if (old.Revision != revision) throw new InvalidOperationException("成本草稿已变化，请刷新，不能覆盖其他窗口的输入。");
            if (input.Products.Length > 100 || input.Costs.Length > 1000 || input.Rates.Length > 100 || Json(input).Length > 2000000)
                throw new ArgumentException("输入规模过大。");
            // An unchanged input on an unchanged order returns the stored draft without bumping
            // the revision or flagging quotes; a revision-0 draft is always written.
            if (old.Revision > 0 && Json(old.Input) == Json(input) && old.OrderFingerprint == Fingerprint(o)) return old;
            // The old fingerprint is kept on purpose, so only Rebase marks the draft as matching a
            // newer order.
            return s.Db.Write(() => { var next = new PricingWorkspace(id, revision + 1, old.OrderFingerprint, input, true, "输入发生变化，请重新计算并保存新的报价版本；历史报价保持。");
                s.Db.Execute("INSERT INTO pricing_workspaces VALUES($o,$r,$j) ON CONFLICT(order_id) DO UPDATE SET revision=excluded.revision,data_json=excluded.data_json", ("$o", id), ("$r", next.Revision), ("$j", Json(next)));
                // The new workspace already has NeedsRecheck true, so InvalidateOrder skips it and
                // only flags the quotes.
                InvalidateOrder(id, "成本、汇率或报价条件草稿发生变化");
                s.Orders.NotifyPricingChange(id);
                s.Orders.SyncPricingQuestions(id, input, Catalog());
                s.Audit.Append(actor, "保存成本报价草稿", id, old, next); return next; });
        }
    }
    public PricingWorkspace Rebase(string id, int revision)
    { lock (s.Gate) { var actor = Actor(); var o = Editable(id); var old = Workspace(id); if (old.Revision != revision) throw new InvalidOperationException("草稿已变化。");
            // Items are matched to old products by ItemId across selected and unselected lists;
            // removed items drop out and new items get defaults.
            var products = o.Items.Select(i => Product(i, old.Input.Products.Concat(old.Input.UnselectedProducts ?? []).FirstOrDefault(p => p.ItemId == i.Id), o.Id)).ToArray();
            // Costs are deduplicated by Id, keeping the first copy with selected costs first;
            // costs for removed items are dropped and order-level costs (null ItemId) kept.
            var retained = old.Input.Costs.Concat(old.Input.UnselectedCosts ?? []).DistinctBy(c => c.Id).Where(c => c.ItemId == null || o.Items.Any(i => i.Id == c.ItemId)).ToArray();
            // Each product with no retained cost of category "purchase" gets a fresh PerInputUnit
            // cost.
            var costs = retained.Concat(products.Where(p => !retained.Any(c => c.ItemId == p.ItemId && c.Category == "purchase")).Select(p => new CostItem { ItemId = p.ItemId, Basis = CostBasis.PerInputUnit })).ToArray();
            // The selection survives only when the old draft's item set equals the order's; if it
            // held A and B with [A] selected and the order now has A, B and C, the selection is
            // reset and all three are priced.
            var previousItemIds=old.Input.Products.Concat(old.Input.UnselectedProducts??[]).Select(p=>p.ItemId).ToHashSet(); var selection=old.Input.SelectedItemIds!=null&&previousItemIds.SetEquals(o.Items.Select(i=>i.Id))?old.Input.SelectedItemIds:null;
            // Order-level costs always stay in Costs, never in UnselectedCosts.
            return s.Db.Write(() => { var updated = old with { Revision = old.Revision + 1, OrderFingerprint = Fingerprint(o), Input = old.Input with { Products = [.. products.Where(p=>selection==null||selection.Contains(p.ItemId))], Costs = [.. costs.Where(c=>selection==null||c.ItemId==null||selection.Contains(c.ItemId))], SelectedItemIds=selection, UnselectedProducts=selection==null?null:[.. products.Where(p=>!selection.Contains(p.ItemId))], UnselectedCosts=selection==null?null:[.. costs.Where(c=>c.ItemId!=null&&!selection.Contains(c.ItemId))],
                // 同步订单不能覆盖企业协商好的条款上下文；条款已进入客户快照，不能通过同步隐式改变。
                Currency=s.Baselines.Current(id)?.Data.Terms.Currency??old.Input.Currency,TradeTerm=s.Baselines.Current(id)?.Data.Terms.TradeTerm??old.Input.TradeTerm,NamedPlace=s.Baselines.Current(id)?.Data.Terms.NamedPlace??old.Input.NamedPlace }, NeedsRecheck = true, Reason = "已同步订单资料，请复核采购单价、旧产品费用和单位换算" };
                // Unlike SaveDraft, the fingerprint is refreshed here, which clears OrderErrors'
                // fingerprint check.
                s.Db.Execute("INSERT INTO pricing_workspaces VALUES($o,$r,$j) ON CONFLICT(order_id) DO UPDATE SET revision=excluded.revision,data_json=excluded.data_json", ("$o", id), ("$r", updated.Revision), ("$j", Json(updated)));
                InvalidateOrder(id, updated.Reason);
                s.Orders.NotifyPricingChange(id);
                s.Orders.SyncPricingQuestions(id, updated.Input, Catalog());
                s.Audit.Append(actor, "同步订单到报价草稿", id, old, updated); return updated; }); } }
    /// <summary>
    /// Requires EditOrders even as an internal call. The workspace is bumped only if not yet
    /// flagged, and each unflagged quote gets needs_recheck and a higher state revision, so a
    /// pending ChangeStatus with the old revision fails.
    /// </summary>
    internal void InvalidateOrder(string id, string reason)
    { var actor = Actor(); if (ReadWorkspace(id) is { NeedsRecheck: false } ws) { var n = ws with { NeedsRecheck = true, Reason = reason, Revision = ws.Revision + 1 }; s.Db.Execute("UPDATE pricing_workspaces SET revision=$r,data_json=$j WHERE order_id=$o", ("$r", n.Revision), ("$j", Json(n)), ("$o", id)); }
        foreach (var q in Quotes(id).Where(q => !q.NeedsRecheck)) { s.Db.Execute("UPDATE quotation_states SET needs_recheck=1,revision=revision+1,reason=$r WHERE quote_id=$i", ("$r", reason), ("$i", q.Version.Id)); s.Audit.Append(actor, "报价需要重新计算", id, q.Version.Id, reason); } }
    /// <summary>
    /// Returns an empty array when the draft still matches the order, otherwise exactly one
    /// message.
    /// </summary>
    private string[] OrderErrors(BusinessOrder o, PricingWorkspace w)
    {
        var selection = w.Input.SelectedItemIds;
        if (selection is not null)
        {
            // An empty selection, a duplicate id or an id no longer in the order invalidates it.
            if (selection.Length == 0 || selection.Distinct().Count() != selection.Length || selection.Any(id => !o.Items.Any(i => i.Id == id)))
                return ["报价产品选择已失效，请重新选择。"];
        }
        var products = o.Items.Where(i => selection is null || selection.Contains(i.Id)).Select(i => Product(i, order: o.Id)).ToArray();
        // Compares only order-derived fields; QuoteUnit, conversions and rules are user edits and
        // may differ. A count mismatch or any rebuilt product without an exact twin counts as
        // changed.
        var productChanged = w.Input.Products.Length != products.Length || products.Any(p => !w.Input.Products.Any(x => x.ItemId == p.ItemId && x.Name == p.Name && x.EnglishName == p.EnglishName && x.Specifications == p.Specifications && x.ProductVersionId == p.ProductVersionId && x.InputQuantity == p.InputQuantity && x.InputUnit == p.InputUnit && x.OriginalUnit == p.OriginalUnit));
        return w.OrderFingerprint == Fingerprint(o) && !productChanged ? [] : ["订单的产品、规格、数量或单位已变化，请先同步订单资料，再重新计算。"];
    }
    /// <summary>
    /// Calculation errors, order drift and specification blocks are merged into one list; nothing
    /// is saved.
    /// </summary>
    public CalculationResult Preview(string id) { lock (s.Gate) { s.Auth.Require(Permission.ReadEnterprise); var w = Workspace(id); var r = PrecisionCalculator.Calculate(w.Input, Catalog(), Policy()); return r with { Errors = [.. r.Errors, .. OrderErrors(s.Orders.Get(id), w), .. s.ProductSpecs.Blocks(id, SpecStage.BeforeQuote, w.Input.SelectedItemIds)] }; } }
    public decimal? CostSubtotal(string id, string costId)
    {
        lock (s.Gate) { s.Auth.Require(Permission.ReadEnterprise);
            var input = Workspace(id).Input; var item = input.Costs.Single(c => c.Id == costId);
            if (!item.Included || item.Certainty == CostCertainty.Unknown) return null;
            // The single cost is priced alone in its own currency with no rates, so the subtotal
            // needs no conversion.
            var result = PrecisionCalculator.Calculate(input with { Costs = [item], Currency = item.Currency, Rates = [] }, Catalog(), Policy());
            // Sums that cost's allocation shares; null when it is excluded, Unknown or produces no
            // allocation. The Single above throws if costId is not among selected costs.
            var rows = result.Allocations.Where(a => a.CostId == costId).ToArray(); return rows.Length == 0 ? null : rows.Sum(a => a.Share);
        }
    }
    public QuoteView CreateVersion(string id, int revision, string requestId)
        => CreateVersionCore(id, revision, requestId, null);
    /// <summary>
    /// The solution's version doubles as the revision, so the revision check passes unless it is 0.
    /// </summary>
    internal QuoteView CreateSolutionVersion(SolutionVersion solution, string requestId)
        => CreateVersionCore(solution.OrderId, solution.Version, requestId, solution);
    private QuoteView CreateVersionCore(string id, int revision, string requestId, SolutionVersion? solution)
    {
        // requestId must be a Guid and serves as the idempotency key for this submission.
        lock (s.Gate) { var actor = Actor(); var order = Editable(id); if (!Guid.TryParse(requestId, out _)) throw new ArgumentException("提交标识无效。");
            var existing = (string?)s.Db.Scalar("SELECT id FROM quotation_versions WHERE request_id=$r", ("$r", requestId));
            var w = solution is null ? Workspace(id) : new PricingWorkspace(id, solution.Version, Fingerprint(order), solution.Pricing, false, "");
            // Checked before the revision check, so a retry after the first call bumped the
            // revision still returns the same quote, as long as order and input hash match.
            if (existing is not null) { var q = Get(existing); if (q.Version.OrderId != id || Hash(q.Version.Internal.Input) != Hash(w.Input)) throw new InvalidOperationException("提交标识不能用于另一份报价输入。"); return q; }
            // Revision 0 is a draft never saved, and a stale revision means unsaved or outdated
            // content.
            if (revision != w.Revision || revision == 0) throw new InvalidOperationException("请先保存当前草稿，避免提交过期内容。");
            // Solution-based versions skip the order drift check.
            var errors = solution is null ? OrderErrors(order, w) : [];
            if (errors.Length != 0) throw new InvalidOperationException(errors[0]);
            if (w.Input.Precision is not null) s.Units.ValidateContext(id, w.Input.Precision, true);
            var catalog = Catalog(); var policy = Policy(); var result = PrecisionCalculator.Calculate(w.Input, catalog, policy);
            // Version numbers run per order as max+1, read inside the same Write call as the
            // inserts.
            return s.Db.Write(() => { var version = Convert.ToInt32(s.Db.Scalar("SELECT COALESCE(MAX(version),0)+1 FROM quotation_versions WHERE order_id=$o", ("$o", id)));
                var sheetId = Id(); var qid = Id();
                var sheet = new InternalCostSheet(sheetId, id, version, w.Input, Now, actor.Id);
                s.Db.Execute("INSERT INTO cost_sheets VALUES($i,$o,$v,$j)", ("$i", sheetId), ("$o", id), ("$v", version), ("$j", Json(sheet)));
                foreach (var c in w.Input.Costs) s.Db.Execute("INSERT INTO cost_items VALUES($s,$i,$j)", ("$s", sheetId), ("$i", c.Id), ("$j", Json(c)));
                // Each result line is matched to its product by ItemId; Single throws if none or
                // several match.
                var lines = result.Lines.Select(l => { var p = w.Input.Products.Single(p => p.ItemId == l.ItemId); return new CustomerQuoteLine(p.Name, p.EnglishName, p.Specifications, l.Quantity, l.Unit, l.UnitPrice, l.Amount); }).ToArray();
                // When the trade term is missing from the catalog, the edition falls back to
                // "Incoterms® 2020".
                var customer = new CustomerQuoteData(order.Number, version, w.Input.Currency, w.Input.TradeTerm, w.Input.NamedPlace, catalog.Terms.FirstOrDefault(t => t.Code == w.Input.TradeTerm)?.Edition ?? "Incoterms® 2020", w.Input.ValidUntil, lines, result.TotalPrice);
                var snapshot = new CalculationSnapshot(w.Input, catalog, policy, result, result.CalculationVersion);
                var quote = new QuoteVersion(qid, id, version, sheetId, customer, snapshot, Fingerprint(order), Now, actor.Id);
                s.Db.Execute("INSERT INTO quotation_versions VALUES($i,$o,$v,$s,$r,$j,$c)", ("$i", qid), ("$o", id), ("$v", version), ("$s", sheetId), ("$r", requestId), ("$j", Json(quote)), ("$c", Json(customer)));
                // Each new quote starts DRAFT, unflagged, with state revision 1 and an empty
                // reason.
                s.Db.Execute("INSERT INTO quotation_states VALUES($i,'DRAFT',0,1,'')", ("$i", qid));
                // The draft's revision moves on, so reusing the old revision with a new requestId
                // fails; solution-based calls leave the workspace alone.
                var next = w with { NeedsRecheck = false, Reason = "已保存报价数据版本", Revision = w.Revision + 1 }; if (solution is null) s.Db.Execute("UPDATE pricing_workspaces SET revision=$r,data_json=$j WHERE order_id=$o", ("$r", next.Revision), ("$j", Json(next)), ("$o", id));
                s.Audit.Append(actor, "创建报价数据版本", id, null, quote); return Get(qid); }); }
    }
    public QuoteView Get(string id) { lock (s.Gate) { s.Auth.Require(Permission.ReadEnterprise); return s.Db.Query("SELECT q.data_json,s.status,s.needs_recheck,s.revision,s.reason FROM quotation_versions q JOIN quotation_states s ON s.quote_id=q.id WHERE q.id=$i", r => new QuoteView(Decode<QuoteVersion>(r.GetString(0)), Enum.Parse<QuoteStatus>(r.GetString(1)), r.GetInt32(2)!=0, r.GetInt32(3), r.GetString(4)), ("$i", id)).SingleOrDefault() ?? throw new ArgumentException("报价版本不存在。"); } }
    /// <summary>
    /// Newest first; each row is loaded through Get.
    /// </summary>
    public IReadOnlyList<QuoteView> Quotes(string id) { lock (s.Gate) { s.Auth.Require(Permission.ReadEnterprise); return s.Db.Query("SELECT id FROM quotation_versions WHERE order_id=$o ORDER BY version DESC", r => r.GetString(0), ("$o", id)).Select(Get).ToArray(); } }
    public CustomerQuoteData CustomerData(string id) => Get(id).Version.Customer;
    public QuoteView ChangeStatus(string id,int revision,QuoteStatus status)
    {
        lock(s.Gate)
        { var actor=Actor();var q=Get(id);Editable(q.Version.OrderId);if(q.Status==status)return q;if(q.StateRevision!=revision)throw new InvalidOperationException("报价状态已变化，请刷新。");
            // ACCEPTED, REJECTED, REVISED and EXPIRED have no outgoing transitions.
            var transitions=q.Status switch{QuoteStatus.DRAFT=>new[]{QuoteStatus.READY,QuoteStatus.REVISED,QuoteStatus.EXPIRED},QuoteStatus.READY=>new[]{QuoteStatus.SENT,QuoteStatus.REVISED,QuoteStatus.EXPIRED},QuoteStatus.SENT=>new[]{QuoteStatus.ACCEPTED,QuoteStatus.REJECTED,QuoteStatus.REVISED,QuoteStatus.EXPIRED},_=>Array.Empty<QuoteStatus>()};
            if(!transitions.Contains(status))throw new InvalidOperationException("不允许这个报价状态转换；修改内容请新建版本。");
            if (status is QuoteStatus.READY or QuoteStatus.SENT or QuoteStatus.ACCEPTED)
            {
                s.ProductSpecs.EnsureReady(q.Version.OrderId, SpecStage.BeforeQuote, [.. q.Version.Internal.Input.Products.Select(p=>p.ItemId)]);
                if (q.NeedsRecheck || q.Version.OrderFingerprint!=Fingerprint(s.Orders.Get(q.Version.OrderId))) throw new InvalidOperationException("报价已需要重新计算，请生成新版本。");
                // Unconfirmed quantities on quoted items block ACCEPTED always, and READY or SENT
                // unless the input marks the quantity as proposed.
                if (s.Orders.Get(q.Version.OrderId).Items.Any(i=>q.Version.Internal.Input.Products.Any(p=>p.ItemId==i.Id)&&i.QuantityStatus!=InformationStatus.CONFIRMED)&&(status==QuoteStatus.ACCEPTED||q.Version.Internal.Input.ProposedQuantity!=true)) throw new InvalidOperationException("请先确认订单产品数量，再生成新的报价版本。");
                if (q.Version.Customer.ValidUntil is null || q.Version.Customer.ValidUntil < DateOnly.FromDateTime(DateTime.Today)) throw new InvalidOperationException("报价有效期未指定或已经到期。");
                // Replays the stored input, catalog and policy; the result must hash-equal the
                // stored result and carry the same formula version.
                var replay=PrecisionCalculator.Calculate(q.Version.Internal.Input,q.Version.Internal.Catalog,q.Version.Internal.Policy);
                if (Hash(replay)!=Hash(q.Version.Internal.Result) || q.Version.Internal.FormulaVersion!=replay.CalculationVersion) throw new InvalidOperationException("计算快照校验失败。");
                // Customer lines are compared with replay lines by position.
                if (q.Version.Customer.Total!=replay.TotalPrice || q.Version.Customer.Currency!=q.Version.Internal.Input.Currency || q.Version.Customer.Lines.Length!=replay.Lines.Length || q.Version.Customer.Lines.Where((l,i)=>l.Amount!=replay.Lines[i].Amount||l.UnitPrice!=replay.Lines[i].UnitPrice||l.Quantity!=replay.Lines[i].Quantity||l.Unit!=replay.Lines[i].Unit).Any()) throw new InvalidOperationException("客户数据与计算结果不一致。");
                // Recomputes with the current policy, so a threshold raised after creation blocks
                // sending even when the replay matched.
                var fresh=PrecisionCalculator.Calculate(q.Version.Internal.Input,q.Version.Internal.Catalog,Policy()); if(fresh.Errors.Length!=0)throw new InvalidOperationException(string.Join("\n",fresh.Errors));
                // With quantity 3, unit price 1.005, 2 digits and AwayFromZero, 3.015 rounds to
                // 3.02, which must equal the line amount; lines must also sum to the total.
                if(q.Version.Customer.Lines.Sum(l=>l.Amount)!=q.Version.Customer.Total||q.Version.Customer.Lines.Any(l=>decimal.Round(l.Quantity*l.UnitPrice,replay.CurrencyDigits,q.Version.Internal.Input.Precision?.Rounding.Mode is {} mode?mode:MidpointRounding.AwayFromZero)!=l.Amount))throw new InvalidOperationException("数量、单价和金额关系错误。");
            }
            // A null ValidUntil makes this comparison false, so such a quote can be expired at any
            // time.
            if(status==QuoteStatus.EXPIRED&&q.Version.Customer.ValidUntil>=DateOnly.FromDateTime(DateTime.Today))throw new InvalidOperationException("报价尚未到期。");
            // The audit entry records the policy version current at the change.
            return s.Db.Write(()=>{s.Db.Execute("UPDATE quotation_states SET status=$s,revision=revision+1 WHERE quote_id=$i",("$s",status.ToString()),("$i",id));s.Audit.Append(actor,"修改报价状态",q.Version.OrderId,q.Status,new{id,status,version=Policy().Version});return Get(id);});
        }
    }
}
