/*
 * Keeps the logistics records of a trade: freight providers, supplier loading capabilities,
 * supplier packing confirmations, freight quotes, and adoptions of quotes as shipment costs. Every
 * record is a JSON row in the single freight_records table, keyed by kind, id and version. Each
 * save appends a row with version+1, and reads treat the last row per id in rowid order as
 * current. Save methods take session.Gate, require a permission, validate, check that the caller
 * holds the current version, then insert and audit inside Db.Write. Packings and quotes store a
 * JSON snapshot of the order's cargo; comparing it with a freshly built one shows that cargo data
 * changed since.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace TradeAssistant.Core;

public sealed class FreightService(AppSession session)
{
    public const string ResourceVersion = "LR-1.0";
    public const string QuoteVersion = "FQ-1.0";
    public const string PackingVersion = "PC-1.0";

    /// <summary>
    /// Seeds source entries from the embedded resource. An entry is inserted only when its id has
    /// no history yet, so repeated calls neither duplicate nor overwrite entries. The
    /// null-forgiving stream makes the StreamReader throw if the resource is absent.
    /// </summary>
    internal void Initialize()
    {
        using var s = new StreamReader(typeof(FreightService).Assembly.GetManifestResourceStream("TradeAssistant.Core.Freight.sources-v1.json")!);
        var sources = OrderService.Decode<SourceEntry[]>(s.ReadToEnd());
        session.Db.Write(() => { foreach (var x in sources) if (!session.Sources.History(x.Id).Any()) session.Sources.Insert("source", x.Id, x.Version, x); return 0; });
    }

    /// <summary>
    /// Decodes the embedded fee list on every call, with no caching and no permission check.
    /// </summary>
    public FeeDefinition[] Categories()
    {
        using var s = new StreamReader(typeof(FreightService).Assembly.GetManifestResourceStream("TradeAssistant.Core.Freight.fees-v1.json")!);
        return OrderService.Decode<FeeDefinition[]>(s.ReadToEnd());
    }

    /// <summary>
    /// GroupBy keeps rows in rowid order inside each group, so Last() is the newest version of each
    /// provider. Nested calls from other locked methods work because C# lock is reentrant.
    /// </summary>
    public LogisticsProvider[] Providers(bool includeDisabled = false)
    {
        lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise);
            return Read<LogisticsProvider>("provider").GroupBy(p => p.Id).Select(g => g.Last()).Where(p => includeDisabled || p.Enabled).ToArray(); }
    }

    /// <summary>
    /// With no version this returns the newest row, whether the provider is enabled or not. With a
    /// version it returns that exact row, which Adopt uses to show the provider name as it was when
    /// quoted.
    /// </summary>
    public LogisticsProvider Provider(string id, int? version = null)
    {
        lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise);
            return Read<LogisticsProvider>("provider").LastOrDefault(p => p.Id == id && (version == null || p.Version == version)) ?? throw new ArgumentException("物流公司版本不存在。"); }
    }

    public LogisticsProvider SaveProvider(LogisticsProvider input)
    {
        lock (session.Gate)
        {
            var actor = session.Auth.Require(Permission.EditMasterData);
            Required(input.Name, input.Country);
            // An empty website is allowed. Any other value must be an absolute http or https URI.
            if (input.Website.Length > 0 && (!Uri.TryCreate(input.Website, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))) throw new ArgumentException("官网入口格式无效。");
            // Contact ids must be unique and non-blank, and every contact needs a name. Route
            // history facts need a date, a source, a destination and defined enum values.
            if (input.Contacts.Select(c => c.Id).Distinct().Count() != input.Contacts.Length || input.Contacts.Any(c => string.IsNullOrWhiteSpace(c.Id) || string.IsNullOrWhiteSpace(c.Name)) ||
                input.Modes.Any(m => !Enum.IsDefined(m)) || input.History.Any(h => h.Date == default || string.IsNullOrWhiteSpace(h.Source) || string.IsNullOrWhiteSpace(h.Destination) || !Enum.IsDefined(h.Mode) || !Enum.IsDefined(h.Sea)))
                throw new ArgumentException("联系人及线路事实需要独立编号、来源和日期。");
            // Optimistic versioning: a new provider must arrive with Version 0, and an edit must
            // carry the current version. For example, current V3 with input 3 saves V4, while a
            // stale input of 2 throws. Providers(true) is used so that disabled providers can
            // still be edited.
            var old = Providers(true).SingleOrDefault(p => p.Id == input.Id); if (input.Version != (old?.Version ?? 0)) throw new InvalidOperationException("物流资料已更新，请重新打开。");
            // The stored id, actor and UTC stamp always come from here, overriding whatever the
            // caller passed.
            var next = input with { Id = old?.Id ?? Id(), Version = input.Version + 1, Actor = actor.Id, Utc = Now };
            return session.Db.Write(() => { Insert("provider", next.Id, next.Version, null, next, actor); return next; });
        }
    }

    /// <summary>
    /// Matches enabled providers by their own route history or by any saved quote, across all
    /// orders. Mode must match exactly and destination is matched ignoring case.
    /// </summary>
    public LogisticsProvider[] Relevant(string destination, TransportMode mode)
    {
        lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise);
            return Providers().Where(p => p.History.Any(h => h.Mode == mode && h.Destination.Equals(destination, StringComparison.OrdinalIgnoreCase)) ||
                Quotes().Any(q => q.ProviderId == p.Id && q.Mode == mode && q.Destination.Equals(destination, StringComparison.OrdinalIgnoreCase))).ToArray(); }
    }

    /// <summary>
    /// Capability is keyed by supplier, so each supplier has one version chain. The method returns
    /// null when the supplier has none.
    /// </summary>
    public LoadingCapability? Capability(string supplier)
    { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return Read<LoadingCapability>("capability").LastOrDefault(c => c.SupplierId == supplier); } }
    public LoadingCapability SaveCapability(LoadingCapability input)
    {
        lock (session.Gate)
        {
            var actor = session.Auth.Require(Permission.EditMasterData);
            // The master record must exist with kind "supplier", and the fact date must be set.
            if (session.Masters.Get(input.SupplierId)?.Kind != "supplier" || input.Date == default) throw new ArgumentException("请选择供应商与事实日期。");
            // The version check runs against the supplier's latest record, so Version 0 is
            // accepted only while that supplier has no capability yet.
            Required(input.Source); var old = Capability(input.SupplierId); if (input.Version != (old?.Version ?? 0)) throw new InvalidOperationException("装货资料已变化。");
            var next = input with { Id = old?.Id ?? Id(), Version = input.Version + 1, Actor = actor.Id, Utc = Now };
            return session.Db.Write(() => { Insert("capability", next.Id, next.Version, null, next, actor); return next; });
        }
    }

    public string ImportEvidence(string path) => session.Masters.ImportFreightEvidence(path);
    public SourceEntry[] Sources() => session.Sources.List().Where(s => s.Id.StartsWith("logistics-") || s.Purpose.StartsWith("物流")).ToArray();
    /// <summary>
    /// The snapshot holds the order items, the current baseline data, the optional shipment, and
    /// each current packing's id and version with its supplier capability. A change to any of these
    /// gives a different string, which the CargoScope checks rely on.
    /// </summary>
    public string Scope(string order, string? shipment = null) => Json(new { order = session.Orders.Get(order).Items, baseline = session.Baselines.Current(order)?.Data, shipment = shipment == null ? null : session.Shipments.Get(shipment), packing = Packings(order).Select(p => new { p.Id, p.Version, cap = Capability(p.SupplierId) }).ToArray() });
    public FreightCandidate Parse(string raw, string? message = null)
    {
        // Parses with the invariant culture and NumberStyles.Number, so "1,250.50" reads as
        // 1250.50.
        decimal? N(string t) => decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : null;
        // Anchored at the start of the text: an optional currency code, then a comma-grouped or
        // plain number. For "usd 1,250.50 DOC 50 ETD 12/5" the amount is 1250.50, DOC is 50, the
        // currency is "USD" and ETD is "12/5". If the price is not at the start, the amount is
        // null.
        var money = Regex.Match(raw, @"^\s*(?:(USD|CNY|EUR|GBP|JPY|AED|RUB)\s*)?(\d{1,3}(?:,\d{3})+(?:\.\d+)?|\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
        var doc = Regex.Match(raw, @"\bDOC\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
        var etd = Regex.Match(raw, @"\bETD\s*([\w/-]+)", RegexOptions.IgnoreCase);
        // The generic confirmation note is always first. Keyword checks add further notes, and the
        // ETD value stays a raw fragment that is never read as a date.
        var missing = new List<string>(){ "请确认费用币种、计费基准、适用货量、包含及不包含范围。 / Confirm currency, charge basis, cargo and scope." };
        if (etd.Success) missing.Add("ETD日期片段待确认完整年月日，不能猜日期。 / Confirm the full ETD date.");
        if (Regex.IsMatch(raw, @"\bfree\b|免费", RegexOptions.IgnoreCase)) missing.Add("具体免费期类型、起算点及日历/工作日待确认；不能默认DEM/DET。 / Clarify free-time type and start.");
        if (Regex.IsMatch(raw, @"双清|包税")) missing.Add("双清包税不等于DDP；请确认进口主体、税费范围、派送和查验异常费。 / Clarify importer, taxes, delivery and exceptions; no automatic DDP.");
        return new(raw, money.Success ? N(money.Groups[2].Value) : null, doc.Success ? N(doc.Groups[1].Value) : null, money.Groups[1].Success ? money.Groups[1].Value.ToUpperInvariant() : null, etd.Success ? etd.Groups[1].Value : null, missing.ToArray(), message);
    }

    /// <summary>
    /// Single throws unless exactly one item has this id. The snapshot pairs that item with the
    /// baseline packing terms, and later calls compare against it.
    /// </summary>
    string PackingScope(string order, string item) => Json(new { item = session.Orders.Get(order).Items.Single(i => i.Id == item), terms = session.Baselines.Current(order)?.Data.Terms.Packing });
    internal bool CurrentPacking(PackagingConfirmation p) => p.Scope == PackingScope(p.OrderId, p.ItemId);
    public PackagingConfirmation[] PackingHistory(string order) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return Read<PackagingConfirmation>("packing").Where(p => p.OrderId == order).ToArray(); } }
    /// <summary>
    /// Newest version of each packing id for the order, through PackingHistory's permission check.
    /// </summary>
    public PackagingConfirmation[] Packings(string order) => PackingHistory(order).GroupBy(p => p.Id).Select(g => g.Last()).ToArray();
    public PackagingConfirmation SavePacking(PackagingConfirmation input, bool confirmed)
    {
        // The order must be editable, and the item must exist in it, otherwise Single throws.
        lock (session.Gate) { var actor = session.Auth.Require(Permission.EditOrders); Editable(input.OrderId); session.Orders.Get(input.OrderId).Items.Single(i => i.Id == input.ItemId);
            // The date may not be in the future. The SupplierConfirmed state is accepted only when
            // the caller passes confirmed = true.
            if (session.Masters.Get(input.SupplierId)?.Kind != "supplier" || input.Date == default || input.Date > DateOnly.FromDateTime(DateTime.Today) || !Enum.IsDefined(input.State) || (input.State == PackingEvidence.SupplierConfirmed && !confirmed)) throw new ArgumentException("请选择厂家、日期及真实的确认状态。");
                Required(input.Type, input.Source);
        // Comparisons on a null value are false, so missing measurements pass here and
        // PackingIssues reports them later; only supplied values must be positive. CasesPerPallet
        // must be whole (12.5 fails), and a non-stackable package may have at most one layer.
        if (new[] { input.PerBag, input.PerCase, input.Length, input.Width, input.Height, input.Net, input.Gross, input.PalletLength, input.PalletWidth, input.LoadedHeight, input.CasesPerPallet, input.PalletGross }.Any(v => v <= 0) || input.MaxLayers <= 0 || input.Gross < input.Net || (input.CasesPerPallet is decimal c && decimal.Truncate(c) != c) || (input.Stackable == false && input.MaxLayers > 1)) throw new ArgumentException("数量、尺寸、重量必须正数；净重不得超过毛重，托盘箱数和堆叠层数需一致。");
        // Unit codes are upper-cased before lookup, and their registry dimension must be length or
        // weight respectively.
        if (UnitEngine.Unit(session.Units.Registry(), input.DimensionUnit.ToUpperInvariant()).Dimension != "length" || UnitEngine.Unit(session.Units.Registry(), input.WeightUnit.ToUpperInvariant()).Dimension != "weight") throw new ArgumentException("包装尺寸/重量单位错误。");
            // Each attachment id is resolved through Masters.ReadAttachment before anything is
            // written.
            Evidence(input.Attachments);
            // Besides the version check, a packing id stays bound to its first item and supplier.
            // Another item or supplier needs a new packing.
            var old = PackingHistory(input.OrderId).LastOrDefault(p => p.Id == input.Id); if (input.Version != (old?.Version ?? 0) || (old != null && (old.ItemId != input.ItemId || old.SupplierId != input.SupplierId))) throw new InvalidOperationException("包装版本或所属产品/厂家已变化。");
            // The scope is recomputed at save, so a freshly saved packing always matches the
            // current cargo.
            var next = input with { Id = old?.Id ?? Id(), Version = input.Version + 1, Scope = PackingScope(input.OrderId, input.ItemId), Actor = actor.Id, Utc = Now };
            return session.Db.Write(() => { Insert("packing", next.Id, next.Version, next.OrderId, next, actor); return next; });
        }
    }
    /// <summary>
    /// Lists readable problems per order item. An empty result is what Inquiry takes as packing
    /// being ready.
    /// </summary>
    public string[] PackingIssues(string order)
    {
        lock (session.Gate) {
        var cargo = session.Orders.Get(order).Items; var terms = session.Baselines.Current(order)?.Data.Terms.Packing ?? ""; var r = new List<string>();
        foreach (var i in cargo)
        {
            var p = Packings(order).Where(p => p.ItemId == i.Id).ToArray();
            // Each item needs exactly one current packing. With none or with several, one issue is
            // added and the item's other checks are skipped.
            if (p.Length != 1) { r.Add(i.Name + "：当前还缺厂家包装数据或有多个方案，请明确方案。 / Confirm supplier packing."); continue; }
            var a = p[0]; if (a.Scope != PackingScope(order, i.Id)) r.Add(i.Name + "：规格/数量/客户包装已变化，需重新确认厂家包装。");
            // Triggered by pallet wording in the baseline terms. A null Palletized counts as not
            // confirmed, and this message carries no item name.
            if (Regex.IsMatch(terms, "(?i)pallet|托盘|打托") && !a.Palletized.GetValueOrDefault()) r.Add("🔴 包装要求不一致：客户要求托盘，厂家未确认托盘。 / Pallet requirement conflicts.");
            if (a.Length == null || a.Width == null || a.Height == null || a.Gross == null || a.PerCase == null) r.Add(i.Name + "：请厂家确认箱规、毛重和每包装数量。 / Confirm outer dimensions, gross weight and quantity per package.");
            if (a.Palletized == true && (a.PalletLength == null || a.PalletWidth == null || a.LoadedHeight == null || a.CasesPerPallet == null || a.PalletGross == null)) r.Add(i.Name + "：托盘尺寸、总高度、每托箱数和单托毛重待确认。 / Confirm loaded pallet details.");
        }
        return r.ToArray();
        }
    }
    /// <summary>
    /// Only the header switches to English for "en". The closing capability question is always
    /// bilingual.
    /// </summary>
    public string PackingQuestion(string order, string language = "zh") { var issues = PackingIssues(order); return (language == "en" ? "Please confirm only the outstanding packing data. " : "请厂家确认以下未明确事项，注明预估还是实际确认：") + string.Join("\n", issues) + "\n请确认装货地点、是否能打托/装柜/称重。 / Confirm loading place and palletizing/loading/weighing capabilities."; }
    public GuidedTodo AskPacking(string order) { var title = "厂家包装确认：物流询价前补齐"; return session.Orders.Todos(order).LastOrDefault(t => t.Title == title && t.Status is not (TodoStatus.Complete or TodoStatus.Cancelled)) ?? session.Orders.CreateTodo(order, "shipping_ready", title, PackingQuestion(order), "supplier"); }
    public BusinessMaterial Inquiry(string order, string provider, string contact, string language = "", string? shipment = null)
    {
        // Provider throws for an unknown id. The provider must also be enabled and own the chosen
        // contact.
        lock (session.Gate) { var p = Provider(provider); if (!p.Enabled || !p.Contacts.Any(c => c.Id == contact)) throw new ArgumentException("请选择有效物流公司和联系人。");
            if (shipment != null && session.Shipments.Get(shipment).OrderId != order) throw new ArgumentException("本批货物不属于订单。");
            if (shipment == null && session.Inspection.Cargo(order).Length == 0 && PackingIssues(order).Length > 0) { AskPacking(order); throw new ArgumentException(PackingQuestion(order)); }
            var c = p.Contacts.Single(c => c.Id == contact);
            // A blank language falls back to the contact's own language.
            var material = session.Materials.Create(new MaterialRequest(order, MaterialAudience.LOGISTICS, string.IsNullOrWhiteSpace(language) ? c.Language : language, c.Name, shipment), null, "AUD-1.0");
            foreach (var t in session.Orders.Todos(order).Where(t => t.Title == "厂家包装确认：物流询价前补齐" && t.Status is not (TodoStatus.Complete or TodoStatus.Cancelled))) session.Orders.ChangeTodo(t.Id, t.Revision, TodoStatus.Complete, "包装资料已经补齐，回到物流询价");
            return material; }
    }

    /// <summary>
    /// Builds the supplier packing lines of a logistics material. Each line names its packing id
    /// and version as its source.
    /// </summary>
    internal MaterialRow[] PackingRows(string order, string language)
    {
        var rows = new List<MaterialRow>();
        foreach (var p in Packings(order))
        {
            // A stale cargo snapshot makes every row Pending. Otherwise supplier estimates are
            // Estimated and the rest Confirmed.
            var state = p.Scope != PackingScope(order, p.ItemId) ? MaterialConfidence.Pending : p.State == PackingEvidence.SupplierEstimated ? MaterialConfidence.Estimated : MaterialConfidence.Confirmed;
            var source = nameof(PackagingConfirmation) + ":" + p.Id + ":V" + p.Version;
            // Row keys look like "supplier-pack:{id}:{field}". Confidence defaults to the packing
            // state unless a row overrides it.
            void Row(string field, string zh, string en, string value, string unit = "", MaterialConfidence? confidence = null) => rows.Add(new("supplier-pack:" + p.Id + ":" + field, field, zh, en, value, confidence ?? state, source, unit, p.ItemId));
            var cap = Capability(p.SupplierId);
            // The loading place always counts as Confirmed and cites its own capability version.
            if (cap != null && !string.IsNullOrWhiteSpace(cap.Place)) rows.Add(new("loading-place:" + p.Id, "cargo.origin", "厂家提供的装货地点", "Factory loading place", cap.Place, MaterialConfidence.Confirmed, nameof(LoadingCapability) + ":" + cap.Id + ":V" + cap.Version, "", p.ItemId));
            var c = p.State == PackingEvidence.SupplierEstimated ? "厂家预估 / Supplier estimate" : "厂家确认（非实际Cargo） / Supplier confirmed, not actual Cargo";
            Row("cargo.type", "包装来源/类型", "Packing source/type", c + " / " + p.Type); Row("trade.packing", "每包/每箱数量", "Quantity per bag/case", $"{p.PerBag} / {p.PerCase}");
            Row("cargo.dimensions", "外包装长宽高", "Outer dimensions", $"{p.Length} × {p.Width} × {p.Height}", p.DimensionUnit);
            // A missing net or gross weight shows pending text and forces Pending confidence for
            // that row.
            Row("cargo.net", "单包装净重", "Net per package", p.Net?.ToString() ?? "待确认 / Pending", p.WeightUnit, p.Net == null ? MaterialConfidence.Pending : null);
            Row("cargo.gross", "单包装毛重", "Gross per package", p.Gross?.ToString() ?? "待确认 / Pending", p.WeightUnit, p.Gross == null ? MaterialConfidence.Pending : null);
            if (p.Palletized == true) Row("cargo.weightinfo", "托盘/堆叠/方向", "Pallet/stacking/orientation", $"{p.PalletLength} × {p.PalletWidth} × {p.LoadedHeight} {p.DimensionUnit}; {p.CasesPerPallet} cases; {p.PalletGross} {p.WeightUnit}; stack {p.Stackable}/{p.MaxLayers}; side {p.Sideways}; inverted {p.Inverted}");
            // Count and volume are estimated only when the item quantity, the per-case quantity
            // and all three box dimensions are known.
            if (session.Orders.Get(order).Items.Single(i => i.Id == p.ItemId).Quantity is decimal q && p.PerCase is decimal per && p.Length is decimal l && p.Width is decimal w && p.Height is decimal h)
            {
                var registry = session.Units.Registry();
                var palletized = p.Palletized == true;
                // A palletized packing without pallet dimensions or case count skips only the
                // estimate rows. Its other rows are already added.
                if (palletized && (p.PalletLength == null || p.PalletWidth == null || p.LoadedHeight == null || p.CasesPerPallet == null)) continue;
                // Worked example: 1000 units at 24 per case gives ceil(41.67) = 42 cases. At 20
                // cases per pallet that makes ceil(2.1) = 3 pallets, and a part pallet counts as
                // whole.
                var cases = Math.Ceiling(q / per);
                var packages = palletized ? Math.Ceiling(cases / p.CasesPerPallet!.Value) : cases;
                var dimLength = palletized ? p.PalletLength!.Value : l;
                var dimWidth = palletized ? p.PalletWidth!.Value : w;
                var dimHeight = palletized ? p.LoadedHeight!.Value : h;
                // Each side is converted to metres separately, then multiplied by the package
                // count. For example, 120×100×150 CM gives 1.2×1.0×1.5 = 1.8 m³, and ×3 that is
                // 5.4.
                var cbm = UnitEngine.Convert(dimLength, p.DimensionUnit.ToUpperInvariant(), "M", registry).Output
                    * UnitEngine.Convert(dimWidth, p.DimensionUnit.ToUpperInvariant(), "M", registry).Output
                    * UnitEngine.Convert(dimHeight, p.DimensionUnit.ToUpperInvariant(), "M", registry).Output * packages;
                Row("cargo.count", "预计包装件数", "Estimated package count", packages + (palletized ? " pallets (including part pallet)" : " packages"), "", MaterialConfidence.Estimated);
                Row("cargo.cbm", "基于厂家包装推算体积", "Estimated CBM from supplier packing", cbm.ToString(), "M³", MaterialConfidence.Estimated);
            }
        }
        return rows.ToArray();
    }

    /// <summary>
    /// All versions of one quote, in insert order.
    /// </summary>
    public FreightQuote[] QuoteHistory(string id) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise);return Read<FreightQuote>("quote").Where(q=>q.Id==id).ToArray();} }
    public FreightQuote[] Quotes(string? order = null) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise);return Read<FreightQuote>("quote").GroupBy(q=>q.Id).Select(g=>g.Last()).Where(q=>order==null||q.OrderId==order).ToArray();} }
    public FreightQuote SaveQuote(FreightQuote input,bool confirmed)
    {
        lock(session.Gate){var actor=session.Auth.Require(Permission.EditOrders);Editable(input.OrderId);var prov=Provider(input.ProviderId);
            // Saving requires confirmed = true. A null ValidUntil passes this check, because the
            // lifted comparison is false, and Questions flags it later.
            if(!confirmed||!prov.Enabled||!prov.Contacts.Any(c=>c.Id==input.ContactId)||input.Date==default||input.ValidUntil<input.Date||!Enum.IsDefined(input.Mode)||!Enum.IsDefined(input.Sea))throw new ArgumentException("请确认物流公司、联系人、日期和运输方式。");
            Required(input.Origin,input.Destination,input.Basis,input.Currency,input.Source);
            if(input.ShipmentId!=null&&session.Shipments.Get(input.ShipmentId!).OrderId!=input.OrderId)throw new ArgumentException("Shipment不属于订单。");
            // Modes other than sea must leave the sea mode Unknown and the container empty.
            if(input.Mode!=TransportMode.Sea&&(input.Sea!=SeaMode.Unknown||input.Container.Length>0))throw new ArgumentException("非海运不要填写海运柜型。");
            var currencies=session.Pricing.Catalog().Currencies.Select(c=>c.Code).ToArray();
            // The quote currency must be in the pricing catalog. There must be at least one fee,
            // and fee ids must be distinct.
            if(!currencies.Contains(input.Currency)||input.Fees.Length==0||input.Fees.Select(f=>f.Id).Distinct().Count()!=input.Fees.Length)throw new ArgumentException("币种、费用项目或编号无效。");
            // A null fee amount passes the range check because lifted comparisons are false.
            // Quantity must be positive, and each fee currency must also be in the catalog.
            foreach(var f in input.Fees){Required(f.Id,f.Name,f.Category,f.Basis);if(!Enum.IsDefined(f.Scope)||f.Amount<0||f.Amount>1e18m||f.Quantity<=0||!currencies.Contains(f.Currency))throw new ArgumentException("费用币种、数量或金额错误。");
                // Messages linked to a fee or to the quote must belong to this order and shipment.
                if(f.MessageId!=null)CheckMessage(f.MessageId!,input.OrderId,input.ShipmentId);}
            if(input.MessageId!=null)CheckMessage(input.MessageId,input.OrderId,input.ShipmentId);Evidence(input.Attachments);
            // Order, provider and shipment are fixed for the life of a quote id. Changing any of
            // them needs a new quote.
            var old=QuoteHistory(input.Id).LastOrDefault();if(input.Version!=(old?.Version??0)||(old!=null&&(old.OrderId!=input.OrderId||old.ProviderId!=input.ProviderId||old.ShipmentId!=input.ShipmentId)))throw new InvalidOperationException("报价已变化或来源不一致。");
            // After any version has been adopted, every fee that was included must remain in the
            // new version with the same id and still included. Dropping fee "F1", or marking it
            // excluded, throws.
            if(old!=null&&Read<FreightAdoption>("adoption").Any(a=>a.QuoteId==old.Id)){if(old.Fees.Where(f=>f.Scope==FeeScope.Included).Any(f=>!input.Fees.Any(n=>n.Id==f.Id&&n.Scope==FeeScope.Included)))throw new ArgumentException("已计入成本的费用不可删除或改为不包含；需保留项目，用明确金额更正并记录原因。");}
            // ProviderVersion pins the provider row that Adopt later uses for the name. CargoScope
            // records the cargo snapshot this price was given for.
            var next=input with { Id=old?.Id??Id(),Version=input.Version+1,ProviderVersion=prov.Version,CargoScope=Scope(input.OrderId,input.ShipmentId),Actor=actor.Id,Utc=Now};
            return session.Db.Write(()=>{Insert("quote",next.Id,next.Version,next.OrderId,next,actor);return next;});
        }
    }
    /// <summary>
    /// A message with no shipment fits any shipment. A message tied to a shipment must match the
    /// one given.
    /// </summary>
    void CheckMessage(string id,string order,string? shipment){var m=session.SmartAssist.Message(id);if(m.OrderId!=order||m.Role!=MessageRole.Logistics||(m.ShipmentId!=null&&m.ShipmentId!=shipment))throw new ArgumentException("报价原文不属于本订单/货代/Shipment。");}
    /// <summary>
    /// The order and shipment come from the message itself, so the check here enforces only the
    /// Logistics role.
    /// </summary>
    public FreightCandidate FromMessage(string id){var m=session.SmartAssist.Message(id);CheckMessage(id,m.OrderId,m.ShipmentId);return Parse(m.Original,id);}
    /// <summary>
    /// Returns open questions for a quote: fees of unspecified scope, specified fees with no
    /// amount, missing or expired validity, unconfirmed free-time wording, and 双清/包税 wording.
    /// </summary>
    public string[] Questions(FreightQuote q)
    {
        var list=new List<string>();foreach(var f in q.Fees){if(f.Scope==FeeScope.Unspecified)list.Add(f.Name+"：未说明是否包含，不能当免费。 / Inclusion not specified.");if(f.Scope!=FeeScope.Unspecified&&f.Amount==null)list.Add(f.Name+"：金额或已含在哪一项目仍需确认。 / Confirm amount or inclusive item.");}
        if(q.ValidUntil==null||q.ValidUntil<DateOnly.FromDateTime(DateTime.Today))list.Add("历史参考，需要重新确认当前价格/有效期。 / Reconfirm validity and current rates.");
        if(Regex.IsMatch(q.Terms+q.FreePeriod,"(?i)free|免费")&&!q.FreePeriodConfirmed)list.Add("14 free days等免费期类型、起算点、DEM/DET或合并免费期待确认。 / Clarify free-time type and start.");
        if(Regex.IsMatch(q.Terms,"双清|包税"))list.Add("双清包税不等于DDP：确认进口主体、税费范围、派送和查验异常费用。 / Confirm importer, tax scope, delivery and exceptions.");return list.ToArray();
    }
    /// <summary>
    /// Only included fees that have an amount are summed, as amount × quantity per currency, with
    /// no conversion. For example, 100 USD ×2 plus 50 USD ×1 gives USD 250.
    /// </summary>
    public Dictionary<string,decimal> Subtotals(FreightQuote q)=>q.Fees.Where(f=>f.Scope==FeeScope.Included&& f.Amount!=null).GroupBy(f=>f.Currency).ToDictionary(g=>g.Key,g=>g.Sum(f=>f.Amount!.Value*f.Quantity));
    /// <summary>
    /// Collects every reason why two quotes cannot be compared directly, and they count as
    /// comparable only when the list is empty. Fee structure is compared category-sorted on
    /// (Category, Scope, Basis, Quantity), without amounts. Each currency in either quote maps to
    /// [a, b] subtotals, with 0 where a quote has none.
    /// </summary>
    public FreightComparison Compare(FreightQuote a,FreightQuote b)
    {var d=new List<string>();if(a.OrderId!=b.OrderId||a.ShipmentId!=b.ShipmentId||a.CargoScope!=b.CargoScope)d.Add("货物或批次范围不同");if(a.Origin!=b.Origin||a.Destination!=b.Destination)d.Add("线路不同");if(a.Mode!=b.Mode||a.Sea!=b.Sea)d.Add("运输方式不同");if(a.Container!=b.Container||a.Basis!=b.Basis)d.Add("柜型/计费基准不同");if(a.Currency!=b.Currency||!a.Fees.Select(f=>f.Currency).Distinct().Order().SequenceEqual(b.Fees.Select(f=>f.Currency).Distinct().Order()))d.Add("币种不同，不能直接相加或比价");if(!a.Fees.OrderBy(f=>f.Category).Select(f=>(f.Category,f.Scope,f.Basis,f.Quantity)).SequenceEqual(b.Fees.OrderBy(f=>f.Category).Select(f=>(f.Category,f.Scope,f.Basis,f.Quantity))))d.Add("费用范围/计费数量不同");if(Questions(a).Length>0||Questions(b).Length>0)d.Add("有未说明费用/特殊条件或有效期待确认");if(a.CargoScope!=Scope(a.OrderId,a.ShipmentId)||b.CargoScope!=Scope(b.OrderId,b.ShipmentId))d.Add("货物资料已更新，需要重新确认报价");return new(d.Count==0,d.ToArray(),Subtotals(a).Keys.Union(Subtotals(b).Keys).ToDictionary(k=>k,k=>new[]{Subtotals(a).GetValueOrDefault(k),Subtotals(b).GetValueOrDefault(k)}));}
    public FreightAdoption Adopt(string quoteId,int version,bool confirmed,ExchangeRate[] rates)
    {
        lock(session.Gate)
        {
            // Idempotent: an existing adoption of this quote version is returned before any
            // further check. Single throws if the version does not exist.
            var actor=session.Auth.Require(Permission.EditOrders);var q=QuoteHistory(quoteId).Single(x=>x.Version==version);var existing=Read<FreightAdoption>("adoption").SingleOrDefault(a=>a.QuoteId==quoteId&&a.QuoteVersion==version);if(existing!=null)return existing;
            // The quote must be confirmed, tied to a shipment, unexpired, the latest version, and
            // still match the current cargo snapshot.
            Editable(q.OrderId);if(!confirmed||q.ShipmentId==null||q.ValidUntil==null||q.ValidUntil<DateOnly.FromDateTime(DateTime.Today)||q.Version!=QuoteHistory(quoteId).Last().Version||q.CargoScope!=Scope(q.OrderId,q.ShipmentId))throw new ArgumentException("需要本批最新、有效且货物资料未变化的报价及用户确认。");
            if(q.Fees.Any(f=>f.Scope==FeeScope.Unspecified||(f.Scope==FeeScope.Included&&f.Amount==null)))throw new ArgumentException("费用范围/金额未明确，不能作为确认物流成本。");
            var ship=session.Shipments.Get(q.ShipmentId);if(ship.Status==ShipmentStatus.Cancelled)throw new ArgumentException("已取消批次不能采用费用。");
            // Each (From, To) pair may appear only once, so that Single at cost time finds exactly
            // one rate.
            if(rates.Select(r=>(r.From,r.To)).Distinct().Count()!=rates.Length)throw new ArgumentException("汇率重复。");
            // The target currency comes from the terms of the shipment's own baseline.
            var currency=session.Baselines.Get(ship.BaselineId).Data.Terms.Currency;
            // Every rate is validated before any cost is written. Evaluating amount × quantity
            // here makes an overflowing decimal throw before the shipment changes.
            foreach(var f in q.Fees.Where(f=>f.Scope==FeeScope.Included)){if(f.Currency!=currency&&!rates.Any(r=>r.From==f.Currency&&r.To==currency&&r.Rate>0&&r.Date!=default&&!string.IsNullOrWhiteSpace(r.Source)))throw new ArgumentException("请确认各币种到成交币种的完整汇率。");_=f.Amount!.Value*f.Quantity;}
            var lines=new List<string>();
            // Each ConfirmCost returns the updated shipment, and its version feeds the next call.
            // Cost lines are named "FQ:{quote}:{fee}", and a rate is attached only for
            // foreign-currency fees.
            foreach(var f in q.Fees.Where(f=>f.Scope==FeeScope.Included)){var line="FQ:"+q.Id+":"+f.Id;ship=session.Shipments.ConfirmCost(ship.Id,ship.Version,new(line,f.Amount!.Value*f.Quantity,f.Currency,q.Date,Provider(q.ProviderId,q.ProviderVersion).Name,f.Currency==currency?null:rates.Single(r=>r.From==f.Currency&&r.To==currency)),"采用确认物流报价 "+q.Id+" V"+version);lines.Add(line);}
            // The adoption is stored under the quote id and version, which the idempotency check
            // and SaveQuote's included-fee rule read back.
            var record=new FreightAdoption(q.Id,q.Version,ship.Id,lines.ToArray(),actor.Id,Now);session.Db.Write(()=>{Insert("adoption",q.Id,version,q.OrderId,record,actor);return 0;});return record;
        }
    }

    /// <summary>
    /// Now is an ISO 8601 round-trip UTC string. Id is a 32-hex-character Guid without hyphens.
    /// </summary>
    static string Now=>DateTime.UtcNow.ToString("O");static string Id()=>Guid.NewGuid().ToString("N");static string Json<T>(T v)=>OrderService.Json(v);
    /// <summary>
    /// ORDER BY rowid gives insert order, and every "last row is newest" rule in this class depends
    /// on it.
    /// </summary>
    T[] Read<T>(string kind)=>session.Db.Query("SELECT data_json FROM freight_records WHERE kind=$k ORDER BY rowid",r=>OrderService.Decode<T>(r.GetString(0)),("$k",kind)).ToArray();
    /// <summary>
    /// The values are positional: kind, id, version, order and JSON. A null order is stored as
    /// DBNull, and every insert is also appended to the audit log.
    /// </summary>
    void Insert<T>(string kind,string id,int version,string? order,T value,UserInfo actor){session.Db.Execute("INSERT INTO freight_records VALUES($k,$i,$v,$o,$j)",("$k",kind),("$i",id),("$v",version),("$o",order??(object)DBNull.Value),("$j",Json(value)));session.Audit.Append(actor,"物流资料 "+kind,id,null,value);}
    /// <summary>
    /// Completed, cancelled and paused orders reject every freight edit and adoption.
    /// </summary>
    void Editable(string order){if(session.Orders.Get(order).Status is OrderStatus.Completed or OrderStatus.Cancelled or OrderStatus.Paused)throw new ArgumentException("该业务已结束或暂停，历史资料保持。");}
    void Evidence(string[] ids){foreach(var id in ids)session.Masters.ReadAttachment(id);}
    /// <summary>
    /// Any null or blank value throws the same generic message.
    /// </summary>
    static void Required(params string[] values){if(values.Any(string.IsNullOrWhiteSpace))throw new ArgumentException("请补齐名称、来源和必要资料。");}
}
