/*
 * Defines the schema step that creates append-only fulfillment history and one-time payment
 * registries. The Migration receives 14 and the script, whose statements are joined with CRLF.
 */
namespace TradeAssistant.Core;
public static class FulfillmentMigration{
 /// <summary>
 /// Every table here has triggers that abort UPDATE and DELETE. A record change must therefore be
 /// inserted as a new row with a higher version, and the (kind,id,version) key rejects a reused
 /// version. Each evidence hash and each (bank_id,reference) pair can be registered to a transfer
 /// once and never reassigned.
 /// </summary>
 public static readonly Migration Schema=new(14,"CREATE TABLE fulfillment_records(kind TEXT NOT NULL,id TEXT NOT NULL,version INTEGER NOT NULL,order_id TEXT NOT NULL REFERENCES orders(id),data_json TEXT NOT NULL,actor TEXT NOT NULL,utc TEXT NOT NULL,reason TEXT NOT NULL,PRIMARY KEY(kind,id,version));\r\nCREATE INDEX fulfillment_order ON fulfillment_records(order_id,kind,id,version);\r\nCREATE TRIGGER fulfillment_update BEFORE UPDATE ON fulfillment_records BEGIN SELECT RAISE(ABORT,'履约历史不可覆盖'); END;\r\nCREATE TRIGGER fulfillment_delete BEFORE DELETE ON fulfillment_records BEGIN SELECT RAISE(ABORT,'履约历史不可删除'); END;\r\nCREATE TABLE payment_evidence(hash TEXT PRIMARY KEY,transfer_id TEXT NOT NULL);\r\nCREATE TRIGGER payment_evidence_update BEFORE UPDATE ON payment_evidence BEGIN SELECT RAISE(ABORT,'付款凭证不可改写'); END;\r\nCREATE TRIGGER payment_evidence_delete BEFORE DELETE ON payment_evidence BEGIN SELECT RAISE(ABORT,'付款凭证登记不可删除'); END;\r\nCREATE TABLE payment_references(bank_id TEXT NOT NULL,reference TEXT NOT NULL,transfer_id TEXT NOT NULL,PRIMARY KEY(bank_id,reference));\r\nCREATE TRIGGER payment_reference_update BEFORE UPDATE ON payment_references BEGIN SELECT RAISE(ABORT,'银行流水不可覆盖'); END;\r\nCREATE TRIGGER payment_reference_delete BEFORE DELETE ON payment_references BEGIN SELECT RAISE(ABORT,'银行流水不可删除'); END;");
}
