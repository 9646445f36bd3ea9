/*
 * Data shapes for a pricing request: PricingInput carries products, costs, exchange rates and
 * trade terms, PricingPolicy holds minimum rules, and CostAllocation records one cost's converted
 * share for an item.
 */
using System;
using System.Text.Json.Serialization;

namespace TradeAssistant.Core;

public sealed record PricingInput
{
    /// <summary>
    /// Each optional property is omitted from serialized JSON when null, so absent selections never
    /// appear as explicit nulls.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? SelectedItemIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PricingProduct[]? UnselectedProducts { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CostItem[]? UnselectedCosts { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public UnitProfile[]? UnselectedProfiles { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ProposedQuantity { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExperienceVersion { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PrecisionContext? Precision { get; init; }

    /// <summary>
    /// Without a supplied value, collections start empty and currency is "USD".
    /// </summary>
    public PricingProduct[] Products { get; init; } = [];
    public CostItem[] Costs { get; init; } = [];
    public ExchangeRate[] Rates { get; init; } = [];
    public string Currency { get; init; } = "USD";
    public string TradeTerm { get; init; } = "";
    public string NamedPlace { get; init; } = "";
    public bool ScopeConfirmed { get; init; }
    public bool EstimatesAcknowledged { get; init; }
    public DateOnly? ValidUntil { get; init; }
}

/// <summary>
/// Every parameter has a default, so PricingPolicy() means version 1, no minimums, blocking below
/// minimum, and allowing estimates.
/// </summary>
public sealed record PricingPolicy(int Version = 1, decimal? MinimumMargin = null, decimal? MinimumPrice = null, string Currency = "USD", bool BlockBelowMinimum = true, bool AllowEstimated = true);
public sealed record CostAllocation(string CostId, string ItemId, decimal ConvertedAmount, decimal Share, string Formula);
