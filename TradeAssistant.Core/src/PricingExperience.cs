/*
 * Immutable pricing display settings, defaulting to six digits, a 0.01 tolerance,
 * confirmed-quantity settlement and a pending tail rule.
 */
namespace TradeAssistant.Core;

public sealed record PricingExperience(
    int DisplayDigits = 6,
    decimal AllowedDifference = 0.01m,
    SettlementMode Settlement = SettlementMode.ConfirmedQuantity,
    TailPackageRule Tail = TailPackageRule.Pending,
    string Version = "PUX-1.0");
