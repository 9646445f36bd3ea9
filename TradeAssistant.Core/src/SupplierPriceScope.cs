namespace TradeAssistant.Core;

// SP-1.0 Supplier Price Scope. The declared
// interpretation boundary of a supplier price:
//
//   • QuantityUnit — the unit the price's Quantity is counted in as
//     declared by the supplier quotation (e.g. "kg"). Nullable: no
//     unit may have been confirmed.
//   • QuantityTrust — how much weight that unit token carries (see
//     UnitTrust).
//   • QuotedOn — the date the supplier price was quoted. Nullable.
//   • Version — the SP-1.0 marker, so a later reader can tell
//     cohorts apart.
//
// Attached to SupplierPriceEvidence as an optional property that is
// omitted from JSON when null.
public sealed record SupplierPriceScope(
    string? QuantityUnit,
    UnitTrust QuantityTrust,
    DateOnly? QuotedOn,
    string Version = "SP-1.0");
