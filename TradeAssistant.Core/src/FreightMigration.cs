/*
 * Defines schema migration 24, which creates an append-only freight_records table. Rows are keyed
 * by kind, id and version, and are indexed by order and kind. Triggers abort every update and
 * delete.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;

namespace TradeAssistant.Core;

public static class FreightMigration
{
    /// <summary>
    /// Because the triggers reject changes, revising a record means inserting a new row with the
    /// same kind and id and a new version.
    /// </summary>
    public static readonly Migration Schema = new(24,
        "CREATE TABLE freight_records(kind TEXT NOT NULL,id TEXT NOT NULL,version INTEGER NOT NULL,order_id TEXT,data_json TEXT NOT NULL,PRIMARY KEY(kind,id,version));\r\n" +
        "CREATE INDEX freight_order ON freight_records(order_id,kind);\r\n" +
        "CREATE TRIGGER freight_update BEFORE UPDATE ON freight_records BEGIN SELECT RAISE(ABORT,'物流资源与报价历史不可覆盖'); END;\r\n" +
        "CREATE TRIGGER freight_delete BEFORE DELETE ON freight_records BEGIN SELECT RAISE(ABORT,'物流资源与报价历史不可删除'); END;");
}
