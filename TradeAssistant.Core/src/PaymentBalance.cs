/*
 * Immutable positional record pairing expected and confirmed amounts with status text.
 */
namespace TradeAssistant.Core;

public sealed record PaymentBalance(decimal Expected, decimal Confirmed, decimal Difference, string Currency, string Status, string Reason);
