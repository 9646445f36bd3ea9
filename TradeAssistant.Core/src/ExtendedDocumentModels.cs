/*
 * Immutable records describe packed packages, shipment document data and field consistency
 * results, alongside a schema migration that adds append-only tables for contract modules and
 * contract defaults.
 */
namespace TradeAssistant.Core;

/// <summary>
/// Cbm is stored next to the dimensions rather than computed from them, so nothing here keeps it
/// equal to LengthM × WidthM × HeightM.
/// </summary>
public sealed record PackingPackage(string Id, string Type, int Count, decimal NetKg, decimal GrossKg, decimal LengthM, decimal WidthM, decimal HeightM, decimal Cbm, string Marks, PackageContent[] Contents);
/// <summary>
/// BaselineSnapshot defaults to null, so callers may omit it.
/// </summary>
public sealed record ShipmentDocumentData(
    string Id,
    string OrderId,
    string BaselineId,
    string QuoteId,
    string SourceRevision,
    bool ActualConfirmed,
    string Consignee,
    string ConsigneeAddress,
    ShipmentLine[] Lines,
    PackingPackage[] Packages,
    DocumentSnapshot? BaselineSnapshot = null);
public sealed record ConsistencyCheck(string Field, ConsistencyKind Kind, bool Passed, string Explanation);
/// <summary>
/// Schema version 12: triggers abort every UPDATE or DELETE on both tables, so a revised module
/// needs a new (id, version) row and defaults a new id.
/// </summary>
public static class ExtendedDocumentMigration { public static readonly Migration Schema = new(12, "CREATE TABLE contract_modules(id TEXT NOT NULL,version INTEGER NOT NULL,data_json TEXT NOT NULL,PRIMARY KEY(id,version));\r\nCREATE TRIGGER contract_module_update BEFORE UPDATE ON contract_modules BEGIN SELECT RAISE(ABORT,'条款版本不可覆盖'); END;\r\nCREATE TRIGGER contract_module_delete BEFORE DELETE ON contract_modules BEGIN SELECT RAISE(ABORT,'条款版本不可删除'); END;\r\nCREATE TABLE contract_defaults(id TEXT PRIMARY KEY,data_json TEXT NOT NULL,actor TEXT NOT NULL,utc TEXT NOT NULL);\r\nCREATE TRIGGER contract_default_update BEFORE UPDATE ON contract_defaults BEGIN SELECT RAISE(ABORT,'法律方案版本不可覆盖'); END;\r\nCREATE TRIGGER contract_default_delete BEFORE DELETE ON contract_defaults BEGIN SELECT RAISE(ABORT,'法律方案版本不可删除'); END;"); }
