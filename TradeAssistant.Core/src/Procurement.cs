namespace TradeAssistant.Core;

/// <summary>purchase-order pricing lines converge PMD prices, conversions, and settlement amounts</summary>
public sealed record ProcurementLine(string ItemId, string OfferId, int OfferVersion, string ProductVersionId, string Name, string EnglishName, string Specification, string Material, string Color, decimal Quantity, string BaseUnit, decimal Price, PricingBasis Basis, PricingBasis Settlement, string Currency, UnitConversion Conversion, RoundingTrace Amount, string PriceId);

/// <summary>procurement snapshots freeze buyer supplier product price conversion rounding tax and review identities</summary>
public sealed record ProcurementSnapshot(string Id, string OrderId, string AcceptedId, string BaselineId, string QuoteId, string SupplierId, MasterRecord Supplier, EnterpriseProfile Buyer, ProcurementLine[] Lines, ProcurementTerms Terms, ReviewedContractModule Module, string Actor, string Utc, string Version = "PROC-1.0");
