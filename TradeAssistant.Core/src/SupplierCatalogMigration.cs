/*
 * Defines the supplier catalog schema: current product rows stay editable, while versions, import
 * records and order selections are kept as append-only history.
 */
namespace TradeAssistant.Core;
/// <summary>
/// supplier_catalog_current keeps one row per id, indexed by supplier_id and sku_key for searches,
/// while supplier_catalog_versions is keyed by (id, version) so one entry can hold many snapshots.
/// Selections reference a snapshot through that composite key. The triggers abort any UPDATE or
/// DELETE on versions, imports and selections, so those rows can only be inserted.
/// </summary>
public static class SupplierCatalogMigration{public static readonly Migration Schema=new(31,"CREATE TABLE supplier_catalog_current(id TEXT PRIMARY KEY,supplier_id TEXT NOT NULL REFERENCES master_records(id),sku_key TEXT NOT NULL,name TEXT NOT NULL,specification TEXT NOT NULL,enabled INTEGER NOT NULL,version INTEGER NOT NULL,data_json TEXT NOT NULL);\n"+
"CREATE INDEX supplier_catalog_search ON supplier_catalog_current(supplier_id,sku_key);\n"+
"CREATE TABLE supplier_catalog_versions(id TEXT NOT NULL,version INTEGER NOT NULL,supplier_id TEXT NOT NULL,batch_id TEXT,data_json TEXT NOT NULL,PRIMARY KEY(id,version));\n"+
"CREATE TABLE supplier_catalog_imports(id TEXT PRIMARY KEY,supplier_id TEXT NOT NULL,data_json TEXT NOT NULL);\n"+
"CREATE TABLE supplier_catalog_selections(id TEXT PRIMARY KEY,order_id TEXT NOT NULL,item_id TEXT NOT NULL,catalog_id TEXT NOT NULL,catalog_version INTEGER NOT NULL,data_json TEXT NOT NULL,FOREIGN KEY(catalog_id,catalog_version) REFERENCES supplier_catalog_versions(id,version));\n"+
"CREATE TRIGGER catalog_history_update BEFORE UPDATE ON supplier_catalog_versions BEGIN SELECT RAISE(ABORT,'厂家产品历史不可覆盖'); END;\n"+
"CREATE TRIGGER catalog_history_delete BEFORE DELETE ON supplier_catalog_versions BEGIN SELECT RAISE(ABORT,'厂家产品历史不可删除'); END;\n"+
"CREATE TRIGGER catalog_import_update BEFORE UPDATE ON supplier_catalog_imports BEGIN SELECT RAISE(ABORT,'导入证据不可覆盖'); END;\n"+
"CREATE TRIGGER catalog_import_delete BEFORE DELETE ON supplier_catalog_imports BEGIN SELECT RAISE(ABORT,'导入证据不可删除'); END;\n"+
"CREATE TRIGGER catalog_selection_update BEFORE UPDATE ON supplier_catalog_selections BEGIN SELECT RAISE(ABORT,'已选产品来源不可覆盖'); END;\n"+
"CREATE TRIGGER catalog_selection_delete BEFORE DELETE ON supplier_catalog_selections BEGIN SELECT RAISE(ABORT,'已选产品来源不可删除'); END;");}
