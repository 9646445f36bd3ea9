/*
 * Defines a schema migration that creates insert-only tables for rounding policies, unit registry
 * versions and per-order unit records. Triggers abort every UPDATE and DELETE on these tables, so
 * each change has to be stored as a new row.
 */
namespace TradeAssistant.Core;

public static class UnitMigration
{
 /// <summary>
 /// unit_records is keyed on kind, id and version, so inserting the same triple twice fails. The
 /// index on order_id and kind serves lookups of one order's records.
 /// </summary>
 public static readonly Migration Schema=new(22,
  "CREATE TABLE rounding_policies(version TEXT PRIMARY KEY,data_json TEXT NOT NULL);\r\n"+
  "CREATE TRIGGER rounding_update BEFORE UPDATE ON rounding_policies BEGIN SELECT RAISE(ABORT,'舍入规则不可覆盖'); END;\r\n"+
  "CREATE TRIGGER rounding_delete BEFORE DELETE ON rounding_policies BEGIN SELECT RAISE(ABORT,'舍入规则不可删除'); END;\r\n"+
  "CREATE TABLE unit_registry(version INTEGER PRIMARY KEY,data_json TEXT NOT NULL);\r\n"+
  "CREATE TRIGGER unit_registry_update BEFORE UPDATE ON unit_registry BEGIN SELECT RAISE(ABORT,'单位库历史不可覆盖'); END;\r\n"+
  "CREATE TRIGGER unit_registry_delete BEFORE DELETE ON unit_registry BEGIN SELECT RAISE(ABORT,'单位库历史不可删除'); END;\r\n"+
  "CREATE TABLE unit_records(kind TEXT NOT NULL,id TEXT NOT NULL,version INTEGER NOT NULL,"+
   "order_id TEXT NOT NULL REFERENCES orders(id),data_json TEXT NOT NULL,PRIMARY KEY(kind,id,version));\r\n"+
  "CREATE INDEX unit_order ON unit_records(order_id,kind);\r\n"+
  "CREATE TRIGGER unit_record_update BEFORE UPDATE ON unit_records BEGIN SELECT RAISE(ABORT,'单位记录历史不可覆盖'); END;\r\n"+
  "CREATE TRIGGER unit_record_delete BEFORE DELETE ON unit_records BEGIN SELECT RAISE(ABORT,'单位记录历史不可删除'); END;");
}
