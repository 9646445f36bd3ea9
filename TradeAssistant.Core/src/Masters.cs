/*
 * Defines the master data model (customers, products, suppliers) and the SQL schema that stores
 * it. Each MasterRecord maps to a master_records row: the columns hold kind, name, enabled and
 * revision, and the rest goes in data_json. Revisions, snapshots, purchase prices and attachments
 * are append-only, because triggers abort any UPDATE or DELETE on them. Master records themselves
 * can be updated but not deleted.
 */
using System.Text.Json;

namespace TradeAssistant.Core;

/// <summary>
/// One customer, product or supplier record. Free-form attributes live in Fields rather than in
/// typed properties.
/// </summary>
public sealed record MasterRecord
{
    public string Id { get; init; } = "";
    public int Revision { get; init; }
    /// <summary>
    /// The default must stay within the kind CHECK list in master_records: customer, product or
    /// supplier.
    /// </summary>
    public string Kind { get; init; } = "customer";
    public string Name { get; init; } = "";
    /// <summary>
    /// Stored as the INTEGER enabled column, which the schema limits to 0 or 1.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public Dictionary<string, string> Fields { get; init; } = new Dictionary<string, string>();
    public Contact[] Contacts { get; init; } = [];
    public string[] Attachments { get; init; } = [];
    /// <summary>
    /// Returns an empty string for a missing key, so callers do not need to check for the key
    /// first.
    /// </summary>
    public string Value(string key) => Fields.GetValueOrDefault(key, "");
}

/// <summary>
/// Number matches master_revisions.number, which is unique per entity. Data holds the record as it
/// was at that revision.
/// </summary>
public sealed record ProductVersion(string Id, string ProductId, int Number, MasterRecord Data, string CreatedUtc);

/// <summary>
/// The schema stores price and moq as TEXT. It declares a foreign key from the supplier/product
/// pair to supplier_products, so a price assumes that link was recorded first. ProductVersionId
/// ties the quote to one product revision.
/// </summary>
public sealed record PurchasePrice(
    string Id,
    string ProductId,
    string SupplierId,
    decimal Price,
    string Currency,
    DateOnly QuoteDate,
    decimal Moq,
    string LeadTime,
    string Notes,
    string ProductVersionId);

/// <summary>
/// Candidates carries the existing records that matched, so the caller can show them instead of
/// only the message.
/// </summary>
public sealed class DuplicateCustomerException(IReadOnlyList<MasterRecord> candidates)
    : Exception("可能已经存在这个客户")
{
    public IReadOnlyList<MasterRecord> Candidates { get; } = candidates;
}

public static class MasterMigration
{
    /// <summary>
    /// Triggers raise ABORT on writes to history tables. Master records can be disabled through the
    /// enabled column but cannot be deleted.
    /// </summary>
    public static readonly Migration Schema = new(7, """
CREATE TABLE master_records(id TEXT PRIMARY KEY,kind TEXT NOT NULL CHECK(kind IN ('customer','product','supplier')),name TEXT NOT NULL,enabled INTEGER NOT NULL CHECK(enabled IN(0,1)),revision INTEGER NOT NULL,data_json TEXT NOT NULL);
CREATE INDEX master_search ON master_records(kind,name);
CREATE TABLE customer_contacts(id TEXT PRIMARY KEY,customer_id TEXT NOT NULL REFERENCES master_records(id),data_json TEXT NOT NULL);
CREATE TABLE master_revisions(id TEXT PRIMARY KEY,entity_id TEXT NOT NULL REFERENCES master_records(id),number INTEGER NOT NULL,data_json TEXT NOT NULL,created_utc TEXT NOT NULL,created_by TEXT NOT NULL REFERENCES users(id),UNIQUE(entity_id,number));
CREATE TRIGGER master_revision_update BEFORE UPDATE ON master_revisions BEGIN SELECT RAISE(ABORT,'历史版本不可覆盖'); END;
CREATE TRIGGER master_revision_delete BEFORE DELETE ON master_revisions BEGIN SELECT RAISE(ABORT,'历史版本不可删除'); END;
CREATE TRIGGER master_delete BEFORE DELETE ON master_records BEGIN SELECT RAISE(ABORT,'资料不可永久删除'); END;
CREATE TABLE master_snapshots(id TEXT PRIMARY KEY,revision_id TEXT NOT NULL REFERENCES master_revisions(id),data_json TEXT NOT NULL,created_utc TEXT NOT NULL);
CREATE TRIGGER master_snapshot_update BEFORE UPDATE ON master_snapshots BEGIN SELECT RAISE(ABORT,'快照不可覆盖'); END;
CREATE TRIGGER master_snapshot_delete BEFORE DELETE ON master_snapshots BEGIN SELECT RAISE(ABORT,'快照不可删除'); END;
CREATE TABLE product_categories(name TEXT PRIMARY KEY);
INSERT INTO product_categories VALUES ('普通工业品'),('机械设备'),('电子/电器'),('纺织服装'),('家具家居'),('建材'),('五金工具'),('塑料/橡胶'),('食品饮料'),('农产品'),('化工'),('化妆品/个护'),('医疗相关'),('玩具/儿童用品'),('汽摩配件'),('包装印刷'),('其他/不知道');
CREATE TABLE product_attributes(name TEXT PRIMARY KEY);
INSERT INTO product_attributes VALUES ('带电'),('带电池'),('儿童使用'),('食品接触'),('液体'),('粉末'),('化学品'),('木质包装'),('温控'),('超长超重');
CREATE TABLE supplier_products(supplier_id TEXT NOT NULL REFERENCES master_records(id),product_id TEXT NOT NULL REFERENCES master_records(id),PRIMARY KEY(supplier_id,product_id));
CREATE TABLE purchase_prices(id TEXT PRIMARY KEY,supplier_id TEXT NOT NULL,product_id TEXT NOT NULL,price TEXT NOT NULL,currency TEXT NOT NULL,quote_date TEXT NOT NULL,moq TEXT NOT NULL,lead_time TEXT NOT NULL,notes TEXT NOT NULL,created_utc TEXT NOT NULL,created_by TEXT NOT NULL REFERENCES users(id),product_version_id TEXT NOT NULL REFERENCES master_revisions(id),FOREIGN KEY(supplier_id,product_id) REFERENCES supplier_products(supplier_id,product_id));
CREATE TRIGGER price_update BEFORE UPDATE ON purchase_prices BEGIN SELECT RAISE(ABORT,'采购报价历史不可覆盖'); END;
CREATE TRIGGER price_delete BEFORE DELETE ON purchase_prices BEGIN SELECT RAISE(ABORT,'采购报价历史不可删除'); END;
CREATE TABLE master_attachments(id TEXT PRIMARY KEY,original_name TEXT NOT NULL,relative_path TEXT NOT NULL UNIQUE,sha256 TEXT NOT NULL,size INTEGER NOT NULL,created_by TEXT NOT NULL REFERENCES users(id));
CREATE TRIGGER attachment_update BEFORE UPDATE ON master_attachments BEGIN SELECT RAISE(ABORT,'附件不可覆盖'); END;
CREATE TRIGGER attachment_delete BEFORE DELETE ON master_attachments BEGIN SELECT RAISE(ABORT,'附件不可删除'); END;
""");
}
