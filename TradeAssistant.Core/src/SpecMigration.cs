/*
 * Holds one migration, numbered 20, that creates versioned storage for product schemas and spec
 * records. Each row is keyed by its id plus version, and triggers make both tables append-only.
 */
namespace TradeAssistant.Core;

/// <summary>规格化主干独立迁移。</summary>
public static class SpecMigration
{
    /// <summary>
    /// The triggers abort every UPDATE or DELETE, so a change must be inserted as a row with a new
    /// version. spec_records also keys rows by kind, and its two indexes cover lookups by kind with
    /// a product or an order.
    /// </summary>
    public static readonly Migration Schema = new Migration(20, """
CREATE TABLE product_schemas(id TEXT NOT NULL,version INTEGER NOT NULL,product_id TEXT REFERENCES master_records(id),data_json TEXT NOT NULL,PRIMARY KEY(id,version));
CREATE TABLE spec_records(kind TEXT NOT NULL,id TEXT NOT NULL,version INTEGER NOT NULL,product_id TEXT REFERENCES master_records(id),order_id TEXT REFERENCES orders(id),data_json TEXT NOT NULL,PRIMARY KEY(kind,id,version));
CREATE INDEX spec_product ON spec_records(kind,product_id);
CREATE INDEX spec_order ON spec_records(kind,order_id);
CREATE TRIGGER schema_update BEFORE UPDATE ON product_schemas BEGIN SELECT RAISE(ABORT,'规格模板不可覆盖'); END;
CREATE TRIGGER schema_delete BEFORE DELETE ON product_schemas BEGIN SELECT RAISE(ABORT,'规格模板历史不可删除'); END;
CREATE TRIGGER specs_update BEFORE UPDATE ON spec_records BEGIN SELECT RAISE(ABORT,'规格资料版本不可覆盖'); END;
CREATE TRIGGER specs_delete BEFORE DELETE ON spec_records BEGIN SELECT RAISE(ABORT,'规格资料历史不可删除'); END;
""");
}
