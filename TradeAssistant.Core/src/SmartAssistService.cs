using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TradeAssistant.Core;

public sealed class SmartAssistService(AppSession session)
{
    AppSession app = session;
    public const string Version = "SA-1.0";
    /// <summary>
    /// Whitelist of field names a question in Ask may target; any other name makes Ask reject the
    /// whole request.
    /// </summary>
    public static readonly string[] Fields = ["Quantity", "Price", "Amount", "Currency", "LeadTime", "Packing", "Weight", "Dimensions", "Date", "TradeTerm", "NamedPlace", "Payment", "Specification", "Bank", "HS", "Tax", "Container", "FreeTime", "Other", "Color", "MOQ", "Freight", "Fee", "Booking", "Schedule", "Cutoff", "DocumentRequest", "PackingReference"];
    /// <summary>
    /// Id yields a 32-character hex GUID with no hyphens; Now is a UTC timestamp in round-trip
    /// ("O") format.
    /// </summary>
    static string Id() => Guid.NewGuid().ToString("N"); static string Now => DateTime.UtcNow.ToString("O");
    internal void Initialize()
    {
        // The manifest resource name must match exactly, including the namespace and folder
        // prefix, or no stream is found.
        using var s = typeof(SmartAssistService).Assembly.GetManifestResourceStream("TradeAssistant.Core.SmartAssist.terms-v1.json")!;
        using var r = new StreamReader(s); var pack = OrderService.Decode<TerminologyPack>(r.ReadToEnd());
        // The pack is inserted only when its version is absent, so repeated startups leave an
        // existing row, including one registered earlier under the same version, untouched.
        app.Db.Write(() => { if (app.Db.Scalar("SELECT version FROM assist_packs WHERE version=$v", ("$v", pack.Version)) == null) app.Db.Execute("INSERT INTO assist_packs VALUES($v,$j)", ("$v", pack.Version), ("$j", OrderService.Json(pack))); return 0; });
    }
    public TerminologyPack Terms(string version = "TERM-1.0") { lock (app.Gate) { app.Auth.Require(Permission.ReadEnterprise); return Read<TerminologyPack>("assist_packs", "version", version); } }
    public void RegisterTerms(TerminologyPack pack)
    {
        // A pack is rejected if any of these fail: the version is blank, there are no terms, term
        // ids repeat, a term has no aliases, Explanation and Question are both blank, RiskLevel is
        // outside 1–5, or an IndustrySlang term carries a VerifiedDate. The insert and its audit
        // entry share one write.
        lock (app.Gate) { var actor = app.Auth.Require(Permission.EditEnterprise); if (string.IsNullOrWhiteSpace(pack.Version) || pack.Terms.Length == 0 || pack.Terms.Select(t => t.Id).Distinct().Count() != pack.Terms.Length || pack.Terms.Any(t => t.Aliases.Length == 0 || string.IsNullOrWhiteSpace(t.Explanation + t.Question) || t.RiskLevel is < 1 or > 5 || t.SourceType == "IndustrySlang" && t.VerifiedDate != null)) throw new ArgumentException("请填写完整、独立的术语版本；俗语不能标记为官方核验。"); app.Db.Write(() => { app.Db.Execute("INSERT INTO assist_packs VALUES($v,$j)", ("$v", pack.Version), ("$j", OrderService.Json(pack))); app.Audit.Append(actor, "登记业务助手术语版本", pack.Version, null, pack); return 0; }); }
    }
    /// <summary>
    /// Table and key are spliced into the SQL text, so callers pass literal names. The method
    /// throws when no row matches, and SingleOrDefault also throws when more than one row matches.
    /// </summary>
    T Read<T>(string table, string key, string id) { var data = app.Db.Query($"SELECT data_json FROM {table} WHERE {key}=$i", r => OrderService.Decode<T>(r.GetString(0)), ("$i", id)).SingleOrDefault(); return data ?? throw new ArgumentException("沟通记录不存在。"); }
    public CommunicationMessage Message(string id) { lock (app.Gate) { app.Auth.Require(Permission.ReadEnterprise); return Read<CommunicationMessage>("assist_messages", "id", id); } }
    public AssistAnalysis Analysis(string id) { lock (app.Gate) { app.Auth.Require(Permission.ReadEnterprise); return Read<AssistAnalysis>("assist_analyses", "id", id); } }
    /// <summary>
    /// The result of app.Orders.Get is discarded; whatever checks it performs gate this read. Rows
    /// come back newest first by rowid, which Organize relies on for "latest" and Take(10).
    /// </summary>
    public CommunicationMessage[] Messages(string order) { lock (app.Gate) { app.Orders.Get(order); return app.Db.Query("SELECT data_json FROM assist_messages WHERE order_id=$o ORDER BY rowid DESC", r => OrderService.Decode<CommunicationMessage>(r.GetString(0)), ("$o", order)).ToArray(); } }
    public AssistAnalysis ForMessage(string id) { lock (app.Gate) { app.Auth.Require(Permission.ReadEnterprise); return Read<AssistAnalysis>("assist_analyses", "message_id", id); } }
    public QuestionSet[] Questions(string order) { lock (app.Gate) { app.Orders.Get(order); return app.Db.Query("SELECT data_json FROM assist_questions WHERE order_id=$o ORDER BY rowid DESC", r => OrderService.Decode<QuestionSet>(r.GetString(0)), ("$o", order)).ToArray(); } }
    public CandidateDecision[] Decisions(string analysis) { lock (app.Gate) { app.Auth.Require(Permission.ReadEnterprise); return app.Db.Query("SELECT data_json FROM assist_decisions WHERE analysis_id=$i", r => OrderService.Decode<CandidateDecision>(r.GetString(0)), ("$i", analysis)).ToArray(); } }

