/*
 * Declares migration 26, which creates the matching_records table keyed by kind, id and version
 * and indexed by order id and kind.
 */
namespace TradeAssistant.Core;

public static class MatchingMigration
{
    /// <summary>
    /// Triggers abort any UPDATE or DELETE, so stored versions can only be added by new inserts.
    /// </summary>
    public static readonly Migration Schema = new(26, "CREATE TABLE matching_records(kind TEXT NOT NULL,id TEXT NOT NULL,version INTEGER NOT NULL,order_id TEXT NOT NULL,data_json TEXT NOT NULL,PRIMARY KEY(kind,id,version));\r\nCREATE INDEX matching_order ON matching_records(order_id,kind);\r\nCREATE TRIGGER matching_update BEFORE UPDATE ON matching_records BEGIN SELECT RAISE(ABORT,'需求及厂家方案历史不可覆盖'); END;\r\nCREATE TRIGGER matching_delete BEFORE DELETE ON matching_records BEGIN SELECT RAISE(ABORT,'需求及厂家方案历史不可删除'); END;");
}
