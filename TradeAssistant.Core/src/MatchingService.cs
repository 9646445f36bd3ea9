/*
 * Keeps versioned customer requirement snapshots and supplier offers for each order item in one
 * append-only table, matching_records, and compares the two to decide whether an offer can be
 * quoted or dealt. Most public writers take session.Gate, require EditOrders, check that the order
 * is editable and check the caller's expected version. They then normalise field keys through
 * Canonical, validate evidence through Evidence, and append a new JSON row plus an audit entry
 * inside session.Db.Write. Readers get rows in rowid order, so the last row for an id or item is
 * its newest version. Check combines MatchingEngine.Compare with price-scope drift, spec
 * completeness and approved-sample checks, and Impacts, EnsureCandidate, EnsurePriceCurrent and
 * Question build on its rows.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace TradeAssistant.Core;

public sealed class MatchingService
{
    /// <summary>
    /// Shared application context that supplies the gate lock, auth, database and the other
    /// services consulted here; it is set once by the constructor.
    /// </summary>
    private AppSession session;

    /// <summary>
    /// Stamped into each requirement snapshot created here, so stored rows record which requirement
    /// format produced them.
    /// </summary>
    public const string RequirementVersion = "REQ-1.0";

    /// <summary>
    /// Stamped into offers that BindPrice creates.
    /// </summary>
    public const string Version = "MATCH-1.0";

    /// <summary>
    /// Records that the customer's and the supplier's wording for one field mean the same thing. It
    /// appends a new offer version whose MeaningReviews entry holds JSON copies of both sides'
    /// evidence. This is allowed only while no deal baseline exists.
    /// </summary>
    public SupplyProposal ConfirmSameMeaning(string order, string offerId, int expected, string field, string reason, bool supplierConfirmed, bool explicitlyConfirmed)
    {
        lock (session.Gate)
        {
            var actor = session.Auth.Require(Permission.EditOrders);
            Editable(order);
            if (session.Baselines.Current(order) is not null)
            {
                throw new ArgumentException("已成交条件请通过订单变更核对，不能在此修改成交依据。");
            }
            // Read returns rows in rowid order, so Last picks the newest version of this offer; it
            // throws InvalidOperationException if the id is unknown.
            var old = Offers(order).Last(x => x.Id == offerId);
            var requirement = Current(order, old.ItemId);
            // Optimistic concurrency: the caller passes the offer version it saw, and the offer
            // must still point at the current requirement snapshot. For example, expected 3
            // against a stored version 4 is refused.
            if (old.Version != expected || old.RequirementId != requirement.Id)
            {
                throw new ArgumentException("需求或厂家方案已有新版，请重新打开核对。");
            }
            // FieldMeaningRules.Supported limits which fields can be reviewed this way; both
            // confirmation flags and a non-blank reason are required as well.
            if (!FieldMeaningRules.Supported(field) || !supplierConfirmed || !explicitlyConfirmed || string.IsNullOrWhiteSpace(reason))
            {
                throw new ArgumentException("请明确确认双方表达含义相同且厂家已经确认；数量、单位、型号或材质差异不能用此操作代替变更。");
            }
            var customer = requirement.Fields.GetValueOrDefault(field) ?? Array.Empty<RequirementEvidence>();
            var supplier = old.Fields.GetValueOrDefault(field) ?? Array.Empty<RequirementEvidence>();
            // Each side needs at least one entry, every customer entry must be confirmed, all
            // entries on one side must agree on Value|Unit, and the two sides must share a unit.
            // Values are not compared across sides, because that is what the review asserts.
            // Example: customer ["5" kg, "6" kg] gives a distinct count of 2 and fails.
            if (customer.Length == 0 || supplier.Length == 0 || customer.Any(x => !x.Confirmed) || customer.Select(x => x.Value + "|" + x.Unit).Distinct().Count() != 1 || supplier.Select(x => x.Value + "|" + x.Unit).Distinct().Count() != 1 || customer[0].Unit != supplier[0].Unit)
            {
                throw new ArgumentException("双方需各有一项明确内容且单位一致；缺失、多来源冲突或客户未确认时，请先分别核对。");
            }
            // Copies the existing reviews and replaces this field's entry, so reviewing the same
            // field again overwrites it in the new version while older rows keep theirs.
            var meanings = new Dictionary<string, FieldMeaningReview>(old.MeaningReviews ?? new())
            {
                [field] = new FieldMeaningReview(requirement.Id, OrderService.Json(customer), OrderService.Json(supplier), reason, actor.Id, Now)
            };
            // with makes a copy, leaving the stored version untouched; only the version, reviews,
            // actor and timestamp change.
            var next = old with { Version = expected + 1, MeaningReviews = meanings, Actor = actor.Id, Utc = Now };
            // The append runs inside session.Db.Write, and the new offer is returned as the
            // write's result.
            return session.Db.Write(() => { Append("offer", next.Id, next.Version, order, next, actor); return next; });
        }
    }

    public MatchingService(AppSession session) { this.session = session; }

    /// <summary>
    /// Ids are 32 hex digits without hyphens (the "N" format), used for snapshots and offers.
    /// </summary>
    private static string Id()
    {
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Round-trip ("O") UTC timestamp, stored as text in the records.
    /// </summary>
    private static string Now => DateTime.UtcNow.ToString("O");

    /// <summary>
    /// Decodes every stored row of one kind for an order in rowid order. Callers rely on this order
    /// and use Last or LastOrDefault to pick the newest version.
    /// </summary>
    private T[] Read<T>(string kind, string order)
    {
        return session.Db.Query("SELECT data_json FROM matching_records WHERE kind=$k AND order_id=$o ORDER BY rowid", r => OrderService.Decode<T>(r.GetString(0)), ("$k", kind), ("$o", order)).ToArray();
    }

    /// <summary>
    /// Inserts by position as (kind, id, version, order, json), so the table's column order must
    /// match this sequence. It then audits the full value with no previous value. This class only
    /// inserts rows, so history is kept by appending versions.
    /// </summary>
    private void Append<T>(string kind, string id, int version, string order, T value, UserInfo actor)
    {
        session.Db.Execute("INSERT INTO matching_records VALUES($k,$i,$v,$o,$j)", ("$k", kind), ("$i", id), ("$v", version), ("$o", order), ("$j", OrderService.Json(value)));
        session.Audit.Append(actor, "客户需求与厂家方案：" + kind, id, null, value);
    }

    /// <summary>
    /// Refuses writes for orders that are Completed, Archived or Paused; any other status passes.
    /// </summary>
    private void Editable(string order)
    {
        var status = session.Orders.Get(order).Status;
        if (status is OrderStatus.Completed or OrderStatus.Archived or OrderStatus.Paused)
        {
            throw new ArgumentException("历史结束/暂停业务只读，不自动新增需求。");
        }
    }

    /// <summary>
    /// Requires ReadEnterprise and returns all requirement snapshots of the order, oldest first.
    /// </summary>
    public RequirementSnapshot[] Requirements(string order) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return Read<RequirementSnapshot>("requirement", order); } }

    /// <summary>
    /// Returns every stored version of every offer, so one offer id appears once per version.
    /// </summary>
    public SupplyProposal[] Offers(string order) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return Read<SupplyProposal>("offer", order); } }

    /// <summary>
    /// Gives the newest snapshot for the item, or null if none has been saved. It goes through
    /// Requirements, so it also takes the gate and checks read permission; the lock is re-entrant
    /// for callers already holding it.
    /// </summary>
    public RequirementSnapshot? Current(string order, string item) => Requirements(order).LastOrDefault(r => r.ItemId == item);

    /// <summary>
    /// Reports whether a key "Specifications:&lt;itemId&gt;" names an item whose current
    /// requirement has confirmed, single-valued Model or Specifications evidence. Example: Model
    /// ["X" confirmed, "X" confirmed] gives true; two different values, or one unconfirmed entry,
    /// fails that field. It reads directly, without the permission check that Requirements applies.
    /// </summary>
    internal bool ScopedUnknownConfirmed(string order, string key)
    {
        if (!key.StartsWith("Specifications:", StringComparison.Ordinal))
        {
            return false;
        }
        var item = key["Specifications:".Length..];
        var current = Read<RequirementSnapshot>("requirement", order).LastOrDefault(x => x.ItemId == item);
        return current is not null && new[] { "Model", "Specifications" }.Any(field =>
            current.Fields.TryGetValue(field, out var values) && values.Length > 0 &&
            values.All(v => v.Confirmed) &&
            values.Select(v => v.Value).Distinct().Count() == 1);
    }

    /// <summary>
    /// Serialises the order item, its spec bindings and the current baseline id into one JSON
    /// string. This string is the price scope that SamePriceScope compares, so a change in any of
    /// these parts marks an old price as historical. Single throws if the item id is missing or
    /// duplicated.
    /// </summary>
    private string Scope(string order, string item)
    {
        var map = session.Orders.Get(order);
        var product = map.Items.Single(i => i.Id == item);
        var specs = session.ProductSpecs.Bindings(order).Where(b => b.ItemId == item).ToArray();
        var baseline = session.Baselines.Current(order)?.Data.Id;
        return OrderService.Json(new { Item = product, Specs = specs, Baseline = baseline });
    }

    /// <summary>
    /// Exact string equality is the fast path; otherwise both scopes are parsed and compared after
    /// the one permitted difference is neutralised.
    /// </summary>
    private static bool SamePriceScope(string previous, string current)
    {
        if (previous == current)
        {
            return true;
        }
        try
        {
            var left = System.Text.Json.Nodes.JsonNode.Parse(previous)!;
            var right = System.Text.Json.Nodes.JsonNode.Parse(current)!;
            var leftItem = left["Item"]!;
            var rightItem = right["Item"]!;
            // The current item's QuantityStatus must serialise exactly as
            // InformationStatus.CONFIRMED; otherwise any textual difference already means a
            // different scope.
            if (rightItem["QuantityStatus"]?.ToJsonString() != OrderService.Json(InformationStatus.CONFIRMED))
            {
                return false;
            }
            // Establish the pricing route when quantity was added after the price check; all other product,
            // specification, material, packing and baseline changes still make the old price historical.
            leftItem["QuantityStatus"] = rightItem["QuantityStatus"]?.DeepClone();
            // Example: the previous scope has QuantityStatus pending, the current one has it
            // confirmed, and everything else is equal, so this returns true. A changed colour or
            // baseline id returns false.
            return System.Text.Json.Nodes.JsonNode.DeepEquals(left, right);
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Decides whether the item's current requirement differs from an earlier snapshot only in ways
    /// that MatchingEngine.ConditionKey treats as equal. Single throws if originalId does not
    /// belong to the item.
    /// </summary>
    internal bool RequirementConditionsUnchanged(string order, string item, string originalId)
    {
        var original = Requirements(order).Single(x => x.Id == originalId && x.ItemId == item);
        var current = Current(order, item);
        if (current is null) { return false; }
        // The same snapshot id means nothing has changed.
        if (current.Id == original.Id) { return true; }
        // Reference materials must match as exact JSON.
        if (OrderService.Json(original.ReferenceMaterials) != OrderService.Json(current.ReferenceMaterials)) { return false; }
        // Each key present on either side must give the same combined condition key and the same
        // set of per-entry keys with their confirmed flags. Order and duplicates inside a field do
        // not matter. Example: [a confirmed, b unconfirmed] equals [b unconfirmed, a confirmed],
        // but flipping a's flag makes them differ.
        return original.Fields.Keys.Union(current.Fields.Keys).All(key =>
        {
            var left = original.Fields.GetValueOrDefault(key) ?? [];
            var right = current.Fields.GetValueOrDefault(key) ?? [];
            return MatchingEngine.ConditionKey(key, left) == MatchingEngine.ConditionKey(key, right) &&
                left.Select(x => MatchingEngine.ConditionKey(key, [x]) + ":" + x.Confirmed).Distinct().Order()
                .SequenceEqual(right.Select(x => MatchingEngine.ConditionKey(key, [x]) + ":" + x.Confirmed).Distinct().Order());
        });
    }

    /// <summary>
    /// Builds the field definitions for an item. It starts from the embedded fields-v1.json list,
    /// then adds schema fields from the item's spec bindings whose ids are not yet present,
    /// compared ignoring case. Critical spec fields become MustDetermine and others
    /// StandardProposal. The resource is read again on every call.
    /// </summary>
    public MatchField[] Fields(string order, string item)
    {
        lock (session.Gate)
        {
            session.Auth.Require(Permission.ReadEnterprise);
            // GetManifestResourceStream returns null for an unknown resource name, and Deserialize
            // then throws.
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("TradeAssistant.Core.Matching.fields-v1.json")!;
            var fields = System.Text.Json.JsonSerializer.Deserialize<MatchField[]>(stream)!.ToList();
            foreach (var binding in session.ProductSpecs.Bindings(order).Where(b => b.ItemId == item))
            {
                foreach (var specification in session.ProductSpecs.Schema(binding.SchemaId, binding.SchemaVersion).Fields)
                {
                    if (!fields.Any(x => x.Id.Equals(specification.Id, StringComparison.OrdinalIgnoreCase)))
                    {
                        fields.Add(new MatchField(specification.Id, specification.Chinese, specification.Critical ? RequirementClass.MustDetermine : RequirementClass.StandardProposal, specification.Due, specification.Impacts, "Specification"));
                    }
                }
            }
            return fields.ToArray();
        }
    }

    /// <summary>
    /// Rewrites incoming keys to the definition's spelling, for example "quantity" to "Quantity",
    /// and fills in a Source for evidence that lacks one. PriceConditions, the key BindPrice
    /// writes, is accepted without a definition; any other unknown key throws.
    /// </summary>
    private Dictionary<string, RequirementEvidence[]> Canonical(string order, string item, Dictionary<string, RequirementEvidence[]> fields)
    {
        var rules = Fields(order, item);
        var result = new Dictionary<string, RequirementEvidence[]>();
        foreach (var field in fields)
        {
            var key = rules.FirstOrDefault(d => d.Id.Equals(field.Key, StringComparison.OrdinalIgnoreCase))?.Id;
            if (key is null)
            {
                if (field.Key == "PriceConditions")
                {
                    key = field.Key;
                }
                else
                {
                    throw new ArgumentException("未知规格字段，请先在产品规格模板中定义。");
                }
            }
            var canonical = field.Value.Select(e =>
            {
                // Evidence that already names a source is kept unchanged.
                if (!string.IsNullOrWhiteSpace(e.Source))
                {
                    return e;
                }
                if (e.MessageId is not null)
                {
                    // Message-linked evidence gets a source built from the message's contact, id
                    // and time plus the current user's id.
                    var message = session.SmartAssist.Message(e.MessageId);
                    return e with { Source = $"回复记录：{message.Contact}；消息：{message.Id}；时间：{message.Utc}；用户：{session.Auth.Require(Permission.ReadEnterprise).Id}" };
                }
                // Manual entries get a manual-entry source with user and time. Other kinds without
                // a source stay blank here, and Evidence rejects them later.
                return e.Kind == RequirementSourceKind.Manual
                    ? e with { Source = "Manual Entry；用户：" + session.Auth.Require(Permission.ReadEnterprise).Id + "；时间：" + Now }
                    : e;
            }).ToArray();
            // Two input keys that differ only in case map to the same canonical key, so TryAdd
            // fails and the call throws.
            if (!result.TryAdd(key, canonical))
            {
                throw new ArgumentException("同一规格字段重复，请将不同来源合并核对。");
            }
        }
        return result;
    }

    /// <summary>
    /// Validates evidence before a save and throws on the first problem it finds. supplier selects
    /// which message role the linked messages must have.
    /// </summary>
    private void Evidence(string order, Dictionary<string, RequirementEvidence[]> fields, bool supplier)
    {
        // Limits are at most 300 fields and at most 20 entries per field; for example, 301 fields
        // or a field with 21 entries is rejected.
        if (fields.Count > 300 || fields.Any(f => string.IsNullOrWhiteSpace(f.Key) || f.Value.Length > 20))
        {
            throw new ArgumentException("字段标识为空或来源过多。");
        }
        foreach (var entry in fields.SelectMany(f => f.Value.Select(e => (f.Key, e))))
        {
            var e = entry.e;
            // A confirmed quantity must parse as a positive invariant-culture decimal and carry a
            // unit. AllowDecimalPoint rejects signs, separators and spaces, so "12.5" passes while
            // "1,000", "-5" and " 5" fail, and "0" fails the positive check. Unconfirmed
            // quantities skip this check.
            if (entry.Key == "Quantity" && e.Confirmed && (!decimal.TryParse(e.Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var qty) || qty <= 0 || string.IsNullOrWhiteSpace(e.Unit)))
            {
                throw new ArgumentException("已确认数量必须是正数并注明单位；约数请保留待确认状态。");
            }
            // Enum.IsDefined rejects numeric Kind values outside the declared members.
            if (string.IsNullOrWhiteSpace(e.Value) || string.IsNullOrWhiteSpace(e.Source) || !Enum.IsDefined(e.Kind))
            {
                throw new ArgumentException("这项资料尚未填写完整，请核对内容；未知型号可以留空。");
            }
            if (e.Kind == RequirementSourceKind.Attachment && e.AttachmentId is null)
            {
                throw new ArgumentException("附件来源需要选择原始附件。");
            }
            if (e.Kind == RequirementSourceKind.SmartAssist && e.MessageId is null)
            {
                throw new ArgumentException("沟通来源需要关联原始消息。");
            }
            if (e.AttachmentId is not null)
            {
                // The result is not used here; the call only resolves the attachment id through
                // Masters.
                session.Masters.ReadAttachment(e.AttachmentId);
            }
            if (e.MessageId is not null)
            {
                var message = session.SmartAssist.Message(e.MessageId);
                // && binds tighter than ||, so this reads: wrong order, or ((not OrderMapping or
                // confirmed) and wrong role). An unconfirmed OrderMapping entry may therefore cite
                // a message of either role, but it must still belong to this order.
                if (message.OrderId != order || (e.Kind != RequirementSourceKind.OrderMapping || e.Confirmed) && message.Role != (supplier ? MessageRole.Supplier : MessageRole.Customer))
                {
                    throw new ArgumentException("原文角色或订单不匹配。");
                }
                // Confirmed SmartAssist evidence needs an accepted decision in the message's
                // analysis with the same value and unit, for a candidate whose field equals this
                // key ignoring case. ForMessage is looked up again for each decision examined.
                if (e.Kind == RequirementSourceKind.SmartAssist && e.Confirmed && !session.SmartAssist.Decisions(session.SmartAssist.ForMessage(message.Id).Id).Any(d => d.Accepted && d.Value == e.Value && d.Unit == e.Unit && session.SmartAssist.ForMessage(message.Id).Candidates.Any(c => c.Id == d.CandidateId && c.Field.Equals(entry.Key, StringComparison.OrdinalIgnoreCase))))
                {
                    throw new ArgumentException("沟通值尚未经确认，不能直接写成确定资料。");
                }
            }
        }
    }

    public RequirementSnapshot SaveRequirement(string order, string item, Dictionary<string, RequirementEvidence[]> fields, string reason, string? expectedId = null, string? revisionId = null, RequirementEvidence[]? referenceMaterials = null)
    {
        lock (session.Gate)
        {
            var actor = session.Auth.Require(Permission.EditOrders);
            Editable(order);
            var old = Current(order, item);
            // Example: the first save passes null while no snapshot exists; a later save must pass
            // the id the caller last read, otherwise it is refused.
            if (old?.Id != expectedId)
            {
                throw new ArgumentException("需求版本已变化，请刷新。");
            }
            // Canonical runs before Evidence, so validation sees the normalised keys and the
            // filled-in sources.
            fields = Canonical(order, item, fields);
            Evidence(order, fields, false);
            // Omitted reference materials carry over from the previous snapshot and are validated
            // again under the key ReferenceMaterials.
            referenceMaterials ??= old?.ReferenceMaterials;
            if (referenceMaterials is not null)
            {
                Evidence(order, new Dictionary<string, RequirementEvidence[]> { ["ReferenceMaterials"] = referenceMaterials }, false);
            }
            if (string.IsNullOrWhiteSpace(reason))
            {
                throw new ArgumentException("请记录需求来源/变更原因。");
            }
            // Once a baseline exists, a revision is required when the save changes an existing
            // snapshot or carries confirmed evidence. A first snapshot with only unconfirmed
            // entries needs none.
            if (old is not null || fields.Values.SelectMany(x => x).Any(e => e.Confirmed))
            {
                if (session.Baselines.Current(order) is not null)
                {
                    if (revisionId is null)
                    {
                        throw new ArgumentException("已成交业务请先通过订单变更，需求候选必须关联Revision。");
                    }
                    var rev = session.Baselines.Revision(revisionId);
                    // The revision must belong to this order and must not be cancelled; other
                    // statuses pass here, and EnsureCandidate later requires CONFIRMED.
                    if (rev.OrderId != order || rev.Status == RevisionStatus.CANCELLED)
                    {
                        throw new ArgumentException("订单变更引用无效。");
                    }
                }
            }
            // The snapshot freezes the current Scope and field definitions, and HistoricalCheck
            // later reuses these definitions instead of the current rules.
            var next = new RequirementSnapshot(Id(), order, item, (old?.Version ?? 0) + 1, old?.Id, fields, Scope(order, item), reason, revisionId, actor.Id, Now, RequirementVersion, Fields(order, item), referenceMaterials);
            return session.Db.Write(() =>
            {
                Append("requirement", next.Id, next.Version, order, next, actor);
                // Fields are compared as serialised JSON, so any difference in the normalised
                // dictionary, including key or entry order, counts as a change.
                if (old is not null && OrderService.Json(old.Fields) != OrderService.Json(fields))
                {
                    session.Orders.MatchingTodo(order, "需求变化：重新核对厂家价格及方案", "请按新数量/规格/颜色/包装核对旧报价；历史报价保持。", actor);
                    if (Fields(order, item).Where(f => f.Impacts.Contains("cost") || f.Impacts.Contains("quote")).Any(f => MatchingEngine.ConditionKey(f.Id, old.Fields.GetValueOrDefault(f.Id)) != MatchingEngine.ConditionKey(f.Id, fields.GetValueOrDefault(f.Id))))
                    {
                        session.Pricing.InvalidateOrder(order, "客户需求版本已变化，请核对厂家价格条件。旧Quote保持。");
                    }
                }
                return next;
            });
        }
    }

    /// <summary>
    /// Proposes unconfirmed OrderMapping evidence from the item's product snapshot and quantity,
    /// then from spec binding values for keys not yet present (ignoring case), and canonicalises
    /// the result. Blank values are skipped.
    /// </summary>
    public Dictionary<string, RequirementEvidence[]> ExistingCandidates(string order, string item)
    {
        lock (session.Gate)
        {
            var map = session.Orders.Get(order);
            var product = map.Items.Single(i => i.Id == item);
            var result = new Dictionary<string, RequirementEvidence[]>();

            void Add(string k, string? v, string unit = "")
            {
                if (!string.IsNullOrWhiteSpace(v))
                {
                    result[k] = new[] { new RequirementEvidence(v, unit, "订单/产品历史候选，需核对客户要求", RequirementSourceKind.OrderMapping, false) };
                }
            }

            Add("Model", product.ProductSnapshot?.Value("Model"));
            Add("Specifications", product.ProductSnapshot?.Value("Specifications"));
            Add("Material", product.ProductSnapshot?.Value("Material"));
            Add("Color", product.ProductSnapshot?.Value("Color"));
            // Uses the invariant culture so the decimal point matches the parse in Evidence; a
            // null quantity adds nothing.
            Add("Quantity", product.Quantity?.ToString(CultureInfo.InvariantCulture), product.Unit);
            foreach (var binding in session.ProductSpecs.Bindings(order).Where(b => b.ItemId == item))
            {
                foreach (var value in binding.Values)
                {
                    if (!result.Keys.Any(k => k.Equals(value.Key, StringComparison.OrdinalIgnoreCase)) && !string.IsNullOrWhiteSpace(value.Value.Value))
                    {
                        // Binding values without their own source cite the binding id, and the
                        // value's message id is carried along.
                        result[value.Key] = [new(value.Value.Value, value.Value.Unit, string.IsNullOrWhiteSpace(value.Value.Source) ? "产品规格历史版本：" + binding.Id : value.Value.Source, RequirementSourceKind.OrderMapping, false, value.Value.MessageId)];
                    }
                }
            }
            // Canonical throws if a binding key has no definition; it calls Fields, which takes
            // the same re-entrant gate again.
            return Canonical(order, item, result);
        }
    }

    /// <summary>
    /// Creates or updates a supplier offer for a given requirement snapshot. expected is 0 for a
    /// new offer and the stored version for an update. The result gets version expected+1, keeps
    /// the old id and PriceScope, and is appended as a new row.
    /// </summary>
    public SupplyProposal SaveOffer(SupplyProposal input, int expected = 0)
    {
        lock (session.Gate)
        {
            var actor = session.Auth.Require(Permission.EditOrders);
            Editable(input.OrderId);
            // The referenced requirement may be an older snapshot; Single throws if it is missing
            // or belongs to another item.
            var requirement = Requirements(input.OrderId).Single(x => x.Id == input.RequirementId && x.ItemId == input.ItemId);
            var supplier = session.Masters.Get(input.SupplierId);
            // The supplier must be an enabled master record of kind "supplier"; MOQ may be null
            // but not zero or negative.
            if (supplier is not { Kind: "supplier", Enabled: true } || string.IsNullOrWhiteSpace(input.Source) || input.Moq is <= 0)
            {
                throw new ArgumentException("请确认厂家、方案来源及MOQ。");
            }
            input = input with { Fields = Canonical(input.OrderId, input.ItemId, input.Fields) };
            Evidence(input.OrderId, input.Fields, true);
            // A field cannot appear as both same-price and different-price, and each
            // different-price entry needs a value; a null list passes.
            if (input.DifferentPriceEvidence?.Any(x => string.IsNullOrWhiteSpace(x.Value) || input.SamePriceEvidence.ContainsKey(x.Key)) == true)
            {
                throw new ArgumentException("价格差异依据缺失或同价/不同价依据冲突。");
            }
            var old = Offers(input.OrderId).LastOrDefault(o => o.Id == input.Id);
            // Example: a new offer with expected 0 and no stored row passes. An update with
            // expected 2 against stored version 2 saves version 3. Changing the supplier or item
            // of an existing id is refused.
            if ((old?.Version ?? 0) != expected || old is not null && (old.SupplierId != input.SupplierId || old.ItemId != input.ItemId))
            {
                throw new ArgumentException("方案版本或厂家不匹配。");
            }
            if (input.PriceId is not null)
            {
                // Single throws if the price id is unknown for this order.
                var price = session.PricingExperience.SupplierPrices(input.OrderId).Single(b => b.Id == input.PriceId);
                if (price.SupplierId != input.SupplierId || price.ItemId != input.ItemId)
                {
                    throw new ArgumentException("采购价格不能跨厂家或产品绑定。");
                }
            }
            // Each referenced sample must be an approved sample of this order; Samples is fetched
            // again for each id.
            foreach (var id in input.SampleIds)
            {
                if (!session.Fulfillment.Samples(input.OrderId).Any(s => s.Id == id && s.Status == SampleStatus.Approved))
                {
                    throw new ArgumentException("确认样品引用无效。");
                }
            }
            if (old?.PriceId is not null && input.PriceId == old.PriceId)
            {
                // The supplier price is historical evidence. A changed customer/product/spec condition
                // must be re-confirmed under its own current scope, never silently rebalanced.
                if (old.RequirementId != input.RequirementId || OrderService.Json(old.Fields) != OrderService.Json(input.Fields))
                {
                    throw new ArgumentException("方案条件已变化，请重新录入厂家确认价格，不能把旧价格改绑为新条件。");
                }
            }
            // A price id can be bound to one offer id; another offer reusing it is refused.
            if (input.PriceId is not null && Offers(input.OrderId).Any(x => x.PriceId == input.PriceId && x.Id != old?.Id))
            {
                throw new ArgumentException("该价格已绑定独立方案，请从原方案核对；新方案请重新确认价格。");
            }
            // PriceScope comes from the stored version, not from the input. New offers start with
            // null, and Check then falls back to the requirement's Scope.
            var next = input with { Id = old?.Id ?? Id(), Version = expected + 1, Actor = actor.Id, Utc = Now, PriceScope = old?.PriceScope };
            return session.Db.Write(() => { Append("offer", next.Id, next.Version, next.OrderId, next, actor); return next; });
        }
    }

    /// <summary>
    /// Creates a version-1 offer for a supplier price, first writing a requirement snapshot if the
    /// item has none. It takes no lock, permission or editable check and no Db.Write wrapper of its
    /// own; the caller supplies the actor.
    /// </summary>
    internal void BindPrice(SupplierPriceEvidence price, UserInfo actor, string? offerId = null)
    {
        // A correction to an already-existing customer condition must not rewrite the current row;
        // append a new evidence version so historical Quote/Pricing/Profit can still be reconstructed.
        var requirement = Current(price.OrderId, price.ItemId) ?? new(Id(), price.OrderId, price.ItemId, 1, null, ExistingCandidates(price.OrderId, price.ItemId), Scope(price.OrderId, price.ItemId), "进行中业务显式录入新厂家价格时增量映射；原订单资料为候选", null, actor.Id, Now, RequirementVersion, Fields(price.OrderId, price.ItemId));
        // Current is queried again to tell whether the requirement above was just constructed; if
        // so, it is stored as version 1 with candidate fields from ExistingCandidates.
        if (Current(price.OrderId, price.ItemId) is null)
        {
            Append("requirement", requirement.Id, 1, requirement.OrderId, requirement, actor);
        }
        // Base offer fields are the price conditions as confirmed manual evidence, plus a
        // confirmed quantity in the order item's unit when the price states one.
        var details = new Dictionary<string, RequirementEvidence[]>
        {
            ["PriceConditions"] = [new(price.Conditions, "", price.Source, RequirementSourceKind.Manual, true)],
        };
        if (price.Quantity is { } priceQty)
        {
            details["Quantity"] = [new(priceQty.ToString(CultureInfo.InvariantCulture), session.Orders.Get(price.OrderId).Items.Single(i => i.Id == price.ItemId).Unit, price.Source, RequirementSourceKind.Manual, true)];
        }
        // The offer gets a fresh id even when offerId is given, so the priced offer is a separate
        // offer, not a new version of the original.
        var next = new SupplyProposal(Id(), 1, price.OrderId, price.ItemId, price.SupplierId, requirement.Id, details, price.Id, price.Moq, session.Orders.Get(price.OrderId).Items.Single(i => i.Id == price.ItemId).Unit, [], new(), [], price.Source, actor.Id, Now, Version);
        if (offerId is not null)
        {
            // A supplier price is bound to the exact quotation basis after candidate selection; the user may not
            // inherit another condition by copying the price to a different row.
            var original = Offers(price.OrderId).Last(x => x.Id == offerId);
            if (original.SupplierId != price.SupplierId || original.ItemId != price.ItemId)
            {
                throw new ArgumentException("厂家方案不匹配。");
            }
            // Without a price route, the original offer needs exactly one quantity entry that
            // parses, equals the price quantity and uses the item's unit, ignoring case. Example:
            // "500" PCS with item unit pcs and price quantity 500 passes; 1000, or two quantity
            // entries, fails.
            var qty = original.Fields.GetValueOrDefault("Quantity") ?? [];
            // A different quantity uses a different MOQ/unit-price basis and must be priced separately.
            if (price.Scope is null && (qty.Length != 1 || !decimal.TryParse(qty[0].Value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var scopeQty) || price.Quantity != scopeQty || !qty[0].Unit.Equals(session.Orders.Get(price.OrderId).Items.Single(x => x.Id == original.ItemId).Unit, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("请先确认方案数量及单位，厂家价格必须对应相同报价数量。");
            }
            // Copies the original offer's fields, standard fields, price evidence maps and
            // samples, replacing the base details built above.
            next = next with { Fields = original.Fields, StandardIncludedFields = original.StandardIncludedFields, SamePriceEvidence = original.SamePriceEvidence, SampleIds = original.SampleIds, DifferentPriceEvidence = original.DifferentPriceEvidence };
        }
        if (price.Scope is { } route)
        {
            // If a price route belongs to a supplier offer, copy its own route fields into the offer
            // before the offer's quantity can be derived.
            var fields = new Dictionary<string, RequirementEvidence[]>(next.Fields);
            // The existing quantity is removed and replaced only when the price has one, using the
            // route's unit. It is confirmed only when the route's unit trust is Confirmed.
            fields.Remove("Quantity");
            if (price.Quantity is { } rowQty)
            {
                fields["Quantity"] = [new(rowQty.ToString(CultureInfo.InvariantCulture), route.QuantityUnit, price.Source, RequirementSourceKind.Manual, route.QuantityTrust == UnitTrust.Confirmed, price.MessageId)];
            }
            next = next with
            {
                Fields = fields,
                MoqUnit = route.QuantityUnit
            };
        }
        // The scope is captured at binding time, and Check compares it with the live Scope to
        // detect later drift.
        next = next with { PriceScope = Scope(price.OrderId, price.ItemId) };
        Append("offer", next.Id, 1, next.OrderId, next, actor);
    }

    /// <summary>
    /// Compares the newest version of an offer with the item's current requirement, then adds
    /// service-level rows. PrimaryField is the first row that is neither Equal nor NotApplicable,
    /// with blocking rows taken first.
    /// </summary>
    public RequirementMatch Check(string order, string offerId, SpecStage stage = SpecStage.BeforeQuote, bool proposedQuotation = false)
    {
        lock (session.Gate)
        {
            session.Auth.Require(Permission.ReadEnterprise);
            var offer = Offers(order).Last(x => x.Id == offerId);
            var req = Current(order, offer.ItemId)!;
            var original = Requirements(order).Single(x => x.Id == offer.RequirementId);
            // A price recheck is needed when a cost- or quote-impacting field's condition key
            // differs between the requirement the offer was built on and the current one, or when
            // the price scope has drifted.
            var priceNeedsRecheck = Fields(order, offer.ItemId).Where(f => f.Impacts.Contains("cost") || f.Impacts.Contains("quote")).Select(f => f.Id).Any(f =>
            {
                var originalKey = MatchingEngine.ConditionKey(f, original.Fields.GetValueOrDefault(f));
                var currentKey = MatchingEngine.ConditionKey(f, req.Fields.GetValueOrDefault(f));
                if (originalKey == currentKey) { return false; }
                var offerEvidence = offer.Fields.GetValueOrDefault(f) ?? [];
                // The one tolerated change: the original said nothing for the field, the offer's
                // confirmed evidence now matches the current requirement, and the Color/Packing
                // condition below holds. Example: original Color empty, current Color red, offer
                // Color red confirmed with SamePriceEvidence[Color] gives no recheck.
                return !(originalKey.Length == 0 && offerEvidence.Length > 0 &&
                    offerEvidence.All(e => e.Confirmed) && currentKey == MatchingEngine.ConditionKey(f, offerEvidence)
                    // Colour/Packing can be a confirmed standard that the offer omitted or that the
                    // customer row did not state. This implicit confirmation is only for those standard
                    // fields.
                    && ((f == "Color" && offer.SamePriceEvidence.ContainsKey(f)) || (f == "Packing" && offer.StandardIncludedFields.Contains(f))));
            }) || !SamePriceScope(offer.PriceScope ?? original.Scope, Scope(order, offer.ItemId));
            var definitions = Fields(order, offer.ItemId);
            if (!req.Fields.ContainsKey("Model") && !offer.Fields.ContainsKey("Model"))
            {
                // No explicit product code was requested/offered: do not fail the comparison on
                // the safe set-level Model fallback, but keep any explicit customer model critical.
                definitions = definitions.Select(f => f.Id == "Model" ? f with { Class = RequirementClass.Optional } : f).ToArray();
            }
            var matchOffer = offer;
            // A stored quantity unit mapping counts only while the item's product, product version
            // and effective unit profile still match what was reviewed.
            if (offer.QuantityUnits is { } mappingReview)
            {
                var item = session.Orders.Get(order).Items.Single(i => i.Id == offer.ItemId);
                var currentProfile = session.Units.Effective(order, offer.ItemId);
                if (mappingReview.ProductId != item.ProductId || mappingReview.ProductVersionId != item.ProductVersionId ||
                    OrderService.Json(mappingReview.Profile) != OrderService.Json(currentProfile))
                {
                    // A risk rule or association changed; ignore the completed mapping and ask for a new decision.
                    matchOffer = offer with { QuantityUnits = null };
                }
            }
            // Compare receives the possibly relaxed definitions and the possibly cleared mapping;
            // its rows are extended below.
            var result = MatchingEngine.Compare(req, matchOffer, definitions, stage, priceNeedsRecheck, proposedQuotation);
            var rows = result.Rows.ToList();
            // These strict checks are intentionally scoped only to an existing product-specification binding;
            // legacy/manual product comparison is unchanged.
            foreach (var binding in session.ProductSpecs.Bindings(order).Where(b => b.ItemId == offer.ItemId))
            {
                // Each blocking completeness issue adds a Difference row unless a blocking row for
                // the same field, ignoring case, already exists.
                var completeness = session.ProductSpecs.Check(binding.Id, stage);
                foreach (var issue in completeness.Issues.Where(i => i.Blocking))
                {
                    if (!rows.Any(x => x.Field.Equals(issue.FieldId, StringComparison.OrdinalIgnoreCase) && x.Blocking))
                    {
                        rows.Add(new MatchRow(issue.FieldId, issue.Name, MatchStatus.Difference, "规格完整度待确认", "", true, issue.Due, issue.Impacts, issue.Reason, issue.Question));
                    }
                }
            }
            var samples = session.Fulfillment.Samples(order);
            // Takes the highest version in each sample family among the approved samples of this
            // item; the offer must reference each of them.
            var approvedSample = samples.Where(s => s.Status == SampleStatus.Approved && s.Product.Id == offer.ItemId)
                .GroupBy(s => s.FamilyId).Select(g => g.OrderByDescending(s => s.Version).First()).ToArray();
            if (approvedSample.Any(s => !offer.SampleIds.Contains(s.Id)))
            {
                // The missing-sample row blocks from BeforeShipping onward, which relies on
                // SpecStage's declared order.
                rows.Add(new MatchRow("SampleBasis", "客户确认样品", MatchStatus.Difference, "已存在确认样品", "方案未关联", stage >= SpecStage.BeforeShipping, SpecStage.BeforeDeal, ["sample", "production"], "请核对本方案是否对应客户确认样品。", "请确认替代型号/规格是否需要重新寄样。"));
            }
            // OrderByDescending on a bool puts blocking rows first. Example: rows [Color
            // Difference non-blocking, Quantity Conflict blocking] give PrimaryField Quantity. It
            // is null when every row is Equal or NotApplicable.
            return result with { Rows = rows.ToArray(), PrimaryField = rows.OrderByDescending(x => x.Blocking).FirstOrDefault(x => x.Status is not (MatchStatus.Equal or MatchStatus.NotApplicable))?.Field };
        }
    }

    /// <summary>
    /// Re-runs the comparison for one specific offer version against the requirement snapshot it
    /// was bound to. It uses the definitions frozen in that snapshot, with no price recheck and no
    /// extra rows.
    /// </summary>
    public RequirementMatch HistoricalCheck(string order, string requirementId, string offerId, int version, SpecStage stage, bool proposedQuotation = false)
    {
        lock (session.Gate)
        {
            session.Auth.Require(Permission.ReadEnterprise);
            var req = Requirements(order).Single(x => x.Id == requirementId);
            var offer = Offers(order).Single(x => x.Id == offerId && x.Version == version);
            if (offer.RequirementId != req.Id)
            {
                throw new ArgumentException("请选择该厂家方案原来绑定的需求版本。");
            }
            // Snapshots saved without Definitions cannot be rechecked, so the call throws rather
            // than using the current rules.
            return MatchingEngine.Compare(req, offer, req.Definitions ?? throw new ArgumentException("历史规则快照不可用，不能套当前规则重算。"), stage, false, proposedQuotation);
        }
    }

    /// <summary>
    /// Maps differing, proposed or conflicting rows to their definitions' DependencyField and hands
    /// them to DependencyEngine as deal changes. Rows without a dependency field are dropped, and
    /// SingleOrDefault throws if two definitions share an id.
    /// </summary>
    public RevisionImpact[] Impacts(string order, string offerId, SpecStage stage = SpecStage.BeforeQuote)
    {
        var offer = Offers(order).Last(x => x.Id == offerId);
        var definitions = Fields(order, offer.ItemId);
        var changes = Check(order, offerId, stage).Rows.Where(r => r.Status is MatchStatus.Difference or MatchStatus.Proposed or MatchStatus.Conflict)
            .Select(r => (Row: r, Field: definitions.SingleOrDefault(f => f.Id == r.Field)?.DependencyField))
            .Where(x => x.Field is not null)
            .Select(x => new DealChange(x.Field!, offer.ItemId, x.Row.Customer, x.Row.Supplier))
            .ToArray();
        return DependencyEngine.Analyze("matching:" + offer.Id, order, changes, DependencyEngine.Seed());
    }

    /// <summary>
    /// Throws unless the offer has no blocking rows at BeforeDeal and the compared requirement's
    /// revision, if it has one, is CONFIRMED; it returns nothing on success.
    /// </summary>
    public void EnsureCandidate(string order, string offerId)
    {
        var result = Check(order, offerId, SpecStage.BeforeDeal);
        if (result.Rows.Any(r => r.Blocking))
        {
            throw new ArgumentException("当前方案尚有必须解决的需求差异，不能进入可成交方案候选。");
        }
        var req = Requirements(order).Single(x => x.Id == result.RequirementId);
        if (req.RevisionId is not null && session.Baselines.Revision(req.RevisionId).Status != RevisionStatus.CONFIRMED)
        {
            throw new ArgumentException("先完成关联订单变更确认，不能绕过Baseline。");
        }
    }

    /// <summary>
    /// Saves the price through PricingExperience.SaveSupplier with this offer id, then returns the
    /// newest offer bound to that price.
    /// </summary>
    public SupplyProposal ConfirmPrice(string order, string offerId, SupplierPriceEvidence input, bool confirmed)
    {
        lock (session.Gate)
        {
            session.Auth.Require(Permission.EditOrders);
            var offer = Offers(order).Last(x => x.Id == offerId);
            Current(order, offer.ItemId);
            if (!confirmed || input.OrderId != order || input.ItemId != offer.ItemId || input.SupplierId != offer.SupplierId)
            {
                throw new ArgumentException("请确认本厂家按当前完整方案重新报价。");
            }
            var price = session.PricingExperience.SaveSupplier(input, true, offerId);
            // Last throws if SaveSupplier left no offer bound to the new price id.
            return Offers(order).Last(x => x.PriceId == price.Id);
        }
    }

    /// <summary>
    /// Throws when the newest offer bound to the price needs a price recheck or has a blocking
    /// conflict; a price with no offer passes. Check may run twice, both times at BeforeQuote.
    /// </summary>
    public void EnsurePriceCurrent(string order, string priceId)
    {
        lock (session.Gate)
        {
            var offer = Offers(order).LastOrDefault(x => x.PriceId == priceId);
            if (offer is not null && (Check(order, offer.Id).PriceNeedsRecheck || Check(order, offer.Id).Rows.Any(x => x.Blocking && x.Status == MatchStatus.Conflict)))
            {
                // A quotation can still contain an acknowledged but non-material difference,
                // but a changed price condition/conflict must be re-confirmed per product.
                throw new ArgumentException("客户需求或产品条件已变化，请厂家重新确认价格。旧价格保留供历史查看。");
            }
        }
    }

    /// <summary>
    /// Turns an accepted communication-assistant decision into confirmed SmartAssist evidence for a
    /// defined field, after checking the message's order and role and the candidate's item.
    /// </summary>
    public (string Field, RequirementEvidence Evidence, string? RevisionId) CommunicationCandidate(string order, string item, string analysisId, string candidateId, bool supplier)
    {
        lock (session.Gate)
        {
            session.Auth.Require(Permission.ReadEnterprise);
            var analysis = session.SmartAssist.Analysis(analysisId);
            var message = session.SmartAssist.Message(analysis.MessageId);
            if (message.OrderId != order || message.Role != (supplier ? MessageRole.Supplier : MessageRole.Customer))
            {
                throw new ArgumentException("消息对象或业务不匹配。");
            }
            var candidate = analysis.Candidates.Single(x => x.Id == candidateId);
            // A candidate without an item id is accepted for any item.
            if (candidate.ItemId is not null && candidate.ItemId != item)
            {
                throw new ArgumentException("消息候选属于另一产品。");
            }
            // SingleOrDefault throws if the candidate has more than one accepted decision.
            var decision = session.SmartAssist.Decisions(analysisId).SingleOrDefault(x => x.CandidateId == candidateId && x.Accepted)
                ?? throw new ArgumentException("请先在沟通助手中确认候选；可能值不能直接使用。");
            var mappedField = Fields(order, item).FirstOrDefault(f => f.Id.Equals(candidate.Field, StringComparison.OrdinalIgnoreCase))?.Id;
            if (mappedField is null)
            {
                throw new ArgumentException("此沟通信息请在对应业务入口处理，不能猜测字段映射。");
            }
            // The decision's note becomes the evidence source, and the message id is kept with it.
            return (mappedField, new RequirementEvidence(decision.Value, decision.Unit, decision.Note, RequirementSourceKind.SmartAssist, true, message.Id), decision.RevisionId);
        }
    }

    /// <summary>
    /// Builds an internal text summary: supplier name, offer version and source, the bound price
    /// details or a not-bound line, and the MOQ. It takes no lock of its own; Offers supplies the
    /// read check.
    /// </summary>
    public string OfferFacts(string order, string offerId)
    {
        var offer = Offers(order).Last(x => x.Id == offerId);
        var price = offer.PriceId is null ? null : session.PricingExperience.SupplierPrices(order).Single(x => x.Id == offer.PriceId);
        return "INTERNAL / 内部厂家方案资料\n" +
        session.Masters.Get(offer.SupplierId)!.Name + "；方案V" + offer.Version + "；来源：" + offer.Source + "\n" +
        (price is null ? "厂家价格尚未绑定" : $"{price.Currency} {price.Price} / {price.Basis.Per} {price.Basis.Unit}；{(price.Scope is { QuotedOn: null } ? "记录日期" : "报价日期")} {price.Date}；有效期 {price.ValidUntil?.ToString() ?? "待确认"}；{price.TaxStatus}") +
        "\n最低起订量：" + (offer.Moq?.ToString() ?? "待确认") + " " + offer.MoqUnit;
    }

    /// <summary>
    /// Gathers up to ten unconfirmed suggestions for one field. It takes order candidates first,
    /// then this supplier's past offer values newest first, then packing records when the field is
    /// Packing.
    /// </summary>
    public RequirementEvidence[] Suggestions(string order, string item, string supplier, string field)
    {
        lock (session.Gate)
        {
            session.Auth.Require(Permission.ReadEnterprise);
            var result = new List<RequirementEvidence>();
            if (ExistingCandidates(order, item).TryGetValue(field, out var ordered))
            {
                result.AddRange(ordered);
            }
            // Reverse puts newer offer rows first, because Read returns rowid order.
            foreach (var p in Offers(order).Where(x => x.ItemId == item && x.SupplierId == supplier).Reverse())
            {
                if (p.Fields.TryGetValue(field, out var values))
                {
                    // Copied values are marked unconfirmed, and their source is prefixed with the
                    // offer version.
                    result.AddRange(values.Select(e => e with { Confirmed = false, Source = "历史厂家方案V" + p.Version + "，请核对适用性；" + e.Source }));
                }
            }
            if (field == "Packing")
            {
                foreach (var p in session.Freight.Packings(order).Where(x => x.ItemId == item && x.SupplierId == supplier))
                {
                    result.Add(new(p.Type + "; " + (p.PerCase?.ToString() ?? "?") + " per case; " + p.Length + "×" + p.Width + "×" + p.Height + " " + p.DimensionUnit, "", "厂家包装记录 " + p.Id + " V" + p.Version + "；" + p.Source, RequirementSourceKind.Manual, false));
                }
            }
            // DistinctBy keeps the first occurrence of each value, unit and source, so earlier
            // sources win before Take(10).
            return result.DistinctBy(x => x.Value + "|" + x.Unit + "|" + x.Source).Take(10).ToArray();
        }
    }

    public string Question(string order, string offerId, string field, SpecStage stage = SpecStage.BeforeQuote)
    {
        lock (session.Gate)
        {
            var actor = session.Auth.Require(Permission.EditOrders);
            var row = Check(order, offerId, stage).Rows.Single(r => r.Field == field);
            var english = "Please confirm the requested and offered conditions, any differences, and their price and lead-time impact.";
            var text = row.Question + "\n客户需决定是否接受替代方案；涉及法规/证书，请相关专业人员或官方渠道核实。\n" + english;
            // Db.Write needs a result, so 0 is returned.
            session.Db.Write(() => { session.Orders.MatchingTodo(order, "需求匹配：" + row.Name, text, actor, offerId + ":" + field); return 0; });
            return text;
        }
    }

    /// <summary>
    /// Records a reviewed mapping between customer and supplier quantity units as a new offer
    /// version. Check ignores the mapping later if the product, product version or unit profile
    /// changes.
    /// </summary>
    public SupplyProposal ReviewQuantityUnits(string order, string offerId, int expected, QuantityUnitMap customer, QuantityUnitMap supplier, bool proposedQuantity, bool explicitlyConfirmed)
    {
        lock (session.Gate)
        {
            var actor = session.Auth.Require(Permission.EditOrders);
            Editable(order);
            if (session.Baselines.Current(order) is not null)
            {
                throw new ArgumentException("已成交的数量单位请通过订单变更核对。");
            }
            var offer = Offers(order).Last(x => x.Id == offerId);
            var requirement = Current(order, offer.ItemId)!;
            var item = session.Orders.Get(order).Items.Single(i => i.Id == offer.ItemId);
            if (offer.Version != expected || offer.RequirementId != requirement.Id || !explicitlyConfirmed)
            {
                throw new ArgumentException("资料已变化或尚未明确确认，请重新核对本产品的单位对应。");
            }
            // The review is tied to a saved product and product version, which Check compares
            // against.
            if (item.ProductId is null || item.ProductVersionId is null)
            {
                throw new ArgumentException("请先保存当前产品资料，单位对应仅适用于该产品版本。");
            }
            var registry = session.Units.Registry();
            // Both maps are validated against the same unit registry that is stored in the review.
            QuantityUnitRules.ValidateMap(customer, registry);
            QuantityUnitRules.ValidateMap(supplier, registry);
            var customerQty = requirement.Fields.GetValueOrDefault("Quantity") ?? [];
            var supplierQty = offer.Fields.GetValueOrDefault("Quantity") ?? [];
            var review = new QuantityUnitReview(
                requirement.Id,
                OrderService.Json(customerQty),
                OrderService.Json(supplierQty),
                item.ProductId,
                item.ProductVersionId,
                customer,
                supplier,
                registry,
                session.Units.Effective(order, item.Id),
                actor.Id,
                Now,
                proposedQuantity);
            // The review must yield a known correspondence for the current quantities; otherwise
            // nothing is saved.
            if (QuantityUnitRules.Compare(customerQty, supplierQty, review).Kind == QuantityCorrespondence.Unknown)
            {
                throw new ArgumentException("没有可用的产品换算依据；请先核对包装数量等关系，不能按1:1猜测。");
            }
            var next = offer with { Version = expected + 1, QuantityUnits = review, Actor = actor.Id, Utc = Now };
            return session.Db.Write(() => { Append("offer", next.Id, next.Version, order, next, actor); return next; });
        }
    }

    /// <summary>
    /// Records the material read from Specifications on both sides as a new offer version, allowed
    /// only when neither side has its own Material evidence and no baseline exists.
    /// </summary>
    public SupplyProposal ConfirmMaterialFromSpecifications(string order, string offerId, int expected, bool customerConfirmed, bool supplierConfirmed)
    {
        lock (session.Gate)
        {
            var actor = session.Auth.Require(Permission.EditOrders);
            Editable(order);
            if (session.Baselines.Current(order) is not null)
            {
                throw new ArgumentException("已成交业务请通过订单变更核对材质。");
            }
            var offer = Offers(order).Last(x => x.Id == offerId);
            var requirement = Current(order, offer.ItemId)!;
            if (offer.Version != expected || offer.RequirementId != requirement.Id)
            {
                throw new ArgumentException("需求或厂家方案已变化，请重新核对。");
            }
            if (!customerConfirmed || !supplierConfirmed)
            {
                throw new ArgumentException("请分别核对客户和厂家规格中的材质，不能将推测视为确认。");
            }
            if ((requirement.Fields.GetValueOrDefault("Material") ?? []).Length != 0 ||
                (offer.Fields.GetValueOrDefault("Material") ?? []).Length != 0)
            {
                throw new ArgumentException("已有独立材质资料，请直接核对原记录，不能用规格提取覆盖。");
            }
            var customerSpec = requirement.Fields.GetValueOrDefault("Specifications") ?? [];
            var supplierSpec = offer.Fields.GetValueOrDefault("Specifications") ?? [];
            var customerCandidates = SpecificationMaterialRules.Candidates(customerSpec);
            var supplierCandidates = SpecificationMaterialRules.Candidates(supplierSpec);
            // Both sides need spec evidence, customer entries must be confirmed, and each side
            // must yield exactly one material candidate. Example: two candidates on the supplier
            // side fail instead of one being picked.
            if (customerSpec.Length == 0 || supplierSpec.Length == 0 ||
                customerSpec.Any(x => !x.Confirmed) ||
                customerCandidates.Length != 1 || supplierCandidates.Length != 1)
            {
                throw new ArgumentException("规格中没有唯一明确材质，请核对原文；不会选择其中一个。");
            }
            var review = new SpecificationMaterialReview(
                requirement.Id,
                OrderService.Json(customerSpec),
                OrderService.Json(supplierSpec),
                customerCandidates[0],
                supplierCandidates[0],
                actor.Id,
                Now);
            // The review keeps JSON copies of both spec lists plus the two extracted candidates.
            var next = offer with { Version = expected + 1, MaterialReview = review, Actor = actor.Id, Utc = Now };
            return session.Db.Write(() => { Append("offer", next.Id, next.Version, order, next, actor); return next; });
        }
    }
}
