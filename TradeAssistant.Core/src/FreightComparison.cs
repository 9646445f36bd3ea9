/*
 * Immutable records describing freight quote candidates, the result of comparing them, the
 * adoption of a quote version into shipment costs, and fee definitions per transport mode.
 */
namespace TradeAssistant.Core;

/// <summary>
/// Main and Doc are nullable, so a candidate may carry either amount, both, or neither.
/// </summary>
public sealed record FreightCandidate(string Original, decimal? Main, decimal? Doc, string Currency,
    string EtdFragment, string[] Questions, string? MessageId = null);

public sealed record FreightComparison(bool Comparable, string[] Differences, Dictionary<string, decimal[]> KnownSubtotals);

public sealed record FreightAdoption(string QuoteId, int QuoteVersion, string ShipmentId, string[] CostIds, string Actor, string Utc);

public sealed record FeeDefinition(string Id, string Chinese, string English, TransportMode[] Modes);
