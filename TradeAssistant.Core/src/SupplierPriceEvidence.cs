namespace TradeAssistant.Core;

using System.Text.Json.Serialization;

// SupplierPriceEvidence carries two OPTIONAL
// init-only properties (Scope + TransactionConfirmation), both
// JsonIgnore(WhenWritingNull), so a record without them serialises
// without either key. They sit outside the positional parameter list,
// so every existing positional constructor caller and deconstruction
// stays source-compatible.
public sealed record SupplierPriceEvidence(
    string Id, string OrderId, string ItemId, string SupplierId,
    decimal Price, string Currency, PricingBasis Basis,
    decimal? Quantity, string Conditions, string TaxStatus,
    decimal? Moq, DateOnly? ValidUntil, string Source,
    DateOnly Date, string Actor, string Utc, UnitTrust Trust,
    string? MessageId = null, string ProductVersionId = "")
{
    /// <summary>
    /// Null omits the "Scope" key entirely on write; readers must treat a missing key and a null
    /// scope the same, since reading absent JSON leaves the property null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SupplierPriceScope? Scope { get; init; }

    /// <summary>
    /// A quote with no confirmed transaction writes no "TransactionConfirmation" key, keeping such
    /// records byte-identical to those without the property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SupplierTransactionConfirmation? TransactionConfirmation { get; init; }
}