    /// <summary>
    /// Completed, Cancelled and Archived orders reject every assist write.
    /// </summary>
    void Editable(string order) { var s = app.Orders.Get(order).Status; if (s is OrderStatus.Completed or OrderStatus.Cancelled or OrderStatus.Archived) throw new InvalidOperationException("历史结束业务只读；请保留已有沟通证据。"); }
    /// <summary>
    /// A null shipment skips the check; otherwise the shipment must belong to this order.
    /// </summary>
    void Scope(string order, string? shipment) { if (shipment != null && app.Shipments.Get(shipment).OrderId != order) throw new ArgumentException("这批货不属于当前订单。"); }

    public QuestionSet Ask(string order, MessageRole role, string contact, string node, (string Field, string Prompt)[] questions, string? shipment = null, string? latestNode = null, string[]? itemIds = null)
    {
        lock (app.Gate)
        {
            // Each question needs a non-blank prompt of at most 1000 characters and a field from
            // Fields, and a set holds 1–20 questions.
            var actor = app.Auth.Require(Permission.EditOrders); Editable(order); Scope(order, shipment); if (!Enum.IsDefined(role) || questions.Length is < 1 or > 20 || questions.Any(q => string.IsNullOrWhiteSpace(q.Prompt) || q.Prompt.Length > 1000 || !Fields.Contains(q.Field))) throw new ArgumentException("请逐项填写1～20个询问问题并选择资料类别。");
            // The node, and latestNode when given, must be among the order's nodes. itemIds, when
            // given, must be non-empty, free of duplicates and all current items of the order.
            if (!app.Orders.Nodes(order).Any(n => n.Definition.NodeId == node) || latestNode != null && !app.Orders.Nodes(order).Any(n => n.Definition.NodeId == latestNode)) throw new ArgumentException("流程节点不存在。"); if (itemIds != null && (itemIds.Length == 0 || itemIds.Distinct().Count() != itemIds.Length || itemIds.Any(i => app.Orders.Get(order).Items.All(x => x.Id != i)))) throw new ArgumentException("请选择本次询问对应的当前产品。");
            return app.Db.Write(() => { var id = Id(); var qs = (itemIds ?? [null]).SelectMany(it => questions.Select(q => { var todoId = Id(); var todo = app.Orders.AssistTodo(order, node, "question:" + todoId, (itemIds?.Length > 1 ? app.Orders.Get(order).Items.Single(i => i.Id == it).Name + "：" : "") + q.Prompt, "等待对方回答这一个问题。", role, true, latestNode ?? SmartParser.Latest(q.Field), actor); return new AssistQuestion(todoId, q.Field, q.Prompt, todo.Id, latestNode ?? SmartParser.Latest(q.Field), it); })).ToArray(); var questionSet = new QuestionSet(id, order, shipment, role, contact, node, qs, actor.Id, Now, itemIds); app.Db.Execute("INSERT INTO assist_questions VALUES($i,$o,$j)", ("$i", id), ("$o", order), ("$j", OrderService.Json(questionSet))); app.Audit.Append(actor, "记录逐项询问", id, null, questionSet); return questionSet; });
        }
    }
    public AssistAnalysis Organize(string order, MessageRole role, string contact, string channel, DateTimeOffset? sentAt, string original, string? shipment = null, string? questionSet = null, string terminologyVersion = "TERM-1.0", bool usePrevious = true)
    {
        lock (app.Gate)
        {
            var actor = app.Auth.Require(Permission.EditOrders); Editable(order); Scope(order, shipment); if (!Enum.IsDefined(role) || string.IsNullOrWhiteSpace(original) || original.Length > 16000 || contact.Length > 500 || channel.Length > 100) throw new ArgumentException("请选择来源并填写原文（最多16000字）。");
            // An explicit questionSet must belong to this order. Otherwise, when usePrevious is
            // set, the newest set for the same role, contact and shipment is taken.
            var ord = app.Orders.Get(order); var previous = questionSet != null ? Questions(order).SingleOrDefault(q => q.Id == questionSet) ?? throw new ArgumentException("上一轮问题不属于当前业务。") : usePrevious ? Questions(order).FirstOrDefault(q => q.Role == role && q.Contact == contact && q.ShipmentId == shipment) : null;
            // Only an explicitly named set can fail here, since the implicit lookup already
            // filters on role, contact and shipment.
            if (previous != null && (previous.Role != role || previous.Contact != contact || previous.ShipmentId != shipment)) throw new ArgumentException("上一轮询问的对象或Shipment不匹配。");
            var baseline = app.Baselines.Current(order)?.Data;
            // The dedup key covers the text and its whole context: order revision, baseline id,
            // shipment version (0 without a shipment) and terminology version. Re-pasting the same
            // text against an unchanged context returns the earlier analysis. Any change to that
            // context yields a new key and a fresh parse.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(OrderService.Json(new { order, role, contact, channel, original, shipment, questionSet = previous?.Id, orderRevision = ord.Revision, baseline = baseline?.Id, shipmentVersion = shipment == null ? 0 : app.Shipments.Get(shipment).Version, terminologyVersion }))));
            if (app.Db.Scalar("SELECT id FROM assist_messages WHERE dedup_key=$h", ("$h", hash)) is string existing) return ForMessage(existing);
            // Only confirmed plain values are offered as live facts; values starting with "[" or
            // "{" are skipped.
            var live = ord.Fields.Where(f => f.Value.Status == InformationStatus.CONFIRMED && !f.Value.Value.StartsWith("[") && !f.Value.Value.StartsWith("{")).ToDictionary(f => f.Key, f => f.Value.Value);
            // A null quantity on a confirmed single item is stored as an empty string.
            if (ord.Items.Length == 1 && ord.Items[0].QuantityStatus == InformationStatus.CONFIRMED) live["Quantity"] = ord.Items[0].Quantity?.ToString(CultureInfo.InvariantCulture) ?? "";
            // Baseline terms overwrite any confirmed order field of the same name.
            if (baseline != null) { live["Currency"] = baseline.Terms.Currency; live["TradeTerm"] = baseline.Terms.TradeTerm; live["NamedPlace"] = baseline.Terms.NamedPlace; live["Packing"] = baseline.Terms.Packing; } foreach (var item in ord.Items.Where(i => i.ProductSnapshot != null)) live["产品资料:" + item.Id] = OrderService.Json(item.ProductSnapshot);
            // Purchase details are exposed only when parsing a supplier message.
            if (role == MessageRole.Supplier) foreach (var t in app.Fulfillment.Tasks(order)) live["采购资料:" + t.Id] = $"{t.Product.Name}；供应商：{t.SupplierSnapshot?.Name}；单位采购成本：{t.UnitCost} {t.Currency}；成本已确认：{t.CostConfirmed}；包装：{t.Packing}；引用成交版本：{t.BaselineId}";
            // A unit price is offered only to customer messages, and only when the baseline has
            // exactly one line, so it cannot be tied to the wrong product.
            if (baseline != null && role == MessageRole.Customer && baseline.Terms.Lines.Length == 1) live["Price"] = baseline.Terms.Lines[0].UnitPrice.ToString(CultureInfo.InvariantCulture);
            // Messages arrive newest first and TryAdd keeps the first value, so the most recent
            // accepted value per field wins. The scan is limited to the last 10 messages with the
            // same counterpart and shipment.
            foreach (var m0 in Messages(order).Where(x => x.Role == role && x.Contact == contact && x.ShipmentId == shipment).Take(10)) { var an = ForMessage(m0.Id); foreach (var d in Decisions(an.Id).Where(d => d.Accepted)) { var field = an.Candidates.Single(c => c.Id == d.CandidateId).Field; live.TryAdd("历史确认:" + field, d.Value); live.TryAdd("历史依据:" + field, $"消息{m0.Id} / 确认{d.Id} / {d.Utc}；{d.Value} {d.Unit} {d.Currency}"); } }
            if (shipment != null) live["运输资料"] = OrderService.Json(app.Shipments.Get(shipment).Plan);
            // These past values go into the context as reference text only; they are labelled as
            // not carried forward automatically.
            var histories = Messages(order).Where(x => x.Role == role && x.Contact == contact && x.ShipmentId == shipment).Take(10).SelectMany(m => Decisions(ForMessage(m.Id).Id).Where(d => d.Accepted).Select(d => $"消息{m.Id}：{d.Value} {d.Unit} {d.Currency}；仅供核对，不自动沿用")).ToArray();
            // Without a recommended node, the analysis is filed under "needs".
            var node = app.Orders.Recommend(order).Node?.Definition.NodeId ?? "needs";
            var ctx = new AssistContext(ord, baseline, node, shipment, shipment == null ? null : app.Shipments.Get(shipment).Version, previous, live, histories);
            // The split candidates are stored, so a decision on a communication item names one of them.
            var msg = new CommunicationMessage(Id(), order, shipment, role, contact, channel, sentAt, original, actor.Id, Now, hash); var analysis = SmartParser.Parse(msg, ctx, Terms(terminologyVersion)); analysis = analysis with { Candidates = CommunicationParser.Split(analysis, msg) };
            // The message with its dedup key, the analysis and the audit entry are written
            // together in one write.
            return app.Db.Write(() => { app.Db.Execute("INSERT INTO assist_messages VALUES($i,$o,$h,$j)", ("$i", msg.Id), ("$o", order), ("$h", hash), ("$j", OrderService.Json(msg))); app.Db.Execute("INSERT INTO assist_analyses VALUES($i,$m,$j)", ("$i", analysis.Id), ("$m", msg.Id), ("$j", OrderService.Json(analysis))); app.Audit.Append(actor, "整理沟通原文", msg.Id, null, new { analysis = analysis.Id, analysis.EngineVersion, analysis.TerminologyVersion }); return analysis; });
        }
    }
    public string? FindAnalysisForTodo(GuidedTodo todo)
    {
        lock (app.Gate)
        {
            app.Auth.Require(Permission.ReadEnterprise);
            // Source keys look like "question:<id>", "candidate:<id>" or "decision:<id>", and only
            // the part after the last colon is compared.
            var key = todo.SourceKey.Split(':').Last();
            foreach (var m in Messages(todo.OrderId))
            {
                var a = ForMessage(m.Id);
                // The first match, newest message first, wins; a key matching no candidate id or
                // question id yields null.
                if (a.Candidates.Any(c => c.Id == key || c.QuestionId == key)) return a.Id;
            }
            return null;
        }
    }
    public GuidedTodo[] PrepareNext(string analysisId)
    {
        lock (app.Gate)
        {
            var actor = app.Auth.Require(Permission.EditOrders);
            var analysis = Analysis(analysisId);
            var msg = Message(analysis.MessageId);
            Editable(msg.OrderId);
            return app.Db.Write(() => analysis.Candidates.Where(c => !Decisions(analysisId).Any(d => d.CandidateId == c.Id)).Select(c => app.Orders.AssistTodo(msg.OrderId, analysis.Context.NodeId, "candidate:" + c.Id, "核对：" + c.Label, c.Why + "\n" + c.Question + "\n临时值仅用于沟通，不进入正式业务。", msg.Role, false, c.LatestNode, actor)).ToArray());
        }
    }
    public CandidateDecision Decide(string analysisId, string candidateId, bool accept, CandidateConfirmation input)
    {
        lock (app.Gate)
        {
            var actor = app.Auth.Require(Permission.EditOrders);
            var analysis = Analysis(analysisId); var msg = Message(analysis.MessageId); Editable(msg.OrderId); var c = analysis.Candidates.Single(x => x.Id == candidateId);
            var existing = Decisions(analysisId).SingleOrDefault(d => d.CandidateId == candidateId);
            // A decision is final: an identical replay returns the stored record, and any
            // differing value, unit, currency, note or verdict throws.
            if (existing != null && (existing.Accepted != accept || existing.Value != input.Value || existing.Unit != input.Unit || existing.Currency != input.Currency || existing.Note != input.Note)) throw new InvalidOperationException("该候选已有决定，不能覆盖历史；请保存新的沟通记录。");
            if (existing != null) return existing;
            // Both accepting and rejecting need an explicit choice and a note of at most 2000
            // characters. Accepting also needs a value.
            if (!input.Explicit || string.IsNullOrWhiteSpace(input.Note) || input.Note.Length > 2000 || input.Value.Length > 4000 || accept && string.IsNullOrWhiteSpace(input.Value)) throw new ArgumentException("请明确确认或拒绝并填写依据。");
            // Bank, HS and Tax candidates can only be rejected here; accepting them always throws.
            if (accept && c.Field is "Bank" or "HS" or "Tax") throw new InvalidOperationException("银行 / 编码 / 税费责任需在专用页面核验；助手不能把聊天候选升级成专业或官方结论。请准备下一步核验待办。");
            // Parsing allows only digits and a decimal point, so "12.5" passes while "1,200", "-3"
            // and "~100" fail. The value must be above 0 and at most 1e12, and a Payment value
            // cannot exceed 100.
            if (accept && c.Field is "Quantity" or "LeadTime" or "Price" or "TargetPrice" or "Amount" or "Weight" or "Payment" or "Packing" && (!decimal.TryParse(input.Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n) || n <= 0 || n > 1000000000000 || c.Field == "Payment" && n > 100))
                throw new ArgumentException("请确认有效的正十进制数值，不能使用范围或近似文字。");
            if (accept && c.Field is "Price" or "TargetPrice" or "Amount" && (!app.Pricing.Catalog().Currencies.Any(x => x.Code == input.Currency) || string.IsNullOrWhiteSpace(input.Unit))) throw new ArgumentException("金额确认必须明确币种和计价单位 / 总额范围。");
            if (accept && c.Field == "Quantity" && string.IsNullOrWhiteSpace(input.Unit)) throw new ArgumentException("数量确认必须填写单位。");
            if (accept && c.Field == "Date" && !DateOnly.TryParseExact(input.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) throw new ArgumentException("请询问精确日期后再确认；不根据模糊月份编造日期。");
            if (accept && c.Field == "Currency" && app.Pricing.Catalog().Currencies.All(x => x.Code != input.Value)) throw new ArgumentException("请选择已登记的币种。");
            // An item chosen in the input overrides the candidate's own item.
            var item = input.ItemId ?? c.ItemId;
            if (accept && c.Field is "Quantity" or "Price" or "Specification" && analysis.Context.Order.Items.All(i => i.Id != item)) throw new ArgumentException("请明确对应的产品行。");
            var current = app.Baselines.Current(msg.OrderId)?.Data;
            // An accept is refused if the baseline, the order revision or the shipment version
            // moved after parsing. A reject is still allowed against a stale context.
            if (accept && (current?.Id != analysis.Context.Baseline?.Id || app.Orders.Get(msg.OrderId).Revision != analysis.Context.Order.Revision || msg.ShipmentId != null && app.Shipments.Get(msg.ShipmentId).Version != analysis.Context.ShipmentVersion)) throw new InvalidOperationException("订单在解析后发生变化，请重新核对上下文，不能沿用旧候选确认。");
            return app.Db.Write(() =>
            {
                string? revisionId = null; GuidedTodo? next = null;
                // Only accepted customer answers on these term fields, with a current baseline,
                // produce a baseline revision draft; the baseline itself is not changed here.
                if (accept && current != null && msg.Role == MessageRole.Customer && c.Field is "Quantity" or "Currency" or "LeadTime" or "Price" or "Specification" or "TradeTerm" or "NamedPlace" or "Packing" or "Payment" or "Date")
                    revisionId = app.Baselines.CreateAssistRevision(current, c, input with { ItemId = item }, msg.Id, actor).Id;
                if (accept) next = app.Orders.AssistTodo(msg.OrderId, analysis.Context.NodeId, "decision:" + c.Id, revisionId != null ? "核对沟通引起的订单变更" : "将已确认沟通资料核对到原业务", $"来源消息：{msg.Id}\n{c.Label}：{input.Value} {input.Unit} {input.Currency}\n{input.Note}" + (revisionId != null ? "\n变更草稿：" + revisionId + "；尚未改变成交条件。" : "\n请在原业务页面核对适用对象后保存；没有自动修改正式资料。"), msg.Role, false, c.LatestNode, actor);
                if (accept && c.QuestionId != null) { var q = analysis.Context.PreviousQuestions!.Questions.Single(q => q.Id == c.QuestionId); app.Orders.FinishAssistQuestion(msg.OrderId, q.TodoId, actor); } app.Orders.FinishAssistCandidate(msg.OrderId, c.Id, accept, actor);
                // Acceptance marks the decision UserConfirmed; a rejection keeps the parser's
                // certainty.
                var d = new CandidateDecision(Id(), analysisId, candidateId, accept, input.Value, input.Unit, input.Currency, input.Note, actor.Id, Now, revisionId, next?.Id, c.QuestionId, accept ? CandidateCertainty.UserConfirmed : c.Certainty);
                app.Db.Execute("INSERT INTO assist_decisions VALUES($i,$a,$c,$j)", ("$i", d.Id), ("$a", analysisId), ("$c", candidateId), ("$j", OrderService.Json(d)));
                // The audit entry records the candidate as the before state and the decision as
                // the after state.
                app.Audit.Append(actor, accept ? "确认沟通候选" : "拒绝沟通候选", msg.Id, c, d);
                return d;
            });
        }
    }
}
