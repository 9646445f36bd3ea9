/*
 * Immutable record holding one customer quote line's product, quantity and pricing values.
 */
namespace TradeAssistant.Core;

public sealed record CustomerQuoteLine(
    string ProductName,
    string EnglishName,
    string Specifications,
    decimal Quantity,
    string Unit,
    decimal UnitPrice,
    decimal Amount);
