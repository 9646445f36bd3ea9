/*
 * A dialog for one order item that records how it is priced: purchase, sales and settlement bases,
 * settlement mode, tail-package rule, display digits and a source note. Basis options come from
 * the engine's recommendations plus the item's current roles, and each combo's selected index maps
 * back into that same array when saving. Settlement fields show or hide as the mode changes. A low
 * unit price can produce a per-1000 suggestion that the user may adopt. On save the choices are
 * configured, and units are then enabled and the item's price rule rescaled only when no revision
 * id comes back and every product has effective units.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

/// <summary>合同计算尚未真正应用时的约定补全。</summary>
public sealed class SimplePricingRulesForm : EditorForm
{
    public SimplePricingRulesForm(AppSession s, string order, string item)
        : base("最终货款按什么计算？", "选择单位和结算约定。低单价建议可拒绝；不改变原始数量。成交后保存会提出变更，确认之前原成交继续有效。")
    {
        // Shows a basis as its Per count plus the registry display name; Single throws if the unit
        // code is missing from the registry or appears more than once.
        string Label(PricingBasis b) => $"每{b.Per} {s.Units.Registry().Units.Single(u => u.Code == b.Unit).Display}";
        string Source() => ManualEntrySource.Record(s, "用户明确选择计价和结算方式");
        var p = s.Units.Effective(order, item);
        // Without an effective profile the form starts from fixed defaults: 6 display digits, the
        // ConfirmedQuantity mode and a Pending tail rule.
        var old = p?.Experience ?? new PricingExperience(6, .01m, SettlementMode.ConfirmedQuantity, TailPackageRule.Pending, "PUX-1.0");
        // Recommendations come first, then the current purchase, sales and settlement roles, with
        // duplicates removed; Commit indexes this array by the combos' SelectedIndex, so its order
        // must match the combo items.
        var bases = s.PricingExperience.Recommendations(order, item).Concat(
            p is null ? [] : [p.Roles.Purchase, p.Roles.Sales, p.Roles.Settlement]).Distinct().ToArray();
        // Preselects the given basis, or the first entry when the item has no current role, which
        // needs at least one entry in bases.
        ComboBox Basis(string title, string id, PricingBasis? basis)
            => Choice(title, id, bases.Select(Label).ToArray(), Label(basis ?? bases[0]));

        var purchase = Basis("厂家按什么计价", "simplePurchase", p?.Roles.Purchase);
        var sales = Basis("客户按什么报价", "simpleSales", p?.Roles.Sales);
        string[] modes = ["按确认件数/数量", "按实际净重", "按箱/包等约定单位", "固定总金额"];
        // The settlement mode and tail rule are shown by their enum value as an index, so the
        // option arrays must stay in enum order.
        var mode = Choice("最终货款按什么计算", "simpleSettlementMode", modes, modes[(int)old.Settlement]);
        var settle = Basis("约定结算单位", "simpleSettlement", p?.Roles.Settlement);
        var price = Input("重量/包箱结算单价", "simpleSettlementPrice", p?.SettlementPrice?.ToString() ?? "");
        string[] tails = ["尚未约定，需确认", "按实际数量比例", "双方明确按整包装收费"];
        var tail = Choice("尾箱 / 尾包怎样收费", "simpleTail", tails, tails[(int)old.Tail]);
        var digits = Input("报价单价显示小数位", "simpleDigits", old.DisplayDigits.ToString());
        var source = Input("计价选择记录", "simplePricingSource", p?.Source ?? "");
        SupplyManualSource(source, Source);
        void Roles()
        {
            // Only the two middle modes (net weight and agreed box/package unit) use a settlement
            // unit and price; the tail rule applies only to the box/package mode.
            SetFieldVisible(settle, mode.SelectedIndex is > 0 and < 3);
            SetFieldVisible(price, mode.SelectedIndex is > 0 and < 3);
            SetFieldVisible(tail, mode.SelectedIndex == 2);
        }
        mode.SelectedIndexChanged += (_, _) => Roles();
        // Runs once here so the initial visibility matches the preselected mode before any change
        // event fires.
        Roles();

        var w = s.Pricing.Workspace(order);
        var not = s.Pricing.Preview(order);
        // Null when the preview has no line for this item; then no suggestion is shown and the
        // rescaling on save is skipped.
        var line = not.Lines.SingleOrDefault(l => l.ItemId == item);
        PricingBasis? suggestion = null;
        if (line is not null)
        {
            suggestion = PricingExperienceEngine.Suggest(
                line.UnitPrice, line.Unit, old.DisplayDigits, line.Quantity, not.CurrencyDigits);
            if (suggestion is not null)
            {
                // The suggested figure is the exact unit price times 1000, shown per 1000 PCS; for
                // example 0.0035 becomes 3.5.
                Field("低单价建议", FlowUi.Label($"原精确单价：{w.Input.Currency} {line.UnitPrice}/{line.Unit}。建议 {w.Input.Currency} {line.UnitPrice * 1000}/1000 PCS。可保持原单位。", 10));
                var button = new Button { Text = "采用每1000件报价", Name = "acceptThousand", AutoSize = true };
                Field("可选建议", button);
                button.Click += (_, _) =>
                    sales.SelectedIndex = Array.FindIndex(bases, b => b == suggestion);
            }
        }

        SaveButton.Text = "确认并继续";
        Commit = () =>
        {
            // Non-integer digits abort the save with an error and nothing is configured.
            if (!int.TryParse(digits.Text, out var d)) throw new ArgumentException("小数位请输入整数。");
            var e = old with { DisplayDigits = d, Settlement = (SettlementMode)mode.SelectedIndex,
                Tail = (TailPackageRule)tail.SelectedIndex };
            // In mode 0 the settlement basis is the item's base quantity unit, per 1, falling back
            // to the order item's normalized unit; a settlement price is parsed only in modes 1
            // and 2, otherwise null.
            if (s.PricingExperience.Configure(order, item, bases[purchase.SelectedIndex],
                    bases[sales.SelectedIndex],
                    mode.SelectedIndex == 0 ? (p?.Roles.BaseQuantity is { } bq ? new PricingBasis(bq, 1) : new PricingBasis(PricingService.NormalizeUnit(s.Orders.Get(order).Items.Single(i => i.Id == item).Unit), 1))
                    : bases[settle.SelectedIndex], // 选择按件数等约定时，把真正依赖的原始数量口径一并固定。
                    e, mode.SelectedIndex is > 0 and < 3 ? PricingUi.Number(price.Text, "结算单价") : null,
                    source.Text).RevisionId is null
                && s.Pricing.Workspace(order).Input.Products is var ps && ps.All(i => s.Units.Effective(order, i.ItemId) is not null))
            {
                // Enable returns the updated workspace whose revision and input the draft is saved
                // against.
                var updated = s.Units.Enable(order, s.Pricing.Workspace(order).Revision);
                // For a priced line, a per-unit addition or target unit price is rescaled so its
                // amount holds under the new sales unit; a target total keeps its value.
                if (line is { Amount: > 0 })
                {
                    var product = w.Input.Products.Single(x => x.ItemId == item);
                    var selected = updated.Input.Precision.Profiles.Single(x => x.ItemId == item);
                    // Quantity in the old sales unit, divided by its Per; without a previous
                    // profile the preview line quantity is used.
                    var roleBox = w.Input.Precision?.Profiles.SingleOrDefault(x => x.ItemId == item) is { } role
                        ? UnitEngine.Convert(product.InputQuantity.Value, role.Roles.BaseQuantity, role.Roles.Sales.Unit,
                            w.Input.Precision.Registry, role).Output / role.Roles.Sales.Per
                        : line.Quantity;
                    var sold = UnitEngine.Convert(product.InputQuantity.Value, selected.Roles.BaseQuantity,
                            selected.Roles.Sales.Unit, updated.Input.Precision.Registry, selected)
                            .Output / selected.Roles.Sales.Per;
                    // Example: 10000 PCS moved to per 1000 PCS gives sold 10; an addition of 0.5
                    // per PCS becomes 0.5*10000/10 = 5000, and a unit price of 0.0035 becomes
                    // 0.0035*10000/10 = 3.5.
                    PriceRule rule = product.Rule.Method switch
                    {
                        PriceMethod.PerUnitAddition => new PriceRule(PriceMethod.PerUnitAddition, product.Rule.Value * roleBox / sold),
                        PriceMethod.TargetUnitPrice => new PriceRule(PriceMethod.TargetUnitPrice, line.UnitPrice * line.Quantity / sold),
                        _ => product.Rule,
                    };
                    // Only this item's product rule is replaced; other products are saved
                    // unchanged.
                    s.Pricing.SaveDraft(order, updated.Revision, updated.Input with
                    {
                        Products = updated.Input.Products.Select(x => x.ItemId == item ? x with { Rule = rule } : x).ToArray(),
                    });
                }
            }
        };
    }
}
