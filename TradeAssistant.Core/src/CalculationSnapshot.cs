namespace TradeAssistant.Core;

/// <summary>Reproduzierbare Berechnungsrekonstruktion mit Formelversion.</summary>
public sealed record CalculationSnapshot(PricingInput Input, PricingCatalog Catalog, PricingPolicy Policy, CalculationResult Result, string FormulaVersion);
