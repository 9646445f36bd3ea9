/*
 * Immutable record carrying exact and displayed price and amount, their difference, unit trust and
 * settlement; the version and allowed difference have defaults.
 */
namespace TradeAssistant.Core;

public sealed record PricePresentation(
    string Unit,
    decimal Per,
    decimal Quantity,
    decimal ExactPrice,
    decimal DisplayPrice,
    decimal ExactAmount,
    decimal DisplayAmount,
    decimal Difference,
    UnitTrust Trust,
    string Settlement,
    string Version = "PUX-1.0",
    decimal AllowedDifference = 0.01m);
