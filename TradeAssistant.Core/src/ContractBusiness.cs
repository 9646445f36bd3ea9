/*
 * Defines migration 28, which creates one SQLite table for contract business records, and the
 * record types that describe reviews, supplier confirmations, handling policies and bindings.
 * Triggers abort every UPDATE and DELETE, so stored rows are append-only.
 */
namespace TradeAssistant.Core;
public static class ContractBusinessMigration
{
 /// <summary>
 /// Each record's payload lives in data_json. The composite key makes an id unique only within its
 /// kind, and the (order_id, kind) index serves per-order lookups. Because of the triggers, a
 /// changed record must be inserted as a new row under a new id.
 /// </summary>
 public static readonly Migration Schema=new(28,"CREATE TABLE contract_business_records(kind TEXT NOT NULL,id TEXT NOT NULL,order_id TEXT NOT NULL,data_json TEXT NOT NULL,PRIMARY KEY(kind,id));\r\nCREATE INDEX contract_business_order ON contract_business_records(order_id,kind);\r\nCREATE TRIGGER contract_business_update BEFORE UPDATE ON contract_business_records BEGIN SELECT RAISE(ABORT,'合同业务快照与原件不可覆盖'); END;\r\nCREATE TRIGGER contract_business_delete BEFORE DELETE ON contract_business_records BEGIN SELECT RAISE(ABORT,'合同业务历史不可删除'); END;");
}
/// <summary>
/// Timestamps are carried as plain strings in the Utc fields, not parsed dates.
/// </summary>
public sealed record OriginalDocumentReview(string Id,string OriginalId,string OrderId,string Status,string Evidence,string Actor,string Utc); public sealed record SupplierContractConfirmation(string Id,string DocumentId,string OrderId,string BaselineId,string SupplierId,string Evidence,string Actor,string Utc); public sealed record ContractHandlingPolicy(string Id,int Version,string Name,string Advice,string ReviewEvidence,string Actor,string Utc); public sealed record ContractBinding(string DocumentId,string OrderId,string Kind,string SourceId,ContractSource Source,string Actor,string Utc);
