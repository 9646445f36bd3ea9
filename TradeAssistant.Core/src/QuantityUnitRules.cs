/*
 * Compares customer and supplier quantity evidence, either by identical unit text or through a
 * review that maps each side's written unit onto a registry unit with a factor. Applies tells
 * whether a proposal's stored review still matches the current Quantity facts. Compare parses one
 * positive decimal per side. With a review it validates both maps, scales each amount by its
 * factor, and converts the customer amount into the supplier's standard unit. Invalid maps or
 * overflow fall back to Unknown.
 */
using System.Globalization;

namespace TradeAssistant.Core;
public sealed record QuantityUnitReview(string RequirementId, string CustomerFacts, string SupplierFacts,
    string ProductId, string ProductVersionId, QuantityUnitMap? Customer, QuantityUnitMap? Supplier,
    UnitRegistry Registry, UnitProfile Profile, string Actor, string Utc, bool ProposedQuantity = false);
public sealed record QuantityComparison(QuantityCorrespondence Kind, bool? Equal,
    decimal? CustomerQuantity, decimal? SupplierQuantity, string Unit, string Explanation);
public static class QuantityUnitRules
{
    public static bool Applies(RequirementSnapshot r, SupplyProposal p)
    {
        var v = p.QuantityUnits;
        // A review only counts while the requirement id and both sides' serialized Quantity
        // evidence equal what it recorded; any later edit to either side makes it stale.
        return v?.RequirementId == r.Id
            && v.CustomerFacts == OrderService.Json(r.Fields.GetValueOrDefault("Quantity") ?? Array.Empty<RequirementEvidence>())
            && v.SupplierFacts == OrderService.Json(p.Fields.GetValueOrDefault("Quantity") ?? Array.Empty<RequirementEvidence>());
    }
    public static QuantityComparison Compare(RequirementEvidence[] a, RequirementEvidence[] b, QuantityUnitReview? review)
    {
        var unknown = new QuantityComparison(QuantityCorrespondence.Unknown, null, null, null, "", "无法判断：请分别核对数量、单位和本产品的对应依据。");
        // AllowDecimalPoint admits no sign, thousands separator or surrounding whitespace, so
        // "1,000" or " 5" yields Unknown, as does more than one evidence entry on a side.
        if (a.Length != 1 || b.Length != 1 || !decimal.TryParse(a[0].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var x)
            || !decimal.TryParse(b[0].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var y) || x <= 0 || y <= 0)
            return unknown;
        if (review is null)
        {
            // Without a review, matching unit text is the only basis, so "箱" against "件" stays
            // Unknown.
            if (a[0].Unit != b[0].Unit || string.IsNullOrWhiteSpace(a[0].Unit)) return unknown;
            return new(QuantityCorrespondence.Identical, x == y, x, y, a[0].Unit, "双方单位写法相同。 ");
        }
        try
        {
            ValidateMap(review.Customer, review.Registry); ValidateMap(review.Supplier, review.Registry);
            // Maps must describe exactly the units written in the evidence; otherwise they say
            // nothing about these quantities.
            if (review.Customer!.OriginalUnit != a[0].Unit || review.Supplier!.OriginalUnit != b[0].Unit)
                return unknown;
            // For example, 2 with customer factor 12 becomes 24 in the customer's standard unit
            // before conversion.
            var cs = x * review.Customer.Factor; var ss = y * review.Supplier.Factor;
            var c = UnitEngine.Convert(cs, review.Customer.StandardUnit, review.Supplier.StandardUnit, review.Registry, review.Profile);
            // Convertible needs the conversion and both maps confirmed; otherwise the result is
            // Possible and Equal stays null.
            var same = c.Trust == UnitTrust.Confirmed && review.Customer.Trust == UnitTrust.Confirmed && review.Supplier.Trust == UnitTrust.Confirmed;
            return new(same ? QuantityCorrespondence.Convertible : QuantityCorrespondence.Possible, same ? c.Output == ss : null, c.Output, ss, review.Supplier.StandardUnit,
                $"客户数量：{a[0].Value}{a[0].Unit}；厂家报价：{b[0].Value} {b[0].Unit}。按当前产品单位规则视为{c.Output} {review.Supplier.StandardUnit}；" + (same ? (c.Output == ss ? "数量一致，单位已对应。" : "单位已对应，但数量不一致。 ") : "仅可能相同，换算依据仍需确认。"));
        }
        catch (ArgumentException) { return unknown; }
        catch (OverflowException) { return unknown; }
    }
    internal static void ValidateMap(QuantityUnitMap? m, UnitRegistry registry)
    {
        if (m is null) throw new ArgumentNullException(nameof(m));
        UnitEngine.Unit(registry, m.StandardUnit);
        // These ArgumentExceptions are caught in Compare and turned into Unknown.
        if (string.IsNullOrWhiteSpace(m.OriginalUnit) || m.Factor <= 0 || string.IsNullOrWhiteSpace(m.Source) || !Enum.IsDefined(m.Trust)) throw new ArgumentException("请说明本产品单位对应关系及依据，系数必须大于0。");
        var registered = registry.Units.SingleOrDefault(u => u.Code == m.OriginalUnit);
        // A registered code may only map to itself with factor 1.
        if (registered is not null && (registered.Code != m.StandardUnit || m.Factor != 1)) throw new ArgumentException("已登记单位不能改写含义；箱与件的关系请使用本产品包装换算。");
    }
}
