namespace TradeAssistant.Core;

/// <summary>Unveraenderliche Eingabeplanung vor Berechnung.</summary>
public sealed record InternalCostSheet(string Id, string OrderId, int Version, PricingInput Input, string CreatedUtc, string CreatedBy);
