/*
 * Immutable records that carry the output of a money calculation: per-line figures, cost
 * allocations, totals, profit, margin, and error and warning messages, with CalculationResult
 * holding CalculatedLine rows.
 */
namespace TradeAssistant.Core;

public sealed record CalculationResult
{
    /// <summary>
    /// When Rounding is null, the property is left out of serialized JSON instead of being written
    /// as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public RoundingTrace[]? Rounding { get; init; }
    public string CalculationVersion { get; init; } = "CALC-1.0";
    public string Currency { get; init; } = "";
    public int CurrencyDigits { get; init; }
    /// <summary>
    /// This array and the ones below default to empty, so an unset result holds empty lists, not
    /// null.
    /// </summary>
    public CalculatedLine[] Lines { get; init; } = [];
    public CostAllocation[] Allocations { get; init; } = [];
    public decimal TotalCost { get; init; }
    public decimal TotalPrice { get; init; }
    public decimal Profit { get; init; }
    public decimal? GrossMargin { get; init; }
    public string[] Errors { get; init; } = [];
    public string[] Warnings { get; init; } = [];
};

public sealed record CalculatedLine(
    string ItemId,
    decimal Quantity,
    string Unit,
    decimal Cost,
    decimal UnitPrice,
    decimal Amount,
    decimal Profit,
    decimal? Margin,
    string Formula);
