using System.Globalization;
using System.Text.RegularExpressions;

namespace TradeAssistant.Core;

public sealed class MaterialService
{
    /// <summary>
    /// Session giving access to the other services, the database, authorization and the S.Gate lock
    /// that public methods here hold while they work.
    /// </summary>
    readonly AppSession S;
    public MaterialService(AppSession session) { S = session; }
    /// <summary>
    /// Written into every material that Create builds, alongside the policy version it used.
    /// </summary>
    public const string Version = "MAT-1.0";
    /// <summary>
    /// Default policy version: Initialize seeds it, and Create, Policy and PrepareSupplierPacking
    /// fall back to it.
    /// </summary>
    public const string PolicyVersion = "AUD-1.0";
    /// <summary>
    /// Guid in "N" format: 32 hex digits without hyphens.
    /// </summary>
    static string Id() => Guid.NewGuid().ToString("N");
    /// <summary>
    /// Round-trip "O" format in UTC, so timestamps of the same precision sort correctly under
    /// ordinal string comparison.
    /// </summary>
    static string Now => DateTime.UtcNow.ToString("O");
    /// <summary>
    /// Uppercase hex SHA-256, shared by attachment grants, exported-file checks and row
    /// fingerprints, so all of them must be produced by this one method to compare equal.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    /// <summary>
    /// Invariant-culture text with up to 28 fractional digits and no trailing zeros; null becomes
    /// "". For example 12.50m gives "12.5" and 3m gives "3".
    /// </summary>
    static string N(decimal? n) => n?.ToString("0.############################", CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Chooses the material's purpose line from audience, language and workflow node; only "en"
    /// yields English, and both "zh" and "bi" yield the Chinese text.
    /// </summary>
    static string Purpose(MaterialRequest r, string node)
    {
        // Late nodes switch the supplier purpose from a price enquiry to confirming production
        // details.
        var late = node is "goods_ready" or "shipping_ready" or "closing";
        var en = r.Language == "en";
        return r.Audience switch
        {
            MaterialAudience.CUSTOMER => en ? "Product / transaction information" : "客户产品 / 交易资料",
            MaterialAudience.SUPPLIER => late ? en ? "Production details to confirm" : "生产前资料确认" : en ? "Supplier enquiry with known conditions" : "按当前条件向厂家询价",
            MaterialAudience.LOGISTICS => r.ShipmentId == null ? en ? "Preliminary freight enquiry" : "初步运费询问资料" : en ? "Shipment transport information" : "本批运输资料",
            MaterialAudience.CUSTOMS => en ? "Declaration preparation - professional review required" : "报关清关准备资料 · 需专业人员核实",
            _ => en ? "INTERNAL / Business information" : "INTERNAL / 内部业务资料"
        };
    }
    /// <summary>
    /// Maps the order's recommended workflow node to a default audience; no order, no node (treated
    /// as "needs") or an unlisted node all give CUSTOMER.
    /// </summary>
    public MaterialAudience SuggestAudience(string? order)
    {
        if (order == null) return MaterialAudience.CUSTOMER;
        return (S.Orders.Recommend(order).Node?.Definition.NodeId ?? "needs") switch
        {
            "goods_ready" or "pricing_ready" => MaterialAudience.SUPPLIER,
            "shipping_ready" => MaterialAudience.LOGISTICS,
            "requirements" => MaterialAudience.CUSTOMS,
            _ => MaterialAudience.CUSTOMER
        };
    }
    /// <summary>
    /// Core projection from live data to rows. Every row goes through the local Add, so the policy
    /// silently drops fields the audience may not see. Later sections remove and replace earlier
    /// rows: the variant model, customs data and freight packing plans all do this, so the order of
    /// sections matters. It throws ArgumentException or InvalidDataException on bad sources, and
    /// IsStale treats those as staleness.
    /// </summary>
    MaterialRow[] Project(MaterialRequest request, AudiencePolicy policy)
    {
        ValidateRequest(request);
        var en = request.Language == "en";
        var rows = new List<MaterialRow>();
        void Add(string key, string field, string value, MaterialConfidence state, string source, string unit = "", string? item = null, string? ask = null, string? attachment = null, string? zh = null, string? english = null)
        {
            // SingleOrDefault throws if a policy lists the same field id twice; RegisterPolicy
            // refuses such policies. A field id missing from the policy drops the row.
            var rule = policy.Fields.SingleOrDefault(f => f.Id == field);
            if (rule is null || !rule.Allowed.Contains(request.Audience)) return;
            // Explicit zh/english labels override the policy's labels, which spec fields and quote
            // rows use to carry their own names.
            rows.Add(new MaterialRow(key, field, zh ?? rule.Chinese, english ?? rule.English, value, state, source, unit, item, ask, attachment));
        }
        void Ask(string key, string field, string zh, string english, string? item = null)
        {
            if (request.Audience is MaterialAudience.SUPPLIER or MaterialAudience.LOGISTICS or MaterialAudience.CUSTOMS)
                Add("ask:" + key, "question", en ? english : request.Language == "bi" ? zh + " / " + english : zh, MaterialConfidence.Pending, "缺失资料 / missing source", "", item, field);
        }
        var order = request.OrderId == null ? null : S.Orders.Get(request.OrderId);
        var baseline = order == null ? null : S.Baselines.Current(order.Id)?.Data;
        var product = request.ProductId == null ? null : S.Masters.Get(request.ProductId);
        // Without an order, ValidateRequest has already guaranteed a product id, so a single
        // synthetic item is built. It uses the product id as its item id and takes the first
        // version listed for that product.
        OrderItem[] items = order?.Items ?? new[] { new OrderItem { Id = product!.Id, ProductId = product.Id, ProductSnapshot = product, Name = product.Name, ProductVersionId = S.Masters.Versions(product.Id).FirstOrDefault()?.Id } };
        var specs = order == null ? Array.Empty<OrderSpecification>() : S.ProductSpecs.Bindings(order.Id);
        var shipment = request.ShipmentId == null ? null : S.Shipments.Get(request.ShipmentId);
        // The latest inspection cargo record of the order, used only when no shipment packing
        // exists.
        var cargo = order == null ? null : S.Inspection.Cargo(order.Id).LastOrDefault();
        var actual = shipment?.Actual;
        // Package source priority is the shipment's actual packing, then its planned packing, then
        // the latest cargo record, and finally an empty list.
        var packages = actual?.Packing.Select(p => p.Package).ToArray() ?? shipment?.Packing.Select(p => p.Package).ToArray() ?? cargo?.Packages ?? Array.Empty<CargoPackage>();
        // Totals exist only when there are packages; their Quantities map item id to packed
        // quantity.
        var totals = packages.Length == 0 ? null : CargoMath.Calculate(packages);
        var quantities = totals?.Quantities;
        // Logistics and customs are the shipping audiences, which read quantities and cargo data
        // from packages instead of the order.
        var shipping = request.Audience is MaterialAudience.LOGISTICS or MaterialAudience.CUSTOMS;
        foreach (var item in items)
        {
            // With a shipment, items that have no packed quantity are skipped. When the packages
            // are empty, quantities is null, the comparison is not true, and every item is
            // skipped.
            if (shipment != null && quantities?.ContainsKey(item.Id) != true) continue;
            var snapshot = item.ProductSnapshot;
            var line = baseline?.Terms.Lines.SingleOrDefault(l => l.Id == item.Id);
            // Source tag used by most item rows: the baseline when it has a line for this item,
            // otherwise the product snapshot version.
            var source = line != null ? "Baseline:" + baseline!.Id : "ProductSnapshot:" + item.ProductVersionId;
            var prefix = item.Id + ":";
            // English name priority is the baseline line, then the snapshot's EnglishName, then
            // empty.
            var english = line?.EnglishName ?? snapshot?.Value("EnglishName") ?? "";
            var name = en ? english : request.Language == "bi" ? item.Name + " / " + english : item.Name;
            // An empty name shows a placeholder. The row is Pending only when English output lacks
            // an English name; Chinese output counts the item name as confirmed.
            Add(prefix + "name", "product.name", name.Length == 0 ? en ? "English product name pending" : "产品名称待确认" : name, en && english.Length == 0 ? MaterialConfidence.Pending : MaterialConfidence.Confirmed, source, "", item.Id);
            Add(prefix + "model", "product.model", snapshot?.Value("Model") ?? "", string.IsNullOrWhiteSpace(snapshot?.Value("Model")) ? MaterialConfidence.Pending : MaterialConfidence.Confirmed, source, "", item.Id);
            // Shipping audiences use the packed quantity when package totals exist; everyone else
            // uses the ordered quantity.
            decimal? quantity = shipping && quantities != null ? quantities.GetValueOrDefault(item.Id) : item.Quantity;
            // Pending when there is no quantity or when the item's quantity status is not the
            // default value.
            var quantityState = quantity == null || item.QuantityStatus != default ? MaterialConfidence.Pending : MaterialConfidence.Confirmed;
            var quantitySource = source;
            if (shipping && totals != null)
            {
                quantitySource = shipment != null ? "Shipment:" + shipment.Id + ":V" + shipment.Version : "Cargo:" + cargo!.Id;
                // Conflict when a baseline exists and the shipment or cargo was built on a
                // different baseline. Otherwise it is Estimated for a shipment without actual data
                // and Confirmed for actual data or cargo. Example: baseline B2 with a shipment on
                // B1 gives Conflict, even when actual data exists.
                quantityState = baseline != null && (shipment?.BaselineId ?? cargo?.BaselineId) != baseline.Id ? MaterialConfidence.Conflict
                    : shipment != null && actual == null ? MaterialConfidence.Estimated : MaterialConfidence.Confirmed;
            }
            Add(prefix + "qty", "product.quantity", N(quantity), quantityState, quantitySource, item.Unit, item.Id);
            // The order's specification binding for this item; SingleOrDefault throws if the item
            // has more than one.
            var binding = specs.SingleOrDefault(s => s.ItemId == item.Id);
            // This applies only to product-based requests, because with a product id there is no
            // order and specs is empty. The requested specification version becomes an in-memory
            // binding.
            if (binding == null && request.ProductId != null && request.SpecificationVersionId != null)
            {
                // The version must belong to one of the product's variants, otherwise
                // ArgumentException is thrown, which also makes IsStale report staleness.
                var specVersion = S.ProductSpecs.Variants(request.ProductId).SelectMany(v => S.ProductSpecs.Versions(v.Id)).SingleOrDefault(v => v.Id == request.SpecificationVersionId)
                    ?? throw new ArgumentException("规格版本不属于这个产品。");
                binding = new OrderSpecification { Id = specVersion.Id, Version = specVersion.Version, ItemId = item.Id, SchemaId = specVersion.SchemaId, SchemaVersion = specVersion.SchemaVersion, Values = specVersion.Values, VariantId = specVersion.VariantId, SpecificationVersionId = specVersion.Id };
            }
            // A bound variant replaces the snapshot model with the variant name. RemoveAll runs
            // first so only one model row per item remains; Single throws if the variant has been
            // removed from the product.
            if (binding?.VariantId != null && item.ProductId != null)
            {
                var variant = S.ProductSpecs.Variants(item.ProductId).Single(v => v.Id == binding.VariantId);
                rows.RemoveAll(r => r.Key == prefix + "model");
                Add(prefix + "model", "product.model", variant.Name, MaterialConfidence.Confirmed, "Variant:" + variant.Id, "", item.Id);
            }
            var specification = line?.Specification ?? snapshot?.Value("Specifications") ?? "";
            // The specification text comes from the baseline line, then the snapshot, and is only
            // added when non-empty.
            if (specification.Length > 0) Add(prefix + "spec", "product.spec", specification, MaterialConfidence.Confirmed, source, "", item.Id);
            var material = snapshot?.Value("Material") ?? "";
            // The snapshot material is omitted when the binding has a "material" value, because
            // the spec-field loop below emits that value instead.
            if (material.Length > 0 && binding?.Values.ContainsKey("material") != true) Add(prefix + "material", "product.material", material, MaterialConfidence.Confirmed, source, "", item.Id);
            if (binding != null)
            {
                // Completeness issues are checked at the before-shipping stage, and only for order
                // bindings; synthetic product bindings get none.
                var issues = order == null ? Array.Empty<CompletenessIssue>() : S.ProductSpecs.Check(binding.Id, SpecStage.BeforeShipping).Issues;
                foreach (var specField in S.ProductSpecs.Schema(binding.SchemaId, binding.SchemaVersion).Fields)
                {
                    var value = binding.Values.GetValueOrDefault(specField.Id);
                    // Only non-empty spec values become rows; empty ones can still trigger a
                    // supplier question below.
                    if (value?.Value.Length > 0)
                    {
                        var state = value.Confidence switch
                        {
                            SpecConfidence.Confirmed => MaterialConfidence.Confirmed,
                            SpecConfidence.Temporary => MaterialConfidence.Estimated,
                            SpecConfidence.Conflict => MaterialConfidence.Conflict,
                            _ => MaterialConfidence.Pending
                        };
                        // A completeness issue marking this field as conflicting overrides the
                        // value's own confidence.
                        if (issues.Any(i => i.FieldId == specField.Id && i.Confidence == SpecConfidence.Conflict)) state = MaterialConfidence.Conflict;
                        var policyField = "spec." + binding.SchemaId + "." + specField.Id;
                        // The field id is a schema-specific policy field "spec.{schema}.{field}"
                        // when the policy defines one. Otherwise it is product.spec for
                        // customer-visible fields and internal.spec for the rest, so hidden fields
                        // only reach audiences the policy allows for internal.spec.
                        Add(prefix + "spec:" + specField.Id, policy.Fields.Any(p => p.Id == policyField) ? policyField : specField.CustomerVisible ? "product.spec" : "internal.spec", value.Value, state,
                            "Spec:" + binding.Id + ":V" + binding.Version + " / " + value.Source, value.Unit, item.Id, null, null, specField.Chinese, specField.English);
                    }
                    // Suppliers are asked about each primary, customer-visible field that is not
                    // confirmed, including fields with no value at all.
                    if (request.Audience == MaterialAudience.SUPPLIER && specField.CustomerVisible && specField.Primary && value?.Confidence != SpecConfidence.Confirmed)
                        Ask(prefix + specField.Id, "Specification", "请确认" + item.Name + "的" + specField.Chinese, "Please confirm " + english + " - " + specField.English, item.Id);
                }
            }
            var supplier = request.SupplierId == null ? null : S.Masters.Get(request.SupplierId);
            // Candidate contacts are the request contact, the supplier name and the supplier's
            // contact names, with blanks dropped.
            var contacts = new[] { request.Contact, supplier?.Name ?? "" }.Concat(supplier?.Contacts.Select(c => c.Name) ?? Array.Empty<string>()).Where(x => x.Length > 0).ToArray();
            // Supplier values must be confirmed, on the same baseline and not older than the
            // binding. The message's order context must still match the item's quantity, unit and
            // product version, and the communication item must not be void. Example: a value sent
            // when the item was 100 PCS is dropped after the item changes to 120 PCS.
            var values = order == null ? Array.Empty<CommunicationValue>() : S.Communication.Values(order.Id).Where(v => v.ProductItemId == item.Id && v.Role == MessageRole.Supplier && v.Confirmed
                && v.BaselineId == baseline?.Id && (binding == null || string.Compare(v.Utc, binding.Utc, StringComparison.Ordinal) >= 0)
                && S.SmartAssist.ForMessage(v.SourceMessage).Context.Order.Items.Any(old => old.Id == item.Id && old.Quantity == item.Quantity && old.Unit == item.Unit && old.ProductVersionId == item.ProductVersionId)
                && S.Communication.Get(v.ItemId).Status != CommunicationStatus.Void).ToArray();
            // For non-supplier audiences with no supplier chosen, the contact list is replaced.
            // Values count only if they all come from one sender; mixed senders leave no contacts,
            // so no supplier values are used.
            if (request.Audience != MaterialAudience.SUPPLIER && request.SupplierId == null)
            {
                var senders = values.Select(v => S.SmartAssist.Message(v.SourceMessage).Contact).Distinct().ToArray();
                contacts = senders.Length == 1 ? senders : Array.Empty<string>();
            }
            // Sorted ascending by ordinal timestamp, so LastOrDefault in Supplier picks the most
            // recent value.
            var communication = values.Where(v => contacts.Contains(S.SmartAssist.Message(v.SourceMessage).Contact)).OrderBy(v => v.Utc, StringComparer.Ordinal).ToArray();
            // Latest supplier value for a field as "value unit currency", with empty parts
            // omitted; for example "2.35" with currency "USD" gives "2.35 USD". Returns "" when
            // there is none.
            string Supplier(string field)
            {
                var c = communication.LastOrDefault(v => v.Field == field);
                return c is null ? "" : c.Value + (c.Unit.Length > 0 ? " " + c.Unit : "") + (c.Currency.Length > 0 ? " " + c.Currency : "");
            }
            // Latest non-superseded supply task for this item on the current baseline, limited to
            // the requested supplier when one is given.
            var task = order == null ? null : S.Fulfillment.Tasks(order.Id).LastOrDefault(t => t.Product.Id == item.Id && t.BaselineId == baseline?.Id && t.Status != SupplyStatus.Superseded
                && (request.SupplierId == null || t.SupplierId == request.SupplierId));
            // Supplier-confirmed common packings for the product and the bound variant, limited to
            // the requested supplier when given.
            var packings = item.ProductId == null ? Array.Empty<CommonPacking>() : S.ProductSpecs.Packings(item.ProductId, binding?.VariantId)
                .Where(p => p.SupplierConfirmed && (request.SupplierId == null || p.SupplierId == request.SupplierId)).ToArray();
            // Packing text priority is the baseline's order-wide packing terms (when this item has
            // a baseline line), then the binding's "packing" value, then the snapshot's Packaging,
            // then supplier communication.
            var packing = line != null ? baseline!.Terms.Packing : binding?.Values.GetValueOrDefault("packing")?.Value ?? snapshot?.Value("Packaging") ?? "";
            if (packing.Length == 0) packing = Supplier("Packing");
            if (packing.Length > 0)
            {
                var packingValue = binding?.Values.GetValueOrDefault("packing");
                // Baseline packing is Confirmed. A binding value maps Confirmed and Temporary and
                // otherwise becomes Pending. Product-only material is Confirmed, and snapshot or
                // communication packing on an order is Estimated.
                var packingState = line != null ? MaterialConfidence.Confirmed
                    : packingValue != null ? packingValue.Confidence == SpecConfidence.Confirmed ? MaterialConfidence.Confirmed : packingValue.Confidence == SpecConfidence.Temporary ? MaterialConfidence.Estimated : MaterialConfidence.Pending
                    : order == null ? MaterialConfidence.Confirmed : MaterialConfidence.Estimated;
                Add(prefix + "packing", "trade.packing", packing, packingState, source, "", item.Id);
            }
            if (request.Audience == MaterialAudience.SUPPLIER)
            {
                // The key check avoids asking about material twice when the spec loop has already
                // asked about a primary "material" field under the same key.
                if (material.Length == 0 && binding?.Values.GetValueOrDefault("material")?.Confidence != SpecConfidence.Confirmed && !rows.Any(r => r.Key == "ask:" + prefix + "material"))
                    Ask(prefix + "material", "Specification", "请确认材质 / 成分", "Please confirm material / composition", item.Id);
                // Each supplier question is skipped when the fact is already known, either from a
                // cost-confirmed or dated task or from a supplier reply for that field.
                if (task?.CostConfirmed != true && Supplier("Price").Length == 0)
                    Ask(prefix + "price", "Price", "请按以上已知条件提供单价及币种", "Please quote unit price and currency for the conditions above", item.Id);
                if (Supplier("Tax").Length == 0)
                    Ask(prefix + "tax", "Tax", "请说明报价含税或未税及费用范围", "Please state tax inclusion and the scope of charges", item.Id);
                if (Supplier("MOQ").Length == 0)
                    Ask(prefix + "moq", "MOQ", "请确认最低起订量", "Please confirm minimum order quantity", item.Id);
                if (task?.PlannedDate == null && Supplier("LeadTime").Length == 0)
                    Ask(prefix + "lead", "LeadTime", "请确认生产周期及起算条件", "Please confirm production lead time and starting conditions", item.Id);
                if (packing.Length == 0)
                    Ask(prefix + "packing", "Packing", "请确认标准包装、每包 / 每箱数量", "Please confirm packing and quantity per bag / case", item.Id);
                // The weight question is skipped when the spec weight is confirmed, when the
                // supplier reported a weight, or when the snapshot has a Weight.
                if (binding?.Values.GetValueOrDefault("weight")?.Confidence != SpecConfidence.Confirmed && Supplier("Weight").Length == 0 && !(snapshot?.Value("Weight").Length > 0))
                    Ask(prefix + "weight", "Weight", "请确认单件及包装净重 / 毛重和单位", "Please confirm unit and package net / gross weight with units", item.Id);
                // All returns true for an empty list, so dimensions are asked when there are no
                // confirmed packings, or when none has all three measurements.
                if (Supplier("Dimensions").Length == 0 && packings.All(p => !p.Length.HasValue || !p.Width.HasValue || !p.Height.HasValue))
                    Ask(prefix + "dimensions", "Dimensions", "请确认包装外尺寸及单位", "Please confirm outer packing dimensions and units", item.Id);
            }
            // Without real packages, shipping audiences get estimated cargo data from common
            // packing and supplier replies instead.
            if (shipping && packages.Length == 0)
            {
                // Common packing is used only when exactly one matches; with several it is
                // ambiguous and none is used.
                if (packings.Length == 1)
                {
                    var common = packings[0];
                    var commonSource = "CommonPacking:" + common.Id + ":V" + common.Version;
                    Add(prefix + "packtype", "cargo.type", common.Type, MaterialConfidence.Estimated, commonSource, "", item.Id);
                    if (common.PerCase.HasValue) Add(prefix + "percase", "trade.packing", N(common.PerCase), MaterialConfidence.Estimated, commonSource, common.QuantityUnit + " / case", item.Id);
                    if (common.Length.HasValue && common.Width.HasValue && common.Height.HasValue)
                        Add(prefix + "dimensions", "cargo.dimensions", N(common.Length) + " × " + N(common.Width) + " × " + N(common.Height), MaterialConfidence.Estimated, commonSource, common.DimensionUnit, item.Id);
                    if (common.NetWeight.HasValue) Add(prefix + "net", "cargo.net", N(common.NetWeight), MaterialConfidence.Estimated, commonSource, common.WeightUnit + " / package", item.Id);
                    if (common.GrossWeight.HasValue) Add(prefix + "gross", "cargo.gross", N(common.GrossWeight), MaterialConfidence.Estimated, commonSource, common.WeightUnit + " / package", item.Id);
                }
                foreach (var askField in new[] { "Weight", "Dimensions", "Packing" })
                {
                    // Fields the supplier never answered are skipped, so the Last call below
                    // always finds a match.
                    if (Supplier(askField).Length == 0) continue;
                    var latest = communication.Last(v => v.Field == askField);
                    // A weight is treated as gross weight per package only when the communication
                    // item's reason starts with one of the listed labels followed by a colon;
                    // other weights go to cargo.weightinfo.
                    var target = askField == "Weight"
                        ? Regex.IsMatch(S.Communication.Get(latest.ItemId).Reason, "(?i)^(每箱毛重|包装毛重|Gross weight per package)\\s*[:：]") ? "cargo.gross" : "cargo.weightinfo"
                        : askField == "Dimensions" ? "cargo.dimensions" : "trade.packing";
                    Add(prefix + "supplier:" + askField, target, Supplier(askField), MaterialConfidence.Estimated, "CommunicationValue:" + latest.Id + " / Message:" + latest.SourceMessage, "", item.Id);
                }
                // Rows were filtered by policy, so a dimension or gross field the policy hides
                // also counts as missing and triggers this question.
                if (!rows.Any(r => r.ItemId == item.Id && r.Field == "cargo.dimensions") || !rows.Any(r => r.ItemId == item.Id && r.Field == "cargo.gross"))
                    Ask(prefix + "missingpack", "Packing", "当前还缺厂家包装数据：请先向厂家确认重量、箱规和每箱数量", "Supplier packing data is missing: ask the supplier for weights, dimensions and quantities per package", item.Id);
            }
            // The price comes only from a baseline line. The amount multiplies the quantity used
            // above, which is the packed quantity for customs, for example 120 × 2.5 = 300. A null
            // quantity gives a null amount, shown as "" and Pending.
            if (line != null && request.Audience is MaterialAudience.CUSTOMER or MaterialAudience.CUSTOMS or MaterialAudience.INTERNAL)
            {
                Add(prefix + "price", "trade.price", N(line.UnitPrice), MaterialConfidence.Confirmed, source, baseline!.Terms.Currency, item.Id);
                var amount = quantity * line.UnitPrice;
                Add(prefix + "amount", "trade.amount", N(amount), amount == null ? MaterialConfidence.Pending : MaterialConfidence.Confirmed, source, baseline.Terms.Currency, item.Id);
            }
            // Internal-only rows for supplier, purchase cost and notes carry no item id, unlike
            // the other item rows.
            if (request.Audience == MaterialAudience.INTERNAL)
            {
                if (task != null)
                {
                    Add(prefix + "supplier", "internal.supplier", task.SupplierSnapshot?.Name ?? "", MaterialConfidence.Confirmed, "SupplyTask:" + task.Id);
                    Add(prefix + "purchase", "internal.purchase", N(task.UnitCost), task.CostConfirmed ? MaterialConfidence.Confirmed : MaterialConfidence.Estimated, "SupplyTask:" + task.Id, task.Currency);
                }
                Add(prefix + "notes", "internal.notes", snapshot?.Value("Notes") ?? "", MaterialConfidence.Confirmed, source);
            }
            // An attachment is included only with a grant for this exact audience. Its current
            // bytes must hash to the granted value, so a changed file throws until it is approved
            // again through AllowAttachment.
            foreach (var attachmentId in snapshot?.Attachments ?? Array.Empty<string>())
            {
                var grant = S.Db.Query("SELECT data_json FROM material_attachments WHERE id=$i AND audience=$a", r => OrderService.Decode<MaterialAttachmentGrant>(r.GetString(0)), ("$i", attachmentId), ("$a", request.Audience.ToString())).SingleOrDefault();
                if (grant == null) continue;
                var (fileName, bytes) = S.Masters.ReadAttachment(attachmentId);
                if (Hash(bytes) != grant.Sha256) throw new InvalidDataException("附件审核Hash失效。");
                Add(prefix + "attachment:" + attachmentId, "attachment", fileName, MaterialConfidence.Confirmed, "Attachment:" + attachmentId, "", null, null, attachmentId);
            }
        }
        // Before a baseline exists, customer and internal material fall back to the first quote in
        // list order that is sent or accepted and not flagged for recheck.
        if (baseline == null && order != null && request.Audience is MaterialAudience.CUSTOMER or MaterialAudience.INTERNAL)
        {
            var quote = S.Pricing.Quotes(order.Id).FirstOrDefault(q => !q.NeedsRecheck && q.Status is QuoteStatus.SENT or QuoteStatus.ACCEPTED);
            if (quote != null)
            {
                var quoteSource = "Quote:" + quote.Version.Id;
                foreach (var (quoteLine, index) in quote.Version.Customer.Lines.Select((l, i) => (l, i)))
                {
                    // Customer lines and internal input products are paired by position, which
                    // needs both lists in the same order.
                    var itemId = quote.Version.Internal.Input.Products[index].ItemId;
                    Add("quoteprice:" + itemId, "trade.price", N(quoteLine.UnitPrice), MaterialConfidence.Confirmed, quoteSource, quote.Version.Customer.Currency, itemId, null, null, quoteLine.ProductName + " · 销售单价", quoteLine.EnglishName + " - Sales unit price");
                }
                Add("quotetotal", "trade.amount", N(quote.Version.Customer.Total), MaterialConfidence.Confirmed, quoteSource, quote.Version.Customer.Currency, null, null, null, "报价总额", "Quotation total");
                Add("quoteterm", "trade.term", quote.Version.Customer.TradeTerm + " " + quote.Version.Customer.NamedPlace + ", " + quote.Version.Customer.TradeEdition, MaterialConfidence.Confirmed, quoteSource);
                if (quote.Version.Customer.ValidUntil is { } validUntil)
                    Add("quotevalidity", "trade.validity", validUntil.ToString("yyyy-MM-dd"), MaterialConfidence.Confirmed, quoteSource);
            }
        }
        if (baseline != null)
        {
            var baselineSource = "Baseline:" + baseline.Id;
            // Baseline trade terms are added only when non-empty; the term text always appends the
            // fixed Incoterms edition instead of a stored one.
            foreach (var (field, value) in new[] { ("trade.delivery", baseline.Terms.Delivery), ("trade.quality", baseline.Terms.Quality), ("trade.place", baseline.Terms.NamedPlace), ("trade.term", baseline.Terms.TradeTerm + " " + baseline.Terms.NamedPlace + ", Incoterms® 2020") })
                if (value.Length > 0) Add(field, field, value, MaterialConfidence.Confirmed, baselineSource);
        }
        if (shipping)
        {
            // Cargo rows use the same source and state rules as the packed quantities above, with
            // one type, count and size row per package plus totals in KG and M³.
            if (packages.Length != 0)
            {
                var cargoSource = shipment != null ? "Shipment:" + shipment.Id + ":V" + shipment.Version : "Cargo:" + cargo!.Id;
                var cargoState = shipment != null && actual == null ? MaterialConfidence.Estimated : MaterialConfidence.Confirmed;
                if (baseline != null && (shipment?.BaselineId ?? cargo?.BaselineId) != baseline.Id) cargoState = MaterialConfidence.Conflict;
                foreach (var package in packages)
                {
                    var key = "pack:" + package.Id;
                    Add(key + "type", "cargo.type", package.Type, cargoState, cargoSource);
                    Add(key + "count", "cargo.count", package.Count.ToString(CultureInfo.InvariantCulture), cargoState, cargoSource);
                    Add(key + "size", "cargo.dimensions", N(package.Length) + " × " + N(package.Width) + " × " + N(package.Height), cargoState, cargoSource, package.LengthUnit);
                }
                // The null-forgiving access on totals is sound because totals is only null when
                // packages is empty.
                Add("total:count", "cargo.count", totals!.Packages.ToString(CultureInfo.InvariantCulture), cargoState, cargoSource);
                Add("total:net", "cargo.net", N(totals.NetKg), cargoState, cargoSource, "KG");
                Add("total:gross", "cargo.gross", N(totals.GrossKg), cargoState, cargoSource, "KG");
                Add("total:cbm", "cargo.cbm", N(totals.Cbm), cargoState, cargoSource, "M³");
            }
            // Transport rows come from the shipment plan, with the actual loading place taking
            // precedence over the planned origin. Mode and container are Pending while the
            // shipment status is still the default.
            if (shipment != null)
            {
                var shipmentSource = "Shipment:" + shipment.Id + ":V" + shipment.Version;
                var origin = actual?.LoadingPlace ?? shipment.Plan.Origin;
                Add("transport:origin", "cargo.origin", origin, string.IsNullOrWhiteSpace(origin) ? MaterialConfidence.Pending : MaterialConfidence.Confirmed, shipmentSource);
                Add("transport:destination", "cargo.destination", shipment.Plan.Destination, shipment.Plan.Destination.Length == 0 ? MaterialConfidence.Pending : MaterialConfidence.Confirmed, shipmentSource);
                Add("transport:mode", "cargo.mode", shipment.Plan.Mode.ToString(), shipment.Status == default ? MaterialConfidence.Pending : MaterialConfidence.Confirmed, shipmentSource);
                if (shipment.Plan.LoadingDate is { } ready)
                    Add("transport:ready", "cargo.ready", ready.ToString("yyyy-MM-dd"), MaterialConfidence.Estimated, shipmentSource);
                if (shipment.Plan.ContainerType.Length > 0)
                    Add("transport:container", "cargo.container", shipment.Plan.ContainerType, shipment.Status == default ? MaterialConfidence.Pending : MaterialConfidence.Confirmed, shipmentSource);
            }
            else if (order != null)
                Add("transport:destination", "cargo.destination", order.Country, order.Country.Length == 0 ? MaterialConfidence.Pending : MaterialConfidence.Confirmed, "Order:" + order.Id);
        }
        if (request.Audience == MaterialAudience.CUSTOMS && order != null)
        {
            // A customs clearance is looked up only for the requested shipment; with none, a
            // single verification question replaces all customs rows.
            var clearance = request.ShipmentId == null ? null : S.Customs.List(order.Id).SingleOrDefault(c => c.ShipmentId == request.ShipmentId);
            if (clearance == null)
                Ask("customsprofile", "HS", "请由报关人员核实本批商品编码和申报资料", "Please have a customs professional verify commodity codes and declaration data");
            else
                foreach (var p in clearance.Products)
                {
                    var customsSource = "Customs:" + clearance.Id + ":V" + clearance.Version;
                    // A stale clearance is Conflict; otherwise each product line follows its
                    // evidence confidence.
                    var state = S.Customs.Stale(clearance) ? MaterialConfidence.Conflict : p.Confidence == EvidenceConfidence.Confirmed ? MaterialConfidence.Confirmed : MaterialConfidence.Pending;
                    var line = items.SingleOrDefault(i => i.Id == p.LineId);
                    // The expected quantity is the packed quantity when packages exist, otherwise
                    // the ordered quantity.
                    decimal? expected = quantities != null ? quantities.GetValueOrDefault(p.LineId) : line?.Quantity;
                    // Conflict when quantity or unit disagree, or when the declared amount is not
                    // quantity × price rounded with the baseline's currency digits and mode
                    // (AwayFromZero by default). Example: 3 × 1.005 = 3.015 rounds to 3.02, so a
                    // declared 3.01 is Conflict.
                    if ((expected.HasValue && expected != p.Quantity) || (line != null && line.Unit != p.Unit)
                        || p.Amount != decimal.Round(p.Quantity * p.UnitPrice, S.Baselines.Get(clearance.BaselineId).Data.CurrencyDigits, S.Baselines.Get(clearance.BaselineId).Data.Terms.Precision?.Rounding.Mode ?? MidpointRounding.AwayFromZero))
                        state = MaterialConfidence.Conflict;
                    // Earlier product and trade rows for this line are removed so the customs
                    // declaration data fully replaces them.
                    rows.RemoveAll(r => r.ItemId == p.LineId && r.Field is "product.name" or "product.spec" or "trade.amount" or "product.model" or "product.quantity" or "product.material" or "trade.price");
                    Add("customs:" + p.LineId + ":name", "product.name", en ? p.EnglishName : request.Language == "bi" ? p.ChineseName + " / " + p.EnglishName : p.ChineseName, state, customsSource, "", p.LineId);
                    Add("customs:" + p.LineId + ":model", "product.model", p.Model, state, customsSource, "", p.LineId);
                    Add("customs:" + p.LineId + ":spec", "product.spec", p.Specification, state, customsSource, "", p.LineId);
                    Add("customs:" + p.LineId + ":material", "product.material", p.Material, state, customsSource, "", p.LineId);
                    Add("customs:" + p.LineId + ":quantity", "product.quantity", N(p.Quantity), state, customsSource, p.Unit, p.LineId);
                    Add("customs:" + p.LineId + ":price", "trade.price", N(p.UnitPrice), state, customsSource, p.Currency, p.LineId);
                    Add("customs:" + p.LineId + ":amount", "trade.amount", N(p.Amount), state, customsSource, p.Currency, p.LineId);
                    Add("customs:" + p.LineId + ":usage", "product.usage", p.Usage, state, customsSource);
                    Add("customs:" + p.LineId + ":origin", "customs.origin", p.Origin, state, customsSource);
                    var hs = p.Hs;
                    // Any line conflict carries over to the HS code; otherwise the code is
                    // Confirmed only after user or professional confirmation.
                    var hsState = state == MaterialConfidence.Conflict ? state
                        : hs?.Status is HsConfirmation.UserConfirmed or HsConfirmation.ProfessionalConfirmed ? MaterialConfidence.Confirmed : MaterialConfidence.Pending;
                    // The HS source also names the evidence source and query date when an HS entry
                    // exists.
                    Add("customs:" + p.LineId + ":hs", "customs.hs", hs?.Code ?? "", hsState, customsSource + (hs == null ? "" : " / " + hs.Evidence.SourceId + " / " + hs.Evidence.QueryDate));
                }
        }
        // Internal material lists expected profit for every quote of the order, whatever its
        // status.
        if (request.Audience == MaterialAudience.INTERNAL && order != null)
            foreach (var quote in S.Pricing.Quotes(order.Id))
                Add("quote:" + quote.Version.Id, "internal.profit", N(quote.Version.Internal.Result.Profit), MaterialConfidence.Estimated, "Quote:" + quote.Version.Id, quote.Version.Customer.Currency, null, null, null,
                    "报价 V" + quote.Version.Version + " 预计利润", "Quote V" + quote.Version.Version + " expected profit");
        // For logistics, a freight packing plan replaces cargo rows and packing, dimension and
        // weight questions for the items it covers. This happens only when there are no real
        // shipment or cargo packages.
        if (request.Audience == MaterialAudience.LOGISTICS && order != null && packages.Length == 0 && S.Freight.Packings(order.Id).Length != 0)
        {
            var packingRows = S.Freight.PackingRows(order.Id, request.Language);
            var ids = packingRows.Select(r => r.ItemId).ToHashSet();
            rows.RemoveAll(r => ids.Contains(r.ItemId) && (r.Field.StartsWith("cargo.") || (r.Key.StartsWith("ask:") && r.AskField is "Packing" or "Dimensions" or "Weight")));
            rows.AddRange(packingRows);
            // Issue rows are keyed by the running row count to stay unique; issues marked with the
            // red circle become Conflict.
            foreach (var issue in S.Freight.PackingIssues(order.Id))
                rows.Add(new MaterialRow("packing-issue:" + rows.Count, "question", "厂家包装待确认", "Supplier packing confirmation", issue, issue.Contains("🔴") ? MaterialConfidence.Conflict : MaterialConfidence.Pending, "Packaging check", "", null, null, null));
        }
        return rows.ToArray();
    }
    /// <summary>
    /// Starts a supplier packing confirmation from a logistics material. The result is a new
    /// Chinese supplier material linked through ParentMaterialId, with the contact cleared; it is
    /// not a new version of the source and always uses the default policy.
    /// </summary>
    public BusinessMaterial PrepareSupplierPacking(string sourceId)
    {
        var source = Read(sourceId);
        if (source.Request.Audience != MaterialAudience.LOGISTICS) throw new ArgumentException("请从货代资料返回厂家包装确认。");
        return Create(source.Request with { Audience = MaterialAudience.SUPPLIER, Language = "zh", Contact = "", ParentMaterialId = sourceId }, null, PolicyVersion);
    }
    /// <summary>
    /// Seeds the default policy from the embedded JSON resource; INSERT OR IGNORE leaves an already
    /// stored row for that version unchanged.
    /// </summary>
    internal void Initialize()
    {
        using var r = new StreamReader(typeof(MaterialService).Assembly.GetManifestResourceStream("TradeAssistant.Core.Materials.audience-v1.json")!);
        var data = r.ReadToEnd();
        S.Db.Write(() => { S.Db.Execute("INSERT OR IGNORE INTO material_policies VALUES($v,$j)", ("$v", PolicyVersion), ("$j", data)); return 0; });
    }
    /// <summary>
    /// Loads a stored policy by version and throws ArgumentException when it is absent, so IsStale
    /// counts a missing policy as stale.
    /// </summary>
    public AudiencePolicy Policy(string version = PolicyVersion)
    {
        lock (S.Gate) { S.Auth.Require(Permission.ReadEnterprise);
        return S.Db.Query("SELECT data_json FROM material_policies WHERE version=$v", r => OrderService.Decode<AudiencePolicy>(r.GetString(0)), ("$v", version)).SingleOrDefault()
        ?? throw new ArgumentException("资料策略版本不存在。"); }
    }
    /// <summary>
    /// A policy needs a version, a template version, at least one field, unique field ids, and a
    /// non-empty list of defined audiences on each field. Internal-only fields and fields named
    /// "internal." may list only INTERNAL.
    /// </summary>
    public void RegisterPolicy(AudiencePolicy policy)
    {
        lock (S.Gate) {
            var actor = S.Auth.Require(Permission.EditEnterprise);
            if (string.IsNullOrWhiteSpace(policy.Version) || string.IsNullOrWhiteSpace(policy.TemplateVersion) || policy.Fields.Length == 0
                || policy.Fields.Select(f => f.Id).Distinct().Count() != policy.Fields.Length
                || policy.Fields.Any(f => f.Allowed.Length == 0 || f.Allowed.Any(a => !Enum.IsDefined(a)) || ((f.InternalOnly || f.Id.StartsWith("internal.")) && f.Allowed.Any(a => a != MaterialAudience.INTERNAL))))
                throw new ArgumentException("策略字段和内部权限不合法。");
            S.Db.Write(() => { S.Db.Execute("INSERT INTO material_policies VALUES($v,$j)", ("$v", policy.Version), ("$j", OrderService.Json(policy))); S.Audit.Append(actor, "新增对象资料策略", policy.Version, null, policy); return 0; });
        }
    }
    /// <summary>
    /// Loads a material by id, throwing ArgumentException when no record matches.
    /// </summary>
    public BusinessMaterial Read(string id) { lock (S.Gate) { S.Auth.Require(Permission.ReadEnterprise);
        return S.Db.Query("SELECT data_json FROM business_materials WHERE id=$i", r => OrderService.Decode<BusinessMaterial>(r.GetString(0)), ("$i", id)).SingleOrDefault()
        ?? throw new ArgumentException("资料不存在。"); } }
    /// <summary>
    /// Events in insertion order, taken from the table's rowid.
    /// </summary>
    public MaterialEvent[] Events(string id)
    {
        lock (S.Gate) { S.Auth.Require(Permission.ReadEnterprise);
        return S.Db.Query("SELECT data_json FROM material_events WHERE material_id=$i ORDER BY rowid", r => OrderService.Decode<MaterialEvent>(r.GetString(0)), ("$i", id)).ToArray(); }
    }
    /// <summary>
    /// Records each event kind at most once per material: a repeat returns the existing event
    /// without writing or auditing again. The insert runs without its own transaction, so callers
    /// wrap it in S.Db.Write.
    /// </summary>
    MaterialEvent Event(string id, string kind, UserInfo actor, string recipient = "", string contact = "", string reference = "")
    {
        var existing = Events(id).SingleOrDefault(e => e.Kind == kind);
        if (existing is not null) return existing;
        var e = new MaterialEvent(Id(), id, kind, Now, actor.Id, recipient, contact, reference);
        S.Db.Execute("INSERT INTO material_events VALUES($i,$m,$k,$j)", ("$i", e.Id), ("$m", id), ("$k", kind), ("$j", OrderService.Json(e)));
        S.Audit.Append(actor, "业务资料" + kind, id, null, e);
        return e;
    }
    /// <summary>
    /// Latest language preference for an entity and contact; contact "" is the entity-wide default.
    /// </summary>
    public PartyLanguage? Language(string entity, string contact = "") { lock (S.Gate) { S.Auth.Require(Permission.ReadEnterprise);
        return S.Db.Query("SELECT data_json FROM material_languages WHERE entity=$e AND contact=$c ORDER BY version DESC LIMIT 1", r => OrderService.Decode<PartyLanguage>(r.GetString(0)), ("$e", entity), ("$c", contact)).SingleOrDefault(); } }
    /// <summary>
    /// Uses optimistic versioning: expected must equal the stored version, or 0 when none exists.
    /// For example, the first save passes 0 and stores version 1. Language codes are a letter
    /// followed by 1–19 letters, digits or hyphens, such as "zh" or "en-US".
    /// </summary>
    public PartyLanguage SaveLanguage(string entity, string contact, string communication, string documents, int expected)
    {
        lock (S.Gate) {
            var actor = S.Auth.Require(Permission.EditMasterData);
            if (string.IsNullOrWhiteSpace(entity) || new[] { communication, documents }.Any(x => !Regex.IsMatch(x, "^[A-Za-z][A-Za-z0-9-]{1,19}$"))) throw new ArgumentException("请提供联系人及有效语言代码。");
            var old = Language(entity, contact);
            if ((old?.Version ?? 0) != expected) throw new InvalidOperationException("语言偏好已变化。");
            var next = new PartyLanguage(entity, contact, communication, documents, expected + 1, actor.Id, Now);
            return S.Db.Write(() => { S.Db.Execute("INSERT INTO material_languages VALUES($e,$c,$v,$j)", ("$e", entity), ("$c", contact), ("$v", next.Version), ("$j", OrderService.Json(next))); S.Audit.Append(actor, "保存资料默认语言", entity, old, next); return next; });
        }
    }
    public string SuggestLanguage(MaterialRequest request)
    {
        lock (S.Gate) {
            S.Auth.Require(Permission.ReadEnterprise);
            // The preference belongs to the supplier, or else the order's customer; logistics and
            // customs look it up by the contact itself.
            var target = request.SupplierId ?? (request.OrderId == null ? null : S.Orders.Get(request.OrderId).CustomerId);
            if (request.Audience is MaterialAudience.LOGISTICS or MaterialAudience.CUSTOMS) target = request.Contact;
            // Lookup order is the contact-specific preference, then the entity default, then the
            // master record's DocumentLanguage, and finally "en" for customers and "zh" for
            // everyone else.
            var saved = target == null ? null : (Language(target, request.Contact) ?? Language(target))?.Documents;
            saved ??= target == null ? null : S.Masters.Get(target)?.Value("DocumentLanguage");
            return !string.IsNullOrEmpty(saved) ? saved : request.Audience == MaterialAudience.CUSTOMER ? "en" : "zh";
        }
    }
    /// <summary>
    /// Checks the permission, the audience, and that the language is one of zh, en or bi. Exactly
    /// one of order or product must be set, and the shipment, supplier and parent material must
    /// match that source.
    /// </summary>
    void ValidateRequest(MaterialRequest r)
    {
        S.Auth.Require(Permission.ReadEnterprise);
        if (!Enum.IsDefined(r.Audience) || r.Language is not ("zh" or "en" or "bi")) throw new ArgumentException("当前输出支持中文、英文和中英双语；其他语言偏好已预留，请选择本次输出语言。");
        if ((r.OrderId == null) == (r.ProductId == null)) throw new ArgumentException("请选择订单或产品资料来源。");
        if (r.OrderId != null) S.Orders.Get(r.OrderId);
        if (r.ProductId != null && S.Masters.Get(r.ProductId)?.Kind != "product") throw new ArgumentException("产品来源不存在。");
        if (r.ShipmentId != null && (r.OrderId == null || S.Shipments.Get(r.ShipmentId).OrderId != r.OrderId)) throw new ArgumentException("Shipment不属于本订单。");
        if (r.SupplierId != null && S.Masters.Get(r.SupplierId)?.Kind != "supplier") throw new ArgumentException("供应商来源无效。");
        if (r.ParentMaterialId != null && (Read(r.ParentMaterialId).Request.OrderId != r.OrderId || Read(r.ParentMaterialId).Request.ProductId != r.ProductId)) throw new ArgumentException("原资料不属于这个订单。");
    }
    /// <summary>
    /// Values that MaterialSafety checks rows against: each supplier's name, phone and email, those
    /// of its contacts, and every stored bank account number.
    /// </summary>
    IEnumerable<string> Sensitive() => S.Masters.Search("supplier", "").SelectMany(s => new[] { s.Name, s.Value("Phone"), s.Value("Email") }.Concat(s.Contacts.SelectMany(c => new[] { c.Name, c.Phone, c.Email }))).Concat(
        S.Db.Query("SELECT account_number FROM bank_accounts", r => r.GetString(0)));
    /// <summary>
    /// Checks the rows against the policy and sensitive values. For non-internal audiences, the
    /// contents of each .txt attachment are also checked as if they were a row's value.
    /// </summary>
    public void Validate(BusinessMaterial m)
    {
        lock (S.Gate) {
            S.Auth.Require(Permission.ReadEnterprise);
            MaterialSafety.Validate(m.Request.Audience, m.Rows, Policy(m.PolicyVersion), Sensitive());
            foreach (var row in m.Rows.Where(r => r.AttachmentId != null))
            {
                var (name, bytes) = S.Masters.ReadAttachment(row.AttachmentId!);
                if (m.Request.Audience != MaterialAudience.INTERNAL && Path.GetExtension(name).Equals(".txt", StringComparison.OrdinalIgnoreCase))
                    MaterialSafety.Validate(m.Request.Audience, [row with { Value = System.Text.Encoding.UTF8.GetString(bytes) }], Policy(m.PolicyVersion), Sensitive());
            }
        }
    }
    /// <summary>
    /// The steps run in a fixed order. A missing language is filled in before validation. Logistics
    /// material is blocked while supplier packing conflicts or has changed. A previousId creates
    /// the next version in the same family and must keep the same order, product and audience. The
    /// rows are then projected, checked and fingerprinted, and stored with an audit entry in one
    /// write.
    /// </summary>
    public BusinessMaterial Create(MaterialRequest request, string? previousId = null, string policyVersion = PolicyVersion)
    {
        lock (S.Gate) {
            var actor = S.Auth.Require(Permission.EditOrders);
            request = request with { Language = request.Language.Length == 0 ? SuggestLanguage(request) : request.Language };
            ValidateRequest(request);
            if (request.Audience == MaterialAudience.LOGISTICS && request.OrderId != null && S.Freight.Packings(request.OrderId).Length != 0
                && S.Freight.PackingIssues(request.OrderId).Any(i => i.Contains("🔴") || i.Contains("已变化")))
                throw new ArgumentException("厂家包装与当前要求冲突或已变化，请先确认厂家包装后再生成物流资料。");
            var prior = previousId == null ? null : Read(previousId);
            if (prior != null && (prior.Request.OrderId != request.OrderId || prior.Request.ProductId != request.ProductId || prior.Request.Audience != request.Audience)) throw new ArgumentException("新版资料必须保持同一来源与对象。");
            var policy = Policy(policyVersion);
            var rows = Project(request, policy);
            MaterialSafety.Validate(request.Audience, rows, policy, Sensitive());
            var family = prior?.FamilyId ?? Id();
            // The cast unboxes the integer that SQLite returns for MAX(version), so existing
            // versions 1–3 make this 4.
            var version = prior == null ? 1 : (int)(long)S.Db.Scalar("SELECT MAX(version) FROM business_materials WHERE family_id=$f", ("$f", family))! + 1;
            var currentNode = request.OrderId == null ? "needs" : S.Orders.Recommend(request.OrderId).Node?.Definition.NodeId ?? "needs";
            var purpose = Purpose(request, currentNode);
            var material = new BusinessMaterial(Id(), family, version, request, purpose, currentNode, policy.Version, policy.TemplateVersion, rows, Fingerprint(rows), actor.Id, Now, Version);
            Validate(material);
            return S.Db.Write(() => { S.Db.Execute("INSERT INTO business_materials VALUES($i,$f,$v,$o,$p,$j)",
                ("$i", material.Id), ("$f", family), ("$v", version), ("$o", (object?)request.OrderId ?? DBNull.Value), ("$p", (object?)request.ProductId ?? DBNull.Value), ("$j", OrderService.Json(material)));
                S.Audit.Append(actor, "生成对象化资料", material.Id, null, material); return material; });
        }
    }
    /// <summary>
    /// The hash covers key, field, value, unit, confidence and attachment id only, so changes that
    /// affect just labels or sources do not make a material stale.
    /// </summary>
    static string Fingerprint(MaterialRow[] rows) => Hash(System.Text.Encoding.UTF8.GetBytes(OrderService.Json(rows.Select(r => new { r.Key, r.Field, r.Value, r.Unit, r.Confidence, r.AttachmentId }).ToArray())));
    /// <summary>
    /// Re-projects the stored request under its stored policy and compares fingerprints. A
    /// projection failure such as an unknown spec version, an unreadable attachment or a hash
    /// mismatch also counts as stale.
    /// </summary>
    public bool IsStale(BusinessMaterial m) { lock (S.Gate) { try { return m.Fingerprint != Fingerprint(Project(m.Request, Policy(m.PolicyVersion)));} catch (ArgumentException) { return true; } catch (IOException) { return true; } catch (InvalidDataException) { return true; } } }
    public MaterialView Get(string id)
    {
        // The warning names the recipient of the SENT event when the stale material was already
        // sent.
        lock (S.Gate) { var data = Read(id); var events = Events(id); var stale = IsStale(data); var sent = events.Any(e => e.Kind == "SENT");
            return new(data, sent, stale, stale ? sent ? "你之前发送给" + events.Single(e => e.Kind == "SENT").Recipient + "的资料基于旧数据，需要重新生成。" : "资料基于旧数据，请重新生成。" : "", events);
        }
    }
    public MaterialView[] List(string? order = null, string? product = null)
    {
        List<string> ids; UserInfo actor;
        // Ids come newest first, with null filters matching everything. All are synced inside one
        // write before each is loaded through Get.
        lock (S.Gate) { actor = S.Auth.Require(Permission.ReadEnterprise); ids = S.Db.Query("SELECT id FROM business_materials WHERE ($o IS NULL OR order_id=$o) AND ($p IS NULL OR product_id=$p) ORDER BY rowid DESC", r => r.GetString(0), ("$o", (object?)order ?? DBNull.Value), ("$p", (object?)product ?? DBNull.Value)); S.Db.Write(() => { foreach (var id in ids) Sync(id, actor); return 0; }); return ids.Select(Get).ToArray(); }
    }
    void Sync(string id, UserInfo actor)
    {
        var view = Get(id);
        if (!view.Sent || !view.Stale || view.Events.Any(e => e.Kind == "STALE")) return;
        Event(id, "STALE", actor);
        if (view.Data.Request.OrderId is { } order && S.Orders.Get(order).Status is not (OrderStatus.Completed or OrderStatus.Cancelled))
            S.Orders.AssistTodo(order, view.Data.Node, "material-stale:" + id, "重新核对已发送资料", view.Warning, MessageRole.Other, false, view.Data.Node, actor);
    }
    /// <summary>
    /// Syncs every material of an order; it takes neither S.Gate nor S.Db.Write itself.
    /// </summary>
    internal void SyncOrder(string order, UserInfo actor)
    {
        foreach (var id in S.Db.Query("SELECT id FROM business_materials WHERE order_id=$o", r => r.GetString(0), ("$o", order))) Sync(id, actor);
    }
    /// <summary>
    /// Validates the stored material again before rendering; previewing records no event.
    /// </summary>
    public string PreviewText(string id) { lock (S.Gate) { var d = Read(id); Validate(d); return MaterialText.Render(d, Policy(d.PolicyVersion)); } }
    /// <summary>
    /// Copying renders like a preview but also records a COPIED event, once per material.
    /// </summary>
    public string CopyText(string id) { lock (S.Gate) { var d = Read(id); Validate(d); var text = MaterialText.Render(d, Policy(d.PolicyVersion));
        S.Db.Write(() => { Event(id, "COPIED", S.Auth.Require(Permission.ReadEnterprise)); return 0; }); return text; } }
    /// <summary>
    /// Requires explicit confirmation with a recipient and contact. Repeating the call with the
    /// same recipient and contact returns the existing SENT event, while a different pair throws.
    /// Stale material cannot be sent.
    /// </summary>
    public MaterialEvent MarkSent(string id, string recipient, string contact, bool confirmed)
    {
        lock (S.Gate) { var actor = S.Auth.Require(Permission.EditOrders); var m = Read(id);
            if (!confirmed || string.IsNullOrWhiteSpace(recipient) || string.IsNullOrWhiteSpace(contact)) throw new ArgumentException("请明确确认实际发送对象和联系人。");
            var existing = Events(id).SingleOrDefault(e => e.Kind == "SENT");
            if (existing is not null) return existing.Recipient == recipient && existing.Contact == contact ? existing : throw new InvalidOperationException("该资料已有发送记录，新对象请另生成资料。");
            if (IsStale(m)) throw new InvalidOperationException("旧资料已过期，请重新生成后发送。");
            Validate(m);
            return S.Db.Write(() => { var links = new List<string>(); MessageRole role;
            // Only order-based material produces questions; INTERNAL and CUSTOMER audiences both
            // map to the customer role.
            if (m.Request.OrderId is { } order) { role = m.Request.Audience switch {
                MaterialAudience.SUPPLIER => MessageRole.Supplier,
                MaterialAudience.LOGISTICS => MessageRole.Logistics,
                MaterialAudience.CUSTOMS => MessageRole.Customs,
                _ => MessageRole.Customer
            };
            foreach (var missing in m.Rows.Where(r => r.AskField != null).Chunk(20))
            {
                var questions = missing.Select(row => { var qid = Id(); var q = MaterialText.Label(row, m.Request.Language) + ": " + row.Value;
                    var todo = S.Orders.AssistTodo(order, m.Node, "question:" + qid, q, "等待对方回答这一项资料。", role, true, SmartParser.Latest(row.AskField), actor);
                    return new AssistQuestion(qid, row.AskField!, q, todo.Id, SmartParser.Latest(row.AskField), null); }).ToArray();
                var set = new QuestionSet(Id(), order, m.Request.ShipmentId, role, contact, m.Node, questions, actor.Id, Now, null);
                S.Db.Execute("INSERT INTO assist_questions VALUES($i,$o,$j)", ("$i", set.Id), ("$o", order), ("$j", OrderService.Json(set))); links.Add(set.Id);
            }
            }
            // The SENT event stores the ids of the question sets as JSON, and an empty list for
            // product-based material.
            return Event(id, "SENT", actor, recipient, contact, OrderService.Json(links)); });
        }
    }
    /// <summary>
    /// The first export renders, stores the pdf and xlsx under the material's folder, and records
    /// their hashes in the EXPORTED event. Later exports reread those files and verify their hashes
    /// instead of rendering again, so the output stays fixed.
    /// </summary>
    public DocumentOutput[] Export(string id, IMaterialExporter exporter)
    {
        lock (S.Gate) { var m = Read(id); Validate(m); var old = Events(id).SingleOrDefault(e => e.Kind == "EXPORTED");
            if (old != null) return OrderService.Decode<MaterialFile[]>(old.Reference).Select(f => { var bytes=File.ReadAllBytes(Path.Combine(S.Paths.Store, f.RelativePath)); if (Hash(bytes)!=f.Sha256) throw new InvalidDataException("资料文件Hash不符，请从备份恢复原文件。"); return new DocumentOutput(f.Extension,bytes); }).ToArray();
            var outputs = exporter.Render(m, Policy(m.PolicyVersion));
            // The exporter must return exactly two outputs, one with extension "pdf" and one with
            // "xlsx", given without a dot.
            if (outputs.Length != 2 || !outputs.Select(o => o.Extension).Order().SequenceEqual(["pdf", "xlsx"])) throw new InvalidDataException("资料输出格式错误。");
            var folder = Path.Combine(S.Paths.Store, "file-versions", "materials", id); Directory.CreateDirectory(folder);
            var files = outputs.Select(o => { var path = Path.Combine(folder, "material."+o.Extension); File.WriteAllBytes(path, o.Bytes); return new MaterialFile(o.Extension, Path.GetRelativePath(S.Paths.Store, path), Hash(o.Bytes)); }).ToArray();
            S.Db.Write(() => { Event(id, "EXPORTED", S.Auth.Require(Permission.ReadEnterprise), "", "", OrderService.Json(files)); return 0; });
            return outputs;
        }
    }
    /// <summary>
    /// Returns the name and bytes of every attachment row, after validating the material again.
    /// </summary>
    public MaterialAttachmentOutput[] Attachments(string id) { lock (S.Gate) { var m = Read(id); Validate(m); return m.Rows.Where(r => r.AttachmentId != null).Select(r => new MaterialAttachmentOutput(S.Masters.ReadAttachment(r.AttachmentId!).Name, S.Masters.ReadAttachment(r.AttachmentId!).Data)).ToArray(); } }
    /// <summary>
    /// Approves an attachment for one audience, recording the SHA-256 of its current bytes and the
    /// given reason. Project then includes the attachment only while its bytes still hash to this
    /// value.
    /// </summary>
    public MaterialAttachmentGrant AllowAttachment(string id, MaterialAudience audience, string reason)
    {
        lock (S.Gate) { var actor = S.Auth.Require(Permission.EditEnterprise);
            if (!Enum.IsDefined(audience) || string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("必须审核附件适合的对象并记录依据。");
            var raw = S.Masters.ReadAttachment(id); var grant = new MaterialAttachmentGrant(id,audience,Hash(raw.Data),reason,actor.Id,Now);
            return S.Db.Write(() => { S.Db.Execute("INSERT INTO material_attachments VALUES($i,$a,$j)", ("$i",id), ("$a",audience.ToString()), ("$j",OrderService.Json(grant))); S.Audit.Append(actor,"审核资料附件对象",id,null,grant); return grant; });
        }
    }
}
