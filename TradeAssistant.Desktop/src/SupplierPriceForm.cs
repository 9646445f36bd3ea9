/*
 * Builds the editor that records one supplier's price for one item of an order, then saves it as a
 * supplier price record. The constructor pre-fills the inputs in a fixed order. First comes the
 * supplier's message text, then the earlier price or catalog entry behind an offer, then the price
 * already saved on the offer, and last a purchase cost taken from an older quote. Later steps fill
 * only what is still empty, except the saved offer price, which overwrites. The local
 * RefreshFields runs on control events to switch field visibility and rebuild the summary. Commit
 * checks the choices, builds the evidence record and saves it. SupplierConditionsText turns a
 * stored conditions value back into the text shown to the user.
 */
using System.Text.Json;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class SupplierPriceForm : EditorForm
{
    public SupplierPriceEvidence? Saved { get; private set; }
    public SupplierPriceForm(AppSession s, string order, string item, string raw = "", string? messageId = null, string? offerId = null, string? sourceQuoteId = null) : base("记录厂家报价", "已有资料自动带入；只确认本次价格适用的数量。未说明的条件可以稍后补齐。")
    {
        KeepSingleQuestion();
        var currentOrder = s.Orders.Get(order);
        var line = currentOrder.Items.Single(i => i.Id == item);
        // Last with a predicate throws when the order has no offer with this id; when several
        // entries share the id, the latest in list order is used.
        var offer = offerId == null ? null : s.Matching.Offers(order).Last(x => x.Id == offerId);
        if (messageId == null && offer is not null)
        {
            // Collects the distinct non-null message ids behind all offer fields; the message is
            // adopted only when exactly one message backs every field, it belongs to this order
            // and the supplier sent it.
            var ids = offer.Fields.Values.SelectMany(x => x).Select(x => x.MessageId).Where(x => x is not null).Distinct().ToArray();
            if (ids.Length == 1)
            {
                var sent = s.SmartAssist.Message(ids[0]!);
                if (sent.OrderId == order && sent.Role == MessageRole.Supplier)
                {
                    messageId = sent.Id;
                    raw = sent.Original;
                }
            }
        }
        // Example: item "I1", offer "O2", version 3 gives
        // "SupplierPrice:I1:O2:quantity-scope-v1:offer-version:3"; with no offer or message the
        // middle part is "new" and the version suffix is dropped.
        Name = "SupplierPrice:" + item + ":" + (offerId ?? messageId ?? "new") + ":quantity-scope-v1" + (offer is null ? "" : ":offer-version:" + offer.Version);
        var suppliers = s.Masters.Search("supplier").Where(x => x.Enabled).ToArray();
        // Index 0 is the placeholder, so supplier list positions are offset by one here, in
        // RefreshFields and in Commit.
        var supplier = Choice("厂家", "supplierPriceParty", new[] { "请选择厂家" }.Concat(suppliers.Select(x => x.Name)).ToArray(), "请选择厂家");
        // FindIndex returns -1 for an unknown supplier, and adding 1 lands back on the
        // placeholder.
        if (offer is not null) supplier.SelectedIndex = Array.FindIndex(suppliers, x => x.Id == offer.SupplierId) + 1;
        // Falls back to an exact match between the message contact and a supplier name, but only
        // when the offer did not already pick a supplier.
        if (messageId != null && supplier.SelectedIndex == 0)
        {
            var contact = s.SmartAssist.Message(messageId).Contact;
            var derived = Array.FindIndex(suppliers, x => x.Name == contact);
            if (derived >= 0) supplier.SelectedIndex = derived + 1;
        }
        Text = "记录" + (supplier.SelectedIndex > 0 ? supplier.Text : "厂家") + "的厂家报价";
        var summary = FlowUi.Label("", 10); summary.Name = "supplierQuoteSummary"; Field("已整理", summary);
        var price = Input("厂家价格", "supplierSimplePrice"); var currency = Choice("币种", "supplierSimpleCurrency", new[] { "待确认" }.Concat(s.Pricing.Catalog().Currencies.Select(c => c.Code)).ToArray(), "待确认");
        var bases = s.PricingExperience.Recommendations(order, item);
        string BasisLabel(PricingBasis b) => $"{b.Per} {b.Unit}";
        // Recommendations must return at least one basis, because bases[0] is the default
        // selection.
        var basis = Choice("这个价格按什么计算？", "supplierSimpleBasis", bases.Select(BasisLabel).ToArray(), BasisLabel(bases[0]));
        basis.FormattingEnabled = true;
        // Maps the displayed label back to its basis by label position, so two bases with the same
        // label both resolve to the first one.
        basis.Format += (_, e) => { var b = bases[Array.IndexOf(bases.Select(BasisLabel).ToArray(), e.ListItem?.ToString())]; e.Value = "每" + b.Per + " " + Display(b.Unit); };
        var qty = Input("这个价格适用于多少？（未知可空）", "supplierQuoteQuantity", line.Quantity?.ToString() ?? "");
        var units = s.Units.Registry().Units.ToArray();
        // A line whose name contains the given product word shows PCS with a custom label; any
        // other code must exist in the unit registry, because Single throws otherwise.
        string Display(string code) => code == "PCS" && line.Name.Contains("台球杆") ? "根（PCS）" : s.Units.Registry().Units.Single(u => u.Code == code).Display;
        // Defaults to the line's normalized unit when the registry knows it, otherwise to PCS.
        var qtyUnit = Choice("数量按什么计算？", "supplierQuoteUnit", units.Select(x => x.Code).ToArray(), units.Any(x => x.Code == PricingService.NormalizeUnit(line.Unit)) ? PricingService.NormalizeUnit(line.Unit) : "PCS");
        qtyUnit.FormattingEnabled = true;
        qtyUnit.Format += (_, e) => { e.Value = Display(e.ListItem.ToString()!); };
        // The option order matters: index 0 maps to Confirmed, 1 to Estimated and 2 to Pending,
        // both when a saved price is loaded and in Commit.
        var scope = Choice("厂家是否确认这个数量适用？", "supplierQuantityScope", new[] { "厂家明确确认这个数量适用", "暂按这个数量估算", "厂家尚未说明" }, "厂家尚未说明");
        var plan = new CheckBox { Name = "supplierRecordPlannedQuantity", Text = "同时把上面数量记为客户预计采购量（不作套/件换算）", AutoSize = true }; Field("", plan);
        var notice = FlowUi.Label("", 10); notice.Name = "supplierPriceNotice"; Field("", notice);
        var advanced = new CheckBox { Name = "supplierPriceAll", Text = "查看本步骤全部内容 ▾", AutoSize = true }; Field("", advanced);
        var original = Input("厂家原话（可选）", "supplierPriceOriginal", raw, true);
        var provenance = Input("录入记录", "supplierProvenance", ManualEntrySource.Record(s, "人工录入")); provenance.ReadOnly = true;
        var contactMethod = Choice("厂家怎样告诉你的？", "supplierContactMethod", new[] { "手工记录", "电话确认", "当面确认" }, "手工记录");
        // Provenance is rebuilt only for manual entry; a price tied to a message keeps its text.
        contactMethod.SelectedIndexChanged += (_, _) => { if (messageId == null) provenance.Text = ManualEntrySource.Record(s, contactMethod.Text); };
        var tax = Choice("厂家是否说明含税？", "supplierTax", new[] { "待确认", "含税", "未税", "不适用/已约定" }, "待确认");
        tax.FormattingEnabled = true;
        tax.Format += (_, e) => { if (e.ListItem?.ToString() == "待确认") e.Value = "厂家未说明"; };
        var moq = Input("最低起订量（未知可空，使用上面的数量单位）", "supplierMoq");
        var valid = DateInput("厂家报价有效期", "supplierPriceValidity");
        var date = DateInput("厂家明确的报价日期", "supplierPriceDate");
        var conditions = Input("厂家说明的其他条件", "supplierPriceConditions", multiline: true);
        var estimated = new CheckBox { Name = "supplierEstimated", Text = "🟡 价格本身也为预估", AutoSize = true }; Field("", estimated);
        // Read-only; only FillCandidate sets it, from the parsed supplier text.
        var grams = Input("单件重量（公斤，未提供可空）", "supplierKgEach"); grams.ReadOnly = true;
        var weightConfirm = new CheckBox { Name = "supplierWeightConfirm", Text = "采用这次回复的重量换算（估算仍标记估算）", AutoSize = true }; Field("", weightConfirm);
        var confirm = new CheckBox { Name = "supplierPriceConfirm", Text = "已核对录入内容", AutoSize = true }; Field("", confirm);
        var parse = new Button { Text = "重新整理厂家原话", Name = "parseSupplierPrice", AutoSize = true }; Field("", parse);
        SupplierPriceCandidate? candidate = null;
        // Overwrites price, currency, basis and weight from the parsed text; the basis becomes
        // unselected (-1) when the parser finds none or finds one outside the recommended list.
        void FillCandidate()
        {
            candidate = PricingExperienceEngine.ParseSupplier(original.Text);
            price.Text = candidate.Price?.ToString() ?? "";
            currency.SelectedItem = candidate.Currency ?? "待确认";
            basis.SelectedIndex = candidate.Basis == null ? -1 : Array.FindIndex(bases, b => b == candidate.Basis);
            grams.Text = candidate.KgEach?.ToString() ?? "";
        }
        if (!string.IsNullOrWhiteSpace(raw)) FillCandidate();
        // Offer data is used only if the message text gave no price.
        if (offer is not null && string.IsNullOrWhiteSpace(price.Text))
        {
            // Takes the latest entry for this offer that has a price id; Single then throws if
            // that price record is missing from the order.
            var previous = s.Matching.Offers(order).LastOrDefault(x => x.Id == offer.Id && x.PriceId is not null);
            var oldPrice = previous is null ? null : s.PricingExperience.SupplierPrices(order).Single(x => x.Id == previous.PriceId);
            if (oldPrice is not null)
            {
                price.Text = oldPrice.Price.ToString(); currency.SelectedItem = oldPrice.Currency; basis.SelectedIndex = Array.FindIndex(bases, b => b == oldPrice.Basis); moq.Text = oldPrice.Moq?.ToString() ?? "";
                // A reused price is marked as an estimate until it is checked again.
                tax.SelectedItem = oldPrice.TaxStatus; conditions.Text = SupplierConditionsText(oldPrice.Conditions); estimated.Checked = true;
            }
            else
            {
                // A catalog selection counts when its catalog id appears, compared ordinally,
                // inside the offer's source text.
                var link = s.SupplierCatalog.Selections(order).LastOrDefault(x => x.ItemId == item && offer.Source.Contains(x.CatalogId, StringComparison.Ordinal));
                if (link is not null)
                {
                    var version = s.SupplierCatalog.History(link.CatalogId).Single(x => x.Version == link.CatalogVersion);
                    // Catalog prices are used only when that catalog version belongs to the
                    // offer's supplier.
                    if (version.SupplierId == offer.SupplierId)
                    {
                        price.Text = version.Product.Price?.ToString() ?? "";
                        currency.SelectedItem = version.Product.Currency;
                        // Example: catalog unit "KG" is parsed as "1/KG"; if the parser yields no
                        // basis, the fallback is the normalized unit at a Per of 1.
                        var b = PricingExperienceEngine.ParseSupplier("1/" + version.Product.Unit).Basis ?? new(PricingService.NormalizeUnit(version.Product.Unit), 1);
                        basis.SelectedIndex = Array.FindIndex(bases, x => x == b);
                        moq.Text = version.Product.Moq?.ToString() ?? "";
                    }
                }
            }
        }
        // A price already saved on the offer overwrites every earlier pre-fill, including the
        // scope, dates and estimate flag.
        string? priceId = offer?.PriceId;
        if (priceId is not null)
        {
            var savedPrice = s.PricingExperience.SupplierPrices(order).Single(x => x.Id == priceId);
            price.Text = savedPrice.Price.ToString(); currency.SelectedItem = savedPrice.Currency;
            basis.SelectedIndex = Array.FindIndex(bases, b => b == savedPrice.Basis);
            moq.Text = savedPrice.Moq?.ToString() ?? "";
            tax.SelectedItem = savedPrice.TaxStatus; conditions.Text = SupplierConditionsText(savedPrice.Conditions); estimated.Checked = savedPrice.Trust == UnitTrust.Estimated;
            // The saved quantity unit is used when present, otherwise the line's normalized unit.
            if (savedPrice.Quantity is not null) { qty.Text = savedPrice.Quantity.ToString()!; qtyUnit.SelectedItem = savedPrice.Scope?.QuantityUnit ?? PricingService.NormalizeUnit(line.Unit); }
            scope.SelectedIndex = savedPrice.Scope?.QuantityTrust switch { UnitTrust.Confirmed => 0, UnitTrust.Estimated => 1, _ => 2 };
            if (savedPrice.Scope?.QuotedOn is { } quoted) { date.Value = quoted.ToDateTime(TimeOnly.MinValue); date.Checked = true; }
            if (savedPrice.ValidUntil is { } expires) { valid.Value = expires.ToDateTime(TimeOnly.MinValue); valid.Checked = true; }
        }
        var historical = false;
        // The older quote is consulted only when nothing above supplied a price, and it must
        // belong to this order.
        if (sourceQuoteId is not null && string.IsNullOrWhiteSpace(price.Text))
        {
            var source = s.Pricing.Get(sourceQuoteId);
            if (source.Version.OrderId != order) throw new ArgumentException("报价不属于当前业务。");
            var sourceProduct = source.Version.Internal.Input.Products.Single(p => p.ItemId == item);
            // Only included purchase costs of this item count; exactly one is required, and it
            // must be charged per input unit.
            var costs = source.Version.Internal.Input.Costs.Where(c => c.Included && c.Category == "purchase" && c.ItemId == item).ToArray();
            if (costs.Length == 1 && costs[0].Basis == CostBasis.PerInputUnit)
            {
                // With precision data, the basis is the cost's own basis or else the item's
                // purchase role; without it, the basis is one unit of the product's input unit.
                var costBasis = source.Version.Internal.Input.Precision is not null ? costs[0].PricingBasis ?? source.Version.Internal.Input.Precision.Profiles.Single(p => p.ItemId == item).Roles.Purchase : new PricingBasis(sourceProduct.InputUnit, 1);
                // Without precision data, the cost is accepted only if it has no basis or its
                // basis equals that one-input-unit basis.
                if (source.Version.Internal.Input.Precision is not null || costs[0].PricingBasis is null || costs[0].PricingBasis == costBasis)
                {
                    price.Text = costs[0].Amount.ToString(); currency.SelectedItem = costs[0].Currency;
                    basis.SelectedIndex = Array.FindIndex(bases, b => b == costBasis);
                    qty.Text = sourceProduct.InputQuantity?.ToString() ?? "";
                    qtyUnit.SelectedItem = sourceProduct.InputUnit;
                    // The historical price comes in as Pending scope and Estimated, and it sets
                    // the historical flag used by visibility, notice and Commit.
                    scope.SelectedIndex = 2; estimated.Checked = true; historical = true;
                    provenance.Text = ManualEntrySource.Record(s, "核对历史报价 V" + source.Version.Version + " 的采购参考价；原记录：" + costs[0].Source);
                }
            }
        }
        var verifyHistorical = new CheckBox { Name = "supplierHistoricalPriceVerified", Text = "我已向厂家重新核对，上面的价格仍适用（数量条件另行选择）", AutoSize = true }; Field("", verifyHistorical);
        // Checking verification clears the estimate flag, and unchecking sets it again.
        verifyHistorical.CheckedChanged += (_, _) => estimated.Checked = !verifyHistorical.Checked;
        // Computed once here, so the price field stays visible even after the user types a price
        // in.
        var needsPrice = string.IsNullOrWhiteSpace(price.Text) || historical;
        // Index 0 is the unconfirmed-currency entry, so it counts as missing.
        var needsCurrency = currency.SelectedIndex <= 0;
        // The offer's MOQ fills the field only if no earlier step did.
        if (offer?.Moq is not null && string.IsNullOrWhiteSpace(moq.Text)) moq.Text = offer.Moq.ToString();
        var details = new Control[] { original, provenance, contactMethod, tax, moq, valid, date, conditions, estimated, grams, weightConfirm, parse };
        void RefreshFields()
        {
            // The supplier picker hides once a supplier is chosen, unless the full view is on.
            SetFieldVisible(supplier, supplier.SelectedIndex == 0 || advanced.Checked);
            SetFieldVisible(price, advanced.Checked || needsPrice); SetFieldVisible(currency, advanced.Checked || needsCurrency);
            SetFieldVisible(basis, true);
            foreach (var c in details) SetFieldVisible(c, advanced.Checked);
            SetFieldVisible(confirm, false);
            SetFieldVisible(verifyHistorical, historical);
            // The planned-quantity box shows when the line has no quantity, the full view is on,
            // or the chosen unit differs from the line's unit.
            SetFieldVisible(plan, !line.Quantity.HasValue || advanced.Checked || qtyUnit.SelectedItem?.ToString() != PricingService.NormalizeUnit(line.Unit));
            summary.Text = (original.Text.Length > 0 ? "厂家原话：" + original.Text + "\n" : "") + "产品：" + line.Name + "；规格：" + Req("Specifications") + "；材质：" + Req("Material") + "；型号：" + Req("Model") + "\n厂家价格：" + price.Text + " " + currency.Text + (basis.SelectedIndex >= 0 ? " / " + bases[basis.SelectedIndex].Per + " " + Display(bases[basis.SelectedIndex].Unit) : " / 单位待选");
            notice.Text = scope.SelectedIndex == 0 ? "✓ 只确认厂家报价适用数量，不改变客户预计数量或成交数量。" : "🟡 可先保存并测算。正式报价前仍需核对适用数量、含税等条件。";
            if (historical) notice.Text = "🟡 当前带入的是旧报价采购参考价，不代表厂家现在仍按此价格供货。涨价时请在本页更正，并重新核价。\n" + notice.Text;
            // Uses the first value recorded for the offer field, or the placeholder when there is
            // no offer or no value.
            string Req(string key) => offer?.Fields.GetValueOrDefault(key)?.FirstOrDefault()?.Value ?? "未提供";
        }
        parse.Click += (_, _) => { FillCandidate(); RefreshFields(); };
        advanced.CheckedChanged += (_, _) => RefreshFields(); scope.SelectedIndexChanged += (_, _) => RefreshFields();
        qtyUnit.SelectedIndexChanged += (_, _) => RefreshFields(); basis.SelectedIndexChanged += (_, _) => RefreshFields();
        currency.SelectedIndexChanged += (_, _) => RefreshFields();
        price.TextChanged += (_, _) => RefreshFields();
        // Runs once so the first view matches the pre-filled values before any event fires.
        RefreshFields();
        SaveButton.Text = "保存厂家报价并继续";
        Commit = () =>
        {
            // Checks run in this order, and each failure throws with a message for the user.
            if (supplier.SelectedIndex <= 0) throw new ArgumentException("请在本页选择厂家。");
            if (basis.SelectedIndex < 0) throw new ArgumentException("请在本页选择这个价格按什么计算。");
            if (scope.SelectedIndex == 0 && string.IsNullOrWhiteSpace(qty.Text)) throw new ArgumentException("请在本页填写厂家确认的适用数量，或选择“厂家尚未说明”。");
            // Adopting the weight needs a parsed weight and at least one unit-history entry for
            // this item in the order.
            if (weightConfirm.Checked && (candidate?.KgEach is null || s.Units.History(order).All(p => p.ItemId != item))) throw new ArgumentException("本次未提供可用重量换算，请取消采用重量，稍后补齐。");
            var trust = scope.SelectedIndex == 0 ? UnitTrust.Confirmed : scope.SelectedIndex == 1 ? UnitTrust.Estimated : UnitTrust.Pending;
            // The supplier index drops the placeholder offset; blank quantity and MOQ become null;
            // the source text is the supplier's words if given, else provenance; the date defaults
            // to today.
            var evidence = new SupplierPriceEvidence("", order, item, suppliers[supplier.SelectedIndex - 1].Id, PricingUi.Number(price.Text, "厂家价格"), currency.Text, bases[basis.SelectedIndex], string.IsNullOrWhiteSpace(qty.Text) ? null : PricingUi.Number(qty.Text, "适用数量"), conditions.Text, tax.Text, string.IsNullOrWhiteSpace(moq.Text) ? null : PricingUi.Number(moq.Text, "最低起订量"), EditorForm.DateValue(valid), string.IsNullOrWhiteSpace(original.Text) ? provenance.Text : original.Text, (EditorForm.DateValue(date) ?? DateOnly.FromDateTime(DateTime.Today)), "", "", estimated.Checked ? UnitTrust.Estimated : UnitTrust.Confirmed, messageId, "") { Scope = new SupplierPriceScope((string)qtyUnit.SelectedItem, trust, EditorForm.DateValue(date), "SP-1.0") };
            // An unverified historical price stays Estimated even if the user cleared the estimate
            // box by hand.
            if (historical && !verifyHistorical.Checked) evidence = evidence with { Trust = UnitTrust.Estimated };
            // The planned-quantity path also passes the order revision read when the form opened.
            Saved = plan.Checked ? s.PricingExperience.SaveSupplierWithPlannedQuantity(evidence, offerId, currentOrder.Revision) : s.PricingExperience.SaveSupplier(evidence, true, offerId);
            // Runs after saving so that the weight can refer to the new price id.
            if (weightConfirm.Checked) s.PricingExperience.ConfirmWeightCandidate(order, item, Saved.Id, candidate!, true, evidence.Date);
        };
    }
    /// <summary>
    /// Unwraps nested JSON: example {"UserConditions":"{\"UserConditions\":\"A\"}"} gives the inner
    /// JSON on the first pass and "A" on the second; the third parse throws, so "A" is returned.
    /// Plain text returns as it is, and a JSON value that is not an object or has no UserConditions
    /// also returns the current string. A non-string UserConditions returns "", and after 8 levels
    /// the result is "".
    /// </summary>
    public static string SupplierConditionsText(string stored)
    {
        for (var depth = 0; depth < 8; depth++) try
        {
            using var doc = JsonDocument.Parse(stored);
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("UserConditions", out var conditions)) return stored;
            if (conditions.ValueKind != JsonValueKind.String) return "";
            stored = conditions.GetString() ?? "";
        } catch (JsonException) { return stored; }
        return "";
    }
}
