/*
 * Immutable positional record tying a transfer to a plan part and rate.
 */
namespace TradeAssistant.Core;

public sealed record PaymentAllocation(string TransferId, string PlanId, string PartId, ExchangeRate Rate);
