using System.Security.Cryptography;
using System.Text.Json;

namespace TradeAssistant.Core;

public enum QuoteStatus
{
    Draft,
    Shortlisted,
    Sent,
    Viewed,
    CustomerHesitant,
    NegotiationExhausted,
    Expired,
    Won,
    Lost,
    Abandoned
}

/// <summary>
/// One row per numbered revision of an order's quote; OwnMarginPct and ValidUntilUtc may be null,
/// meaning no margin percentage or no expiry was recorded.
/// </summary>
public sealed record QuoteVersion(
    string QuoteVersionId,
    string OrderId,
    int Revision,
    string CommercialInputSha256,
    decimal TotalValue,
    int? OwnMarginPct,
    string Currency,
    string TaxRegime,
    DateTimeOffset? ValidUntilUtc);

public sealed record QuoteView(QuoteVersion Version, QuoteStatus Status, bool NeedsRecheck, int StateRevision, string Reason);

public sealed record PricingWorkspace(string OrderId, int Revision, string OrderFingerprint, PricingInput Input, bool NeedsRecheck, string Reason);

/// <summary>
/// Margin is nullable, so a scenario can report profit without any margin value.
/// </summary>
public sealed record SensitivityResult(string Scenario, decimal Revenue, decimal Cost, decimal Profit, decimal? Margin);
