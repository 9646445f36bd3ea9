/*
 * Plain data records for building a quote: PricingProduct describes one item to price, with its
 * units, an optional manual conversion and its own PriceRule, while CostItem records one cost
 * entry with its inclusion, basis, certainty and allocation settings.
 */
using System.Text.Json.Serialization;

namespace TradeAssistant.Core;

/// <summary>定价规则：成本百分比（扣点）或固定金额加成。</summary>
public sealed record PriceRule(PriceMethod Method = PriceMethod.Markup, decimal Value = 0.20m);

/// <summary>一个待报价的商品及其定价、换算与版本信息。</summary>
public sealed record PricingProduct
{
    public string ItemId { get; init; } = "";
    public string Name { get; init; } = "";
    public string EnglishName { get; init; } = "";
    public string Specifications { get; init; } = "";
    public string ProductVersionId { get; init; } = "";
    /// <summary>
    /// InputQuantity and ManualConversion are nullable, so null means "not given", which is
    /// distinct from zero.
    /// </summary>
    public decimal? InputQuantity { get; init; }
    public string InputUnit { get; init; } = "";
    public string OriginalUnit { get; init; } = "";
    public string QuoteUnit { get; init; } = "";
    public decimal? ManualConversion { get; init; }
    public string ConversionSource { get; init; } = "";
    /// <summary>
    /// Every product starts with its own rule instance: Markup with Value 0.20.
    /// </summary>
    public PriceRule Rule { get; init; } = new();
}

/// <summary>
/// 报价单的一笔成本。以<see cref="Included"/>将其纳入（默认）或排除（例如代加工方
/// 已承担的费用）：不含排除项的金额。<see cref="Basis"/>/<see cref="Certainty"/>
/// 区分"已付"与"预估"，避免将预估成本误当作已实现。
/// </summary>
public sealed record CostItem
{
    /// <summary>
    /// When serializing with System.Text.Json, a null PricingBasis is left out of the output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PricingBasis? PricingBasis { get; init; }
    /// <summary>
    /// A new item gets a 32-character hex GUID without hyphens unless an Id is supplied.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Category { get; init; } = "purchase";
    public string ItemId { get; init; } = "";
    public decimal? Amount { get; init; }
    public string Currency { get; init; } = "USD";
    public CostBasis Basis { get; init; } = CostBasis.NotApplicable;
    public CostCertainty Certainty { get; init; } = CostCertainty.Unknown;
    /// <summary>
    /// Both flags default to true, so a new cost counts toward the quote until it is explicitly
    /// excluded.
    /// </summary>
    public bool Included { get; init; } = true;
    public bool Critical { get; init; } = true;
    public string Source { get; init; } = "";
    public DateOnly? Date { get; init; }
    public string Notes { get; init; } = "";
    public string ExclusionReason { get; init; } = "";
    public AllocationMethod Allocation { get; init; } = AllocationMethod.None;
    /// <summary>
    /// Weights starts as an empty dictionary rather than null.
    /// </summary>
    public Dictionary<string, decimal> Weights { get; init; } = new();
}
