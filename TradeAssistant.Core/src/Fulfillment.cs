/*
 * Holds immutable fulfillment records: a supply task describing how an order line is sourced, a
 * generic version wrapper tying data to an actor, time and reason, and a fulfillment
 * configuration. Init-only properties mean values can be changed only by making copies, such as
 * with expressions.
 */
using System.Text.Json.Serialization;

namespace TradeAssistant.Core;

public sealed record SupplyTask
{
    /// <summary>
    /// When serialized, this property is left out if its value is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PrecisionContext PurchaseUnits { get; init; }
    /// <summary>
    /// Identifiers default to empty strings, not null, so unset references read as "".
    /// </summary>
    public string Id { get; init; } = "";
    public string OrderId { get; init; } = "";
    public string BaselineId { get; init; } = "";
    public string PreviousTaskId { get; init; } = "";
    public DealLine? Product { get; init; }
    public SupplyMode Mode { get; init; } = SupplyMode.Purchase;
    public decimal Quantity { get; init; }
    public decimal Completed { get; init; }
    public string SupplierId { get; init; } = "";
    public MasterRecord? SupplierSnapshot { get; init; }
    public string SupplierVersionId { get; init; } = "";
    /// <summary>
    /// Null means no unit cost is recorded; confirmation is tracked apart in CostConfirmed.
    /// </summary>
    public decimal? UnitCost { get; init; }
    public bool CostConfirmed { get; init; }
    public string Currency { get; init; } = "";
    public string PaymentTerms { get; init; } = "";
    public DateOnly? PlannedDate { get; init; }
    public DateOnly? OriginalPlannedDate { get; init; }
    public string[] ApprovedSamples { get; init; } = Array.Empty<string>();
    public string Quality { get; init; } = "";
    public string Packing { get; init; } = "";
    public SupplyStatus Status { get; init; } = SupplyStatus.NotStarted;
    public string DifferenceReason { get; init; } = "";
    public string DifferenceAction { get; init; } = "";
    public string Note { get; init; } = "";
    public string[] Attachments { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Utc is kept as a string, so its format depends on the caller.
/// </summary>
public sealed record FulfillmentVersion<T>(string Id,int Version,T Data,string Actor,string Utc,string Reason);

/// <summary>
/// ProductionPaymentParts may be null, unlike SupplyTask's arrays, which default to empty.
/// </summary>
public sealed record FulfillmentConfig(
    SupplyMode Mode,
    bool SamplesRequired,
    string SampleReason,
    string[]? ProductionPaymentParts,
    bool GateConfirmed
);
