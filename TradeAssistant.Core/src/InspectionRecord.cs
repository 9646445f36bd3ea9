namespace TradeAssistant.Core;

/// <summary>
/// Pre-shipment inspection: immutable dated checks against the merged contract
/// baseline + its supplement supply tasks. Verdicts and sampling plan
/// are resources in INSP-1.0.
/// </summary>
public sealed record InspectionRecord(
    string Id, string OrderId, int Version, string PreviousId,
    InspectionStatus Status,
    DealBaseline Baseline, SupplyTask[] Production, SampleRecord[] Samples,
    InspectionCheck[] Checks, InspectedQuantity[] Quantities,
    InspectionEvidence[] Evidence,
    string Note, string Actor, string Utc, string ModelVersion = "INSP-1.0");

/// One product line inside a cargo package. The per-package quantity lets
/// a packing list account per SKU across its packages without a separate
/// line ledger. Bulk/single-product packages take a single composition
/// row (the legacy shape, Contents = empty array).
public sealed record CargoContent(string ProductId, decimal PerPackageQuantity);

/// One packing unit — a carton, case, pallet, shipper, unit, drum, bag
/// or bundle — with its own weights (net and gross) and optional
/// dimension, plus its composition: the products/quantities inside it.
/// The same SKU may appear in several packages (a case per style), so the
/// composition belongs to the unit, summed additively. Empty Contents
/// means a bulk/single-product package (the legacy shape). ParentId
/// nests units (cartons in a pallet). Independent entities: they resolve
/// against the product catalogue by product id, and never enter the deal.
public sealed record CargoPackage(
    string Id, string ParentId, string Type, int Count,
    decimal Net, decimal Gross, string WeightUnit,
    decimal Length, decimal Width, decimal Height, string LengthUnit,
    CargoContent[] Contents,
    string Number = "", string Note = "");
