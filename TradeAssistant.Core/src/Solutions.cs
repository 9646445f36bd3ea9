/*
 * Positional records for versioned solutions, quotes naming a solution by id and version, and
 * negotiation events per order.
 */
namespace TradeAssistant.Core;

/// <summary>
/// Record equality compares the Offers and Uncertainties arrays by reference, not by contents.
/// </summary>
public sealed record SolutionVersion(
    string Id, int Version, string OrderId, string Name,
    SolutionOrigin Origin, SolutionOffer[] Offers,
    PricingInput Pricing, DealTerms Terms,
    string LogisticsReference,
    SolutionUncertainty[] Uncertainties,
    string Evidence, string Actor, string Utc,
    string Engine = "SOL-1.0");
public sealed record SolutionQuote(string QuoteId, string SolutionId, int SolutionVersion, string OrderId,
    string Snapshot, string Actor, string Utc);
/// <summary>
/// SolutionId may be null, yet SolutionVersion still needs a value.
/// </summary>
public sealed record NegotiationEvent(string Id, string OrderId, string? SolutionId, int SolutionVersion,
    NegotiationStatus Status, string? Note, string? Evidence, string MessageId,
    decimal? TargetPrice, string? Currency, string? ItemId,
    string Actor, string Utc, string Engine = "NEG-1.0");
