/*
 * Creates the communication tables as append-only storage: triggers abort every UPDATE and DELETE
 * on all four tables, so rows can only be inserted.
 */
namespace TradeAssistant.Core;
public static class CommunicationMigration{
/// <summary>
/// The first argument, 19, is passed to Migration along with the SQL. Items are keyed by (id,
/// version), so a revision must be inserted as a new row with a new version instead of editing the
/// old one. A given item_id can appear in at most one values row. Packs are keyed by their version
/// text, so changed templates need a new version string. The order_id index serves lookups of items
/// per order.
/// </summary>
public static readonly Migration Schema=new(19,@"CREATE TABLE communication_items(id TEXT NOT NULL,version INTEGER NOT NULL,order_id TEXT NOT NULL REFERENCES orders(id),message_id TEXT NOT NULL REFERENCES assist_messages(id),data_json TEXT NOT NULL,PRIMARY KEY(id,version));
CREATE INDEX communication_order ON communication_items(order_id);
CREATE TABLE communication_values(id TEXT PRIMARY KEY,item_id TEXT NOT NULL UNIQUE,order_id TEXT NOT NULL REFERENCES orders(id),data_json TEXT NOT NULL);
CREATE TABLE communication_replies(id TEXT PRIMARY KEY,order_id TEXT NOT NULL REFERENCES orders(id),data_json TEXT NOT NULL);
CREATE TABLE communication_packs(version TEXT PRIMARY KEY,data_json TEXT NOT NULL);
CREATE TRIGGER communication_item_update BEFORE UPDATE ON communication_items BEGIN SELECT RAISE(ABORT,'沟通事项版本不可覆盖'); END;
CREATE TRIGGER communication_item_delete BEFORE DELETE ON communication_items BEGIN SELECT RAISE(ABORT,'沟通事项历史不可删除'); END;
CREATE TRIGGER communication_value_update BEFORE UPDATE ON communication_values BEGIN SELECT RAISE(ABORT,'沟通业务证据不可覆盖'); END;
CREATE TRIGGER communication_value_delete BEFORE DELETE ON communication_values BEGIN SELECT RAISE(ABORT,'沟通业务证据不可删除'); END;
CREATE TRIGGER communication_reply_update BEFORE UPDATE ON communication_replies BEGIN SELECT RAISE(ABORT,'回复草稿不可覆盖'); END;
CREATE TRIGGER communication_reply_delete BEFORE DELETE ON communication_replies BEGIN SELECT RAISE(ABORT,'回复记录不可删除'); END;
CREATE TRIGGER communication_pack_update BEFORE UPDATE ON communication_packs BEGIN SELECT RAISE(ABORT,'回复模板不可覆盖'); END;
CREATE TRIGGER communication_pack_delete BEFORE DELETE ON communication_packs BEGIN SELECT RAISE(ABORT,'回复模板不可删除'); END;");}
