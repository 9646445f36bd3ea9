/*
 * Keeps a per-order list of preparatory document requirements and decides which of them block
 * later workflow steps. Requirement definitions come from an embedded JSON resource merged with
 * versions registered in readiness_records. Refresh builds the desired set from the order's
 * context, wooden packing, shipments and communication items, then appends new versions to that
 * append-only table; the latest row per id is the current state. Views classifies each requirement
 * using reused evidence, fingerprints, attachment hashes and flow node status, and Sync pushes
 * each view to app.Orders. Writes hold app.Gate, check permissions and go through app.Db.Write
 * with an audit entry.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TradeAssistant.Core;

public sealed class ReadinessService
{
    public const string Version = "FUT-1.0", DocumentVersion = "DREQ-1.0";

    /// <summary>
    /// Shared session whose stores, Auth and Gate lock every method uses; Monitor locks are
    /// reentrant, so public methods can call each other while holding Gate.
    /// </summary>
    private AppSession app;
    
    public ReadinessService(AppSession session)
    {
        app = session;
    }
        
    /// <summary>
    /// Inserts the source entry only when that key has no history yet, so repeated calls add no
    /// duplicate rows.
    /// </summary>
    internal void Initialize()
    {
        if (!app.Sources.History("tax-retention-2026").Any())
        {
            app.Sources.Insert("source", "tax-retention-2026", 1, new SourceEntry(
                "tax-retention-2026", 1, "国家税务总局", "中国", "2026出口退（免）税备案单证留存",
                "Official", "https://shanghai.chinatax.gov.cn/zzzb/zcwj/202602/t479288.html",
                new(2026, 9, 21), "2026年第5号第四十五条；一般保存十年，除另有规定外；不判断具体业务适用性", "", "",
                "SRC-1.0"));
        }
    }

    /// <summary>
    /// Reads the retention rule from an embedded resource on each call; nothing is cached or stored
    /// in the database.
    /// </summary>
    public RetentionRule Retention()
    {
        app.Auth.Require(Permission.ReadEnterprise);
        using var s = typeof(ReadinessService).Assembly.GetManifestResourceStream("TradeAssistant.Core.Readiness.retention-v1.json")!;
        using var reader = new StreamReader(s);
        return OrderService.Decode<RetentionRule>(reader.ReadToEnd());
    }
    
    /// <summary>
    /// Builds the fallback text Views shows when no reusable evidence exists: item names and
    /// destination country, plus invoice terms for TAX_INVOICE and the packing question for
    /// LOGISTICS.
    /// </summary>
    string Known(FutureRequirement r)
    {
        var order = app.Orders.Get(r.OrderId);
        var text = "已有产品：" + string.Join("、", order.Items.Select(i => i.Name)) + "；目的国家/地区：" + order.Country;
        if (r.Definition.Id == "TAX_INVOICE")
        {
            // Only purchases on the current baseline count; without a baseline the comparison is
            // against null, so only purchases with a null BaselineId match.
            text += "；已记录票据要求：" + string.Join("；", app.Contracts.Purchases(r.OrderId).Where(p => p.BaselineId == app.Baselines.Current(r.OrderId)?.Data.Id).Select(p => p.Terms.TaxInvoice));
        }

        if (r.Definition.Id == "LOGISTICS")
        {
            text += "；" + app.Freight.PackingQuestion(r.OrderId, "zh");
        }

        return text;
    }
    
    /// <summary>
    /// Returns a non-empty description when evidence already on file satisfies the requirement,
    /// otherwise "". Checks run per definition id and the first match wins. A non-empty result
    /// makes Views treat the item as confirmed, and Refresh stores it in Existing.
    /// </summary>
    string Existing(FutureRequirement r)
    {
        var current = app.Baselines.Current(r.OrderId);
        // Reusable documents must sit on the current baseline, be FINAL or SENT, and pass
        // Documents.Verify; any exception from Verify just excludes the document.
        var docs = app.Documents.List(r.OrderId).Where(d => d.Options.BaselineId == current?.Data.Id && d.State is DocumentState.FINAL or DocumentState.SENT).Where(d =>
        {
            try
            {
                app.Documents.Verify(d.Id);
                return true;
            }
            catch
            {
                return false;
            }
        }).ToArray();
        // A purchase counts only if a "purchase" binding ties it to one of the verified documents
        // above.
        var purchases = app.Contracts.Purchases(r.OrderId).Where(p => p.BaselineId == current?.Data.Id && app.Contracts.Bindings(r.OrderId).Any(b => b.Kind == "purchase" && b.SourceId == p.Id && docs.Any(d => d.Id == b.DocumentId))).ToArray();
        var shipment = app.Shipments.List(r.OrderId).FirstOrDefault(s => s.Id == r.ScopeId);
        if (r.Definition.Id == "TAX_PURCHASE" && docs.Any(d => d.Type == DocumentType.PurchaseContract)) return "已关联当前采购合同：" + string.Join(",", docs.Where(d => d.Type == DocumentType.PurchaseContract).Select(d => d.Id));
        // All on an empty attachment array is true, so a confirmed invoice with no attachments
        // still qualifies here.
        if (r.Definition.Id == "TAX_INVOICE" && Invoices(r.OrderId).Any(i => app.Contracts.Purchases(r.OrderId).Any(p => p.Id == i.PurchaseId && p.BaselineId == current?.Data.Id) && i.State == FutureState.Confirmed && i.Attachments.All(Valid))) return "已关联采购票据及Hash";
        if (r.Definition.Id == "TAX_SALES" &&
            docs.Any(d => d.Type == DocumentType.Contract) &&
            docs.Any(d => d.Type == DocumentType.PurchaseContract)) return "当前销售/采购合同已关联同一成交Baseline";
        // The Length check is needed because All over an empty product list would otherwise return
        // true.
        if (r.Definition.Id == "TAX_CODE" && app.Customs.List(r.OrderId).Any(c => c.BaselineId == current?.Data.Id && !c.NeedsRecheck && c.Products.Length > 0 && c.Products.All(p => p.Hs?.Status is HsConfirmation.ProfessionalConfirmed or HsConfirmation.OfficialVerified))) return "当前报关档案已关联专业/官方商品编码确认记录";
        if (r.Definition.Id == "TAX_CUSTOMS" && app.Customs.List(r.OrderId).Any(c => c.BaselineId == current?.Data.Id && !c.NeedsRecheck && c.Status is ClearanceStatus.RELEASED or ClearanceStatus.EXPORTED)) return "已关联现有报关/放行记录";
        // A missing shipment makes the left side null, and a null compared with 0 is false, so no
        // booking text is returned.
        if (r.Definition.Id == "BOOKING" && shipment?.Plan.BookingNumber.Length > 0) return "订舱记录：" + shipment.Plan.BookingNumber;
        if (r.Definition.Id == "PACKAGING" && purchases.Any(p => p.Terms.Packing.Length > 0)) return "当前采购合同已确认包装要求";
        if (r.Definition.Id == "QUALITY_BASIS" && purchases.Any(p => p.Terms.Quality.Length > 0)) return "当前采购合同质量依据已确认";
        if (r.Definition.Id == "SAMPLE" && purchases.Any(p => p.Terms.SampleIds.Length > 0)) return "当前合同已引用确认样品版本";
        // Actual cargo on the current baseline is tried first; the supplier-confirmed packing
        // check below applies only when this one fails.
        if (r.Definition.Id == "LOGISTICS" && app.Inspection.Cargo(r.OrderId).Any(c => c.BaselineId == current?.Data.Id)) return "已有实际Cargo，请沿用货物版本核对装载限制";
        // Requires at least one packing record, all supplier-confirmed, and no open packing
        // issues.
        if (r.Definition.Id == "LOGISTICS" && app.Freight.Packings(r.OrderId).Length > 0 && app.Freight.Packings(r.OrderId).All(p => p.State == PackingEvidence.SupplierConfirmed) && app.Freight.PackingIssues(r.OrderId).Length == 0) return "已确认厂家包装，箱规重量来源版本已保存";
        if (r.Definition.Id == "TAX_RECEIPT" && app.Fulfillment.Transfers(r.OrderId).Any(t => t.Status == TransferStatus.BankConfirmed)) return "已关联银行到账记录；不代表退税资格自动确认";
        return "";
    }
    
    /// <summary>
    /// Turns Verify's exception into a boolean so hash checks can be used inside LINQ filters.
    /// </summary>
    bool Valid(ContractEvidence f)
    {
        try
        {
            Verify(f);
            return true;
        }
        catch
        {
            return false;
        }
    }
    
    /// <summary>
    /// Returns the latest version of each invoice; this relies on Read ordering by rowid, so Last
    /// is the most recent insert.
    /// </summary>
    public ProcurementInvoice[] Invoices(string order)
    {
        lock (app.Gate) { app.Auth.Require(Permission.ReadEnterprise); app.Orders.Get(order); return Read<ProcurementInvoice>("invoice", order).GroupBy(i=>i.Id).Select(g=>g.Last()).ToArray(); }
    }
    
    /// <summary>
    /// Uses optimistic versioning: the caller sends the stored version (0 for a new invoice) and
    /// the saved record gets that plus one. For example, a new invoice sent with 0 is stored as 1,
    /// and the next edit must send 1 to be stored as 2.
    /// </summary>
    public ProcurementInvoice SaveInvoice(ProcurementInvoice input)
    {
        lock (app.Gate)
        {
            var u = Actor(input.OrderId);
            // Single throws when the purchase id is unknown, so the invoice must point at an
            // existing purchase contract of this order.
            var p = app.Contracts.Purchases(input.OrderId).Single(x => x.Id == input.PurchaseId);
            if (p.SupplierId != input.SupplierId || input.ProductIds.Any(id => !p.Lines.Any(l => l.ItemId == id)) || input.ShipmentId is not null && !app.Shipments.List(input.OrderId).Any(s => s.Id == input.ShipmentId)) throw new ArgumentException("票据必须关联本单采购合同、厂家、产品与批次。");
            // A null Amount passes the negative check because a lifted comparison with null is
            // false, and the currency is checked only when an amount exists. A null Date passes
            // likewise. Confirmed invoices additionally need attachments and evidence text.
            if (!Enum.IsDefined(input.State) || input.ProductIds.Length == 0 || string.IsNullOrWhiteSpace(input.Issuer) || string.IsNullOrWhiteSpace(input.Number) || input.Amount < 0 || input.Amount is not null && !app.Pricing.Catalog().Currencies.Any(c=>c.Code==input.Currency) || input.Date > DateOnly.FromDateTime(DateTime.Today) || input.State == FutureState.Confirmed && (input.Attachments.Length == 0 || string.IsNullOrWhiteSpace(input.Evidence))) throw new ArgumentException("请核对开票方、号码、金额币种和确认附件。");
            // Every attachment hash is checked before anything is written; the first mismatch
            // throws InvalidDataException.
            foreach (var f in input.Attachments) Verify(f);
            var old = Invoices(input.OrderId).SingleOrDefault(i => i.Id == input.Id);
            if (input.Version != (old?.Version ?? 0)) throw new InvalidOperationException("票据版本已变化。");
            // Issuer plus number must be unique across other invoice ids in the order; re-saving
            // the same id is allowed.
            if (Invoices(input.OrderId).Any(i => i.Id != input.Id && i.Issuer == input.Issuer && i.Number == input.Number)) throw new InvalidOperationException("该票据已登记，请查看原记录。");
            // An existing invoice keeps its id; a new one gets a fresh GUID.
            var value = input with { Id = old?.Id ?? Id(), Version = input.Version + 1, Actor = u.Id, Utc = Now };
            app.Db.Write(() => { Put("invoice", value.Id, value.Version, value.OrderId, value, u); return 0; });
            // Refreshing lets TAX_INVOICE pick up the new invoice as reusable evidence.
            Refresh(value.OrderId);
            return value;
        }
    }
    
    /// <summary>
    /// Creates a requirement from a confirmed DocumentRequest candidate in communication. The call
    /// is idempotent per communication item: a second call returns the requirement already linked
    /// to that item.
    /// </summary>
    public FutureRequirement FromCommunication(string order, string itemId, string definitionId, bool confirmed)
    {
        lock (app.Gate)
        {
            var u = Actor(order);
            if (!confirmed) throw new InvalidOperationException("请先确认这是对方提出的文件要求。");
            var item = app.Communication.Items(order).Single(i => i.Id == itemId);
            if (item.Candidate.Field != "DocumentRequest") throw new ArgumentException("请选择文件要求候选。");
            var old = List(order).FirstOrDefault(r => r.CommunicationId == itemId);
            if (old is not null) return old;
            var d = Definitions().Single(x => x.Id == definitionId);
            // CommunicationId is set to itemId, which makes Refresh keep this requirement in its
            // desired set and never retire it.
            var r = new FutureRequirement(Id(), order, 1, d, "", "沟通消息：" + item.MessageId, "用户确认客户文件要求", FutureState.Pending,
                item.Candidate.Value, "", [], u.Id, Now, Fingerprint(order, d, ""), false, itemId);
            Save(r, u); Sync(r.Id, order);
            return r;
        }
    }
    
    /// <summary>
    /// Appends a reply message to a requirement's RelatedMessages. The caller's version must match,
    /// and the message must belong to the same order.
    /// </summary>
    public FutureRequirement LinkReply(string order, string id, int version, string message)
    {
        lock (app.Gate)
        {
            var u = Actor(order);
            var r = List(order).Single(r => r.Id == id);
            if (r.Version != version || app.SmartAssist.Message(message).OrderId != order) throw new ArgumentException("回复必须属于本单且要求版本未变化。");
            // A message already linked returns the record unchanged without a new version;
            // RelatedMessages may be null on stored records, and the next lines handle that too.
            if (r.RelatedMessages?.Contains(message) == true) return r;
            var n = r with { 
                Version = r.Version + 1,
                RelatedMessages = [.. r.RelatedMessages ?? [], message],
                Actor = u.Id,
                Utc = Now,
                Reason = "关联回复，仍须核对原件"
            };
            Save(n, u);
            return n;
        }
    }
    
    /// <summary>
    /// Only exact, case-insensitive alias matches on "requested" definitions count; anything else,
    /// including text with extra spaces, yields "CUSTOM".
    /// </summary>
    public string SuggestDocument(string text) =>
        Definitions().FirstOrDefault(d => d.Trigger == "requested" && d.Aliases.Any(a => text.Equals(a, StringComparison.OrdinalIgnoreCase)))?.Id ?? "CUSTOM";
    public string Question(FutureRequirement r, bool english = false) => (english ? r.Definition.EnglishAsk : r.Definition.Ask) + "\n" + (english ? "Please identify the applicable version and provide evidence." : "请说明适用产品、批次和版本；已提供的资料无需重复提供。");
    static string Id() => Guid.NewGuid().ToString("N");
    /// <summary>
    /// Round-trip "O" format, so stored timestamps keep full precision and sort as text.
    /// </summary>
    static string Now => DateTime.UtcNow.ToString("O");
    /// <summary>
    /// Rows are filtered by kind and order id; enterprise-wide kinds such as definitions use the
    /// default "" order. ORDER BY rowid returns insertion order, which every Last() call here
    /// depends on.
    /// </summary>
    T[] Read<T>(string kind, string order = "") => app.Db.Query("SELECT data_json FROM readiness_records WHERE kind=$k AND order_id=$o ORDER BY rowid", r => OrderService.Decode<T>(r.GetString(0)), ("$k", kind), ("$o", order)).ToArray();
    /// <summary>
    /// Appends a row and never updates one, so every version stays in history. Callers wrap this in
    /// Db.Write so the insert and the audit entry share one write.
    /// </summary>
    void Put<T>(string kind, string id, int version, string order, T value, UserInfo a)
    {
        app.Db.Execute("INSERT INTO readiness_records VALUES($k,$i,$v,$o,$j)", ("$k",kind),("$i",id),("$v",version),("$o",order),("$j",OrderService.Json(value)));
        app.Audit.Append(a, "前置准备：" + kind, id, null, value);
    }
    /// <summary>
    /// Requires edit rights and rejects completed, archived, paused or cancelled orders, so their
    /// history is not changed.
    /// </summary>
    UserInfo Actor(string order)
    {
        var u = app.Auth.Require(Permission.EditOrders);
        if (app.Orders.Get(order).Status is OrderStatus.Completed or OrderStatus.Archived or OrderStatus.Paused or OrderStatus.Cancelled) throw new InvalidOperationException("结束/暂停业务保留历史，不重新初始化。");
        return u;
    }
    
    /// <summary>
    /// Merges embedded defaults with registered definitions and keeps the highest Version per id.
    /// For example, an embedded TAX_INVOICE v1 and a registered v2 give v2. On equal versions the
    /// stable sort leaves the registered copy last, so it wins.
    /// </summary>
    public FutureDefinition[] Definitions()
    {
        lock (app.Gate)
        {
            app.Auth.Require(Permission.ReadEnterprise);
            using var s = typeof(ReadinessService).Assembly.GetManifestResourceStream("TradeAssistant.Core.Readiness.requirements-v1.json")!;
            using var reader = new StreamReader(s);
            return OrderService.Decode<FutureDefinition[]>(reader.ReadToEnd()).Concat(Read<FutureDefinition>("definition")).GroupBy(x => x.Id).Select(g => g.OrderBy(x => x.Version).Last()).ToArray();
        }
    }
    
    /// <summary>
    /// The version must be exactly one above the current one (1 for a new id), and StartNode and
    /// LatestNode must exist in the default flow.
    /// </summary>
    public void Register(FutureDefinition d)
    {
        lock (app.Gate)
        {
            var u = app.Auth.Require(Permission.EditEnterprise); var old = Definitions().SingleOrDefault(x => x.Id == d.Id);
            if (string.IsNullOrWhiteSpace(d.Id) || string.IsNullOrWhiteSpace(d.Title) || string.IsNullOrWhiteSpace(d.Why) || string.IsNullOrWhiteSpace(d.Ask) || d.Version != (old?.Version ?? 0) + 1) throw new ArgumentException("请填写指导依据并追加正确版本。");
            if (!OrderService.DefaultDefinition().Nodes.Any(n => n.NodeId == d.StartNode) || !OrderService.DefaultDefinition().Nodes.Any(n => n.NodeId == d.LatestNode)) throw new ArgumentException("未知流程节点。");
            app.Db.Write(() => { Put("definition", d.Id, d.Version, "", d, u); return 0; });
        }
    }
    
    /// <summary>
    /// Returns the latest stored context, or a default with every flag off and no requested list
    /// when none has been saved.
    /// </summary>
    public ReadinessContext Context(string order)
    {
        lock (app.Gate)
        {
            app.Auth.Require(Permission.ReadEnterprise);
            return Read<ReadinessContext>("context", order).LastOrDefault() ?? new(false, false, false, false, null, null, "用户明确选择业务准备范围");
        }
    }
    
    /// <summary>
    /// A null Requested list is allowed; otherwise every id must name a known definition. The
    /// stored version is the count of earlier contexts plus one.
    /// </summary>
    public void Configure(string order, ReadinessContext context)
    {
        lock (app.Gate)
        {
            var u = Actor(order);
            if (string.IsNullOrWhiteSpace(context.Reason) || context.Requested?.Any(k => !Definitions().Any(d => d.Id == k)) == true) throw new ArgumentException("请确认适用范围和原因。");
            app.Db.Write(() => { Put("context", order, Read<ReadinessContext>("context", order).Length + 1, order, context, u); return 0; });
            Refresh(order);
        }
    }
    
    /// <summary>
    /// Returns every stored version; List below reduces it to the latest row per id.
    /// </summary>
    public FutureRequirement[] History(string order)
    {
        lock (app.Gate)
        {
            app.Auth.Require(Permission.ReadEnterprise);
            app.Orders.Get(order);
            return Read<FutureRequirement>("requirement", order);
        }
    }
    public FutureRequirement[] List(string order) => History(order).GroupBy(x => x.Id).Select(g => g.Last()).ToArray();
    /// <summary>
    /// Hashes, with SHA-256, only the inputs named in the definition's Dependencies, drawn from
    /// Products, Country and Baseline; an unknown dependency name maps to null. Shipment id and
    /// version are added whenever the scope names a shipment. A changed input changes the hash,
    /// which Refresh treats as needing recheck and Views as not confirmed.
    /// </summary>
    string Fingerprint(string order, FutureDefinition d, string scope)
    {
        var o = app.Orders.Get(order); var b = app.Baselines.Current(order); var sh = app.Shipments.List(order).FirstOrDefault(x => x.Id == scope);
        var all = new Dictionary<string, object?> { ["Products"] = o.Items.Select(i => new { i.Id, i.ProductId, i.ProductVersionId, i.Quantity, i.Unit, i.ProductSnapshot }), ["Country"] = o.Country, ["Baseline"] = b?.Data.Id };
        var values = d.Dependencies.ToDictionary(k => k, k => all.GetValueOrDefault(k)); if (sh is not null) values["Shipment"] = new { sh.Id, sh.Version };
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(OrderService.Json(values))));
    }
    
    /// <summary>
    /// Reconciles stored requirements with what the order currently needs, in three passes: create
    /// or reopen desired items, retire undesired ones, then refresh reused evidence and sync views.
    /// </summary>
    public void Refresh(string order)
    {
        lock (app.Gate)
        {
            app.Auth.Require(Permission.ReadEnterprise);
            if (app.Orders.Get(order).Status is OrderStatus.Completed or OrderStatus.Archived or OrderStatus.Paused or OrderStatus.Cancelled) return;
            // Orders never configured and with no requirements are skipped, so a read-only call
            // adds nothing. Past this point Actor also demands edit rights.
            if (Read<ReadinessContext>("context", order).Length == 0 && List(order).Length == 0) return; var u = Actor(order);
            var c = Context(order); var shipments = app.Shipments.List(order).Where(s => s.Status != ShipmentStatus.Cancelled).ToArray();
            var desired = new List<(FutureDefinition D, string Scope, string Why)>();
            foreach (var d in Definitions())
            {
                var requested = c.Requested?.Contains(d.Id) == true;
                // WOOD becomes active from wooden packing records or from any cargo package type
                // containing the wood terms checked here.
                var active = d.Id == "WOOD" && (app.Freight.Packings(order).Any(p => p.Wooden == true) || app.Inspection.Cargo(order).SelectMany(c => c.Packages).Any(p => p.Type.Contains("wood", StringComparison.OrdinalIgnoreCase) || p.Type.Contains("木")));
                
                // && binds tighter than ||, so each trigger is paired with its own context flag.
                if (active || requested || d.Trigger == "tax" && c.TaxPlanned || d.Trigger == "agency" && c.Agency || d.Trigger == "regulatory" && c.Regulatory || d.Trigger == "logistics" && c.Logistics) 
                
                    desired.Add((d, "", requested ? "客户/用户明确要求" : c.Reason));
                // "transport" applies to every non-cancelled shipment, while "transport:<mode>"
                // applies only to shipments of that mode, each scoped by shipment id. With no
                // shipments, a planned mode yields a single "planned" scope.
                if (d.Trigger.StartsWith("transport"))
                {
                    foreach (var s in shipments.Where(s => d.Trigger == "transport" || d.Trigger == "transport:" + s.Plan.Mode)) desired.Add((d, s.Id, "运输方式：" + s.Plan.Mode));
                    if (shipments.Length == 0 && c.PlannedTransport is not null && (d.Trigger == "transport" || d.Trigger == "transport:" + c.PlannedTransport)) desired.Add((d, "planned", "计划运输方式：" + c.PlannedTransport));
                }
            }
            
            // Requirements from communication are always re-added, so they are never retired
            // below.
            foreach (var r in List(order).Where(r => r.CommunicationId is not null))
            {
                desired.Add((r.Definition, r.ScopeId, r.Origin));
            }
            // DistinctBy keeps the first entry per definition and scope, so the reason recorded
            // when the item was first added to the list is the one used.
            foreach (var x in desired.DistinctBy(x => x.D.Id + ":" + x.Scope))
            {
                var r = List(order).FirstOrDefault(r => r.Definition.Id == x.D.Id && r.ScopeId == x.Scope);
                var fp = Fingerprint(order, x.D, x.Scope);
                // Missing items start as Pending. Existing ones are reopened for recheck when the
                // fingerprint or definition version changed, or when an earlier scope change
                // retired them.
                if (r is null) Save(new(Id(), order, 1, x.D, x.Scope, x.Why, "提前准备", FutureState.Pending, "", "", [], u.Id, Now, fp, false), u);
                else if (r.Fingerprint != fp || r.Definition.Version != x.D.Version || r.State == FutureState.NotApplicable && r.Reason.StartsWith("当前适用范围"))
                    Save(r with { 
                        Version = r.Version + 1,
                        Definition = x.D,
                        Fingerprint = fp, 
                        State = FutureState.Pending, 
                        NeedsRecheck = true,
                        Reason = "业务来源或适用范围变化，历史完成依据保留，请重新检查",
                        Actor = u.Id, Utc = Now }, u);
            }
            // Retires items no longer desired as NotApplicable, using a reason whose prefix the
            // reopen check above looks for; this keeps retire and reopen symmetric.
            foreach (var r in List(order).Where(r => r.CommunicationId is null && r.State != FutureState.NotApplicable && !desired.Any(x => x.D.Id == r.Definition.Id && x.Scope == r.ScopeId)))
                Save(
                    r with { 
                    Version = r.Version + 1,
                    State = FutureState.NotApplicable, 
                    Reason = "当前适用范围/运输方式已变化，保留历史", 
                    Actor = u.Id, 
                    Utc = Now 
                }, u);
            foreach (var r in List(order).Where(r => r.State != FutureState.NotApplicable))
            {
                var existing = Existing(r);
                // Saves only when the evidence text changed, so repeated refreshes do not pile up
                // versions.
                if (existing.Length > 0 && r.Existing != existing) Save(r with { Version = r.Version + 1, Existing = existing, Reason = "已复用现有确认资料", Actor = u.Id, Utc = Now }, u);
                Sync(r.Id, order);
            }
        }
    }
    
    void Save(FutureRequirement r, UserInfo a) => app.Db.Write(() => { Put("requirement", r.Id, r.Version, r.OrderId, r, a); return 0; });

    /// <summary>
    /// Builds display rows with category, state label, info text and a blocking flag. Rows are
    /// sorted with blocking first, then by the stage of the LatestNode; Single throws if that node
    /// is missing from the order's flow.
    /// </summary>
    public FutureView[] Views(string order)
    {
        lock (app.Gate)
        {
            app.Auth.Require(Permission.ReadEnterprise);
            return List(order).Select(r => { 
                
                var existing = Existing(r);
                // && binds tighter than ||, so reusable evidence alone is enough. Otherwise the
                // item must be Confirmed, not flagged for recheck, have an unchanged fingerprint
                // and have every attachment pass its hash check.
                var confirmed = r.State == FutureState.Confirmed && !r.NeedsRecheck && r.Fingerprint == Fingerprint(order, r.Definition, r.ScopeId) && r.Attachments.All(Valid) || existing.Length > 0;
                var nodes = app.Orders.Nodes(order);
                // An item is urgent once its latest allowed node has started.
                var urgent = Due(r.Definition.LatestNode, nodes);
                var category = r.State == FutureState.NotApplicable ? "当前不适用" : confirmed ? "已完成" : urgent || r.State == FutureState.Conflict ? "现在必须处理" : Due(r.Definition.StartNode, nodes) ? "建议现在准备" : "以后处理，软件已记住";
                var state = r.Attachments.Any(f => !Valid(f)) ? "🔴 附件丢失或Hash冲突" : confirmed ? "✓ 已确认" : r.State == FutureState.Waiting ? "⚠ 正在等待回复" : r.State == FutureState.Estimated ? "🟡 预估/临时值" : r.State == FutureState.Conflict ? "🔴 冲突/高风险" : "⚠ 待确认/需进一步核验";
                // Blocking means the item is unconfirmed, still applicable, and either urgent or
                // not allowed to rely on temporary values.
                return new FutureView(r, category, state, existing.Length > 0 ? existing : Known(r) + (r.Existing.Length > 0 ? "\n历史信息（需重新核对）：" + r.Existing : ""), !confirmed && r.State != FutureState.NotApplicable && (urgent || !r.Definition.AllowTemporary)); 
            }).OrderByDescending(v => v.Blocking).ThenBy(v => app.Orders.Nodes(order).Single(n => n.Definition.NodeId == v.Requirement.Definition.LatestNode).Definition.Stage).ToArray();
        }
    }
    
    /// <summary>
    /// Builds every view and pushes the one for this id; Single throws if the id is absent.
    /// </summary>
    void Sync(string id, string order) {
        var v = Views(order).Single(x=>x.Requirement.Id==id);
        app.Orders.SyncFuture(v);
    }
    
    /// <summary>
    /// Refreshes first so the check sees the current scope and evidence.
    /// </summary>
    public void RequireReady(string order, string node)
    {
        Refresh(order);
        CheckReady(order, node);
    }
    
    /// <summary>
    /// Blocks on items whose LatestNode is this node, or that disallow temporary values, when they
    /// are neither completed nor NotApplicable; all their titles go into one message.
    /// </summary>
    public void CheckReady(string order, string node)
    {
        var blocking = Views(order).Where(v => (v.Requirement.Definition.LatestNode == node || !v.Requirement.Definition.AllowTemporary) &&
            v.Category != "已完成" && v.Requirement.State != FutureState.NotApplicable).ToArray();
        if (blocking.Length > 0) throw new InvalidOperationException("请先处理前置事项：" + string.Join("、", blocking.Select(x => x.Requirement.Definition.Title)));
    }
    
    /// <summary>
    /// Sets any defined state with evidence text, after an optimistic version check. Requested
    /// items need attachments or reusable evidence, and professional items need a source, source
    /// version and a verification date not in the future. The fingerprint is recomputed and
    /// NeedsRecheck cleared.
    /// </summary>
    public FutureRequirement Confirm(string order, string id, int version, FutureState state, string evidence, ContractEvidence[] attachments,
        string? sourceId = null, int? sourceVersion = null, DateOnly? date = null)
    {
        lock (app.Gate)
        {
            var u = Actor(order); var r = List(order).Single(x => x.Id == id);
            if (r.Version != version || !Enum.IsDefined(state) || string.IsNullOrWhiteSpace(evidence)) throw new ArgumentException("请刷新并填写确认/不适用依据。");
            foreach (var f in attachments) Verify(f);
            if (state == FutureState.Confirmed && r.Definition.Trigger == "requested" && attachments.Length == 0 && Existing(r).Length == 0) throw new ArgumentException("请上传/关联原件或对应业务依据，不能只勾选完成。");
            if (state == FutureState.Confirmed && r.Definition.Professional && (sourceId is null || sourceVersion is null || date is null || date.Value > DateOnly.FromDateTime(DateTime.Today))) throw new ArgumentException("专业事项需来源、核验日期及依据；不能将预估自动确认。");
            // The lookup runs before Save, so any exception it raises for the cited source stops
            // the confirmation.
            if (state == FutureState.Confirmed && r.Definition.Professional) app.Sources.Get(sourceId!, sourceVersion!.Value);
            var value = r with
            {
                Version = r.Version + 1, 
                State = state, 
                Evidence = evidence, 
                Attachments = attachments, 
                Actor = u.Id, 
                Utc = Now, 
                NeedsRecheck = false, 
                SourceId = sourceId, 
                SourceVersion = sourceVersion, 
                VerifiedDate = date, 
                Fingerprint = Fingerprint(order, r.Definition, r.ScopeId)
            };
            Save(value, u); Sync(id, order);
            // A confirmed item from communication that has attachments also closes its originating
            // item, unless that item is already resolved or void. Resolve uses the version that
            // LinkEvidence returns.
            if (state == FutureState.Confirmed && r.CommunicationId is not null && attachments.Length > 0)
            {
                var item = app.Communication.Get(r.CommunicationId);
                if (item.Status is not CommunicationStatus.Resolved and not CommunicationStatus.Void)
                {
                    item = app.Communication.LinkEvidence(item.Id, item.Version, attachments.Select(f => f.AttachmentId).ToArray(), evidence);
                    app.Communication.Resolve(item.Id, item.Version, evidence);
                }
            }
            return value;
        }
    }
    
    /// <summary>
    /// Compares the stored SHA-256 of the attachment with the hash recorded in the evidence.
    /// </summary>
    void Verify(ContractEvidence f) { if (app.Contracts.Evidence(f.AttachmentId).Sha256 != f.Sha256) throw new InvalidDataException("附件Hash异常，请恢复原件。"); }
    /// <summary>
    /// A node counts as due once its status is anything other than NOT_STARTED; an unknown key is
    /// never due.
    /// </summary>
    static bool Due(string key, IReadOnlyList<FlowNode> nodes) => nodes.Any(n => n.Definition.NodeId == key && n.Status != NodeStatus.NOT_STARTED);
}
