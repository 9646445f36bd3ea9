/*
 * Holds one immutable deal line; Amount is stored as given, not computed from Quantity and
 * UnitPrice.
 */
#nullable enable
namespace TradeAssistant.Core;

public sealed record DealLine(string Id, string ProductId, string ProductVersionId, MasterRecord ProductSnapshot, string Name, string EnglishName, string Specification, string Unit, decimal Quantity, decimal UnitPrice, decimal Amount);
