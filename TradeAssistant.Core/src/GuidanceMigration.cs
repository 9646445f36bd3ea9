namespace TradeAssistant.Core;
/// <summary>
/// Migration 9: guidance packs are immutable per version, and each order pins one content_version.
/// </summary>
public static class GuidanceMigration{
 public static readonly Migration Schema=new(9,"CREATE TABLE guidance_packs(version INTEGER PRIMARY KEY,data_json TEXT NOT NULL,sha256 TEXT NOT NULL,created_utc TEXT NOT NULL);\nCREATE TRIGGER guidance_pack_update BEFORE UPDATE ON guidance_packs BEGIN SELECT RAISE(ABORT,'指导内容版本不可覆盖'); END;\nCREATE TRIGGER guidance_pack_delete BEFORE DELETE ON guidance_packs BEGIN SELECT RAISE(ABORT,'指导内容版本不可删除'); END;\nCREATE TABLE order_guidance(order_id TEXT PRIMARY KEY REFERENCES orders(id),content_version INTEGER NOT NULL REFERENCES guidance_packs(version));\nCREATE TABLE guided_todos(id TEXT PRIMARY KEY,order_id TEXT NOT NULL REFERENCES orders(id),source_key TEXT NOT NULL,status TEXT NOT NULL CHECK(status IN('Now','Later','Waiting','Complete','Cancelled')),data_json TEXT NOT NULL,UNIQUE(order_id,source_key));\nCREATE INDEX guided_todos_status ON guided_todos(status,order_id);\nCREATE TRIGGER guided_todo_delete BEFORE DELETE ON guided_todos BEGIN SELECT RAISE(ABORT,'待办历史不可删除'); END;");
}
