/*
 * Pairs an order field's text with its status, defaulting to empty and UNKNOWN.
 */
namespace TradeAssistant.Core;

public sealed record OrderField(string Value = "", InformationStatus Status = InformationStatus.UNKNOWN);
