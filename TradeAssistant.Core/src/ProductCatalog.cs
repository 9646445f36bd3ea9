/*
 * Immutable records holding supplier catalog product data, versioned product snapshots, and
 * per-row results of an import preview.
 */
namespace TradeAssistant.Core;
/// <summary>
/// Moq and Price stay null when omitted, so a missing value is distinct from zero; Enabled defaults
/// to true.
/// </summary>
public sealed record CatalogProduct(string Sku, string Name, string Specification = "", string Material = "", string Unit = "", decimal? Moq = null, decimal? Price = null, string Currency = "", string Packing = "", string LeadTime = "", string Series = "", string Notes = "", bool Enabled = true);
public sealed record SupplierCatalogVersion(string Id, int Version, string SupplierId, CatalogProduct Product, string Source, string BatchId, string Actor, string Utc);
public sealed record CatalogPreviewRow(int Row, CatalogProduct Product, CatalogChange Change, string ExistingId, int ExistingVersion, string[] Issues);
/// <summary>
/// ConfirmedSpecificationChanges and Evidence default to null, so callers can omit them.
/// </summary>
public sealed record CatalogImportPreview(string SupplierId, string Source, string FileHash, CatalogPreviewRow[] Rows, string[]? ConfirmedSpecificationChanges = null, CatalogImportEvidence? Evidence = null);
