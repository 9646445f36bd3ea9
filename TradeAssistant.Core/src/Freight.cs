/*
 * Holds the data of a freight quote and its fee lines as immutable records, with each quote
 * carrying its fees as an array of FreightFee. String members left unset start empty rather than
 * null, and arrays start empty.
 */
namespace TradeAssistant.Core;

public sealed record FreightQuote
{
    public string Id { get; init; } = "";
    public int Version { get; init; }
    public string OrderId { get; init; } = "";
    public string ShipmentId { get; init; } = "";
    public string ProviderId { get; init; } = "";
    public int ProviderVersion { get; init; }
    public string ContactId { get; init; } = "";
    public string Origin { get; init; } = "";
    public string Destination { get; init; } = "";
    public TransportMode Mode { get; init; }
    public SeaMode Sea { get; init; }
    public string Container { get; init; } = "";
    public string Basis { get; init; } = "per shipment";
    public string Currency { get; init; } = "";
    public DateOnly Date { get; init; }
    public DateOnly? ValidUntil { get; init; }
    /// <summary>
    /// Record equality compares this array by reference, so two quotes with identical fees are
    /// unequal unless they share one array, and a with-expression copy shares it.
    /// </summary>
    public FreightFee[] Fees { get; init; } = [];
    public string Terms { get; init; } = "";
    public string FreePeriod { get; init; } = "";
    public bool FreePeriodConfirmed { get; init; }
    public string Source { get; init; } = "";
    public string MessageId { get; init; } = "";
    public string[] Attachments { get; init; } = [];
    public string CargoScope { get; init; } = "";
    public string Actor { get; init; } = "";
    public string Utc { get; init; } = "";
    public string Engine { get; init; } = "FQ-1.0";
}

/// <summary>
/// Fees left without these optional arguments default to one unit on a per-shipment basis, matching
/// the quote's Basis default.
/// </summary>
public sealed record FreightFee(
    string Id,
    string Category,
    string Name,
    FeeScope Scope,
    decimal? Amount,
    string Currency,
    string Basis = "per shipment",
    decimal Quantity = 1m,
    string Note = "",
    string? MessageId = null);
