/*
 * Immutable records carrying a quote's status and revision, an order's pricing workspace, and
 * per-scenario sensitivity figures.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TradeAssistant.Core;

public sealed record QuoteView(QuoteVersion Version, QuoteStatus Status, bool NeedsRecheck, int StateRevision, string Reason);

public sealed record PricingWorkspace(string OrderId, int Revision, string OrderFingerprint, PricingInput Input, bool NeedsRecheck, string Reason);

/// <summary>
/// Margin is nullable, so a scenario can carry no margin value.
/// </summary>
public sealed record SensitivityResult(string Scenario, decimal Revenue, decimal Cost, decimal Profit, decimal? Margin);
