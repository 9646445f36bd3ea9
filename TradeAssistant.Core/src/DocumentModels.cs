/*
 * Defines the stored shapes of final documents and previews, and the schema migration for
 * templates, document records, final copies and events. The database triggers make these tables
 * append-only and keep a document's state moving forward only.
 */
using System.Text.Json.Serialization;

namespace TradeAssistant.Core;

public sealed record ManagedDocumentFile(string Extension,string RelativePath,string Sha256,long Length);
public sealed record DocumentFinal(string DocumentId,string OrderId,string QuoteId,string BaselineId,int Version,string TemplateId,int TemplateVersion,string EngineVersion,DocumentSnapshot Snapshot,ManagedDocumentFile[] Files,string GeneratedBy,string GeneratedUtc);
public sealed record DocumentPreview(string Token,DocumentOutput[] Files,DocumentIssue[] Issues);

public static class DocumentMigration
{
    /// <summary>
    /// Runs as migration 11. Template versions, final copies and events can never be updated or
    /// deleted, and records can never be deleted. FINAL or SENT may only move to SENT or VOID, and
    /// VOID stays VOID. Once a record is FINAL, SENT or VOID, its order, quote, type, version and
    /// the JSON Snapshot, Template, Options and Number are fixed, while other parts of data_json
    /// and revision may still change.
    /// </summary>
    public static readonly Migration Schema = new(11,"""
CREATE TABLE document_templates(template_id TEXT NOT NULL,version INTEGER NOT NULL,data_json TEXT NOT NULL,PRIMARY KEY(template_id,version));
CREATE TRIGGER document_template_update BEFORE UPDATE ON document_templates BEGIN SELECT RAISE(ABORT,'模板版本不可覆盖'); END;
CREATE TRIGGER document_template_delete BEFORE DELETE ON document_templates BEGIN SELECT RAISE(ABORT,'模板版本不可删除'); END;
CREATE TABLE document_records(id TEXT PRIMARY KEY,order_id TEXT NOT NULL REFERENCES orders(id),quote_id TEXT NOT NULL REFERENCES quotation_versions(id),document_type TEXT NOT NULL,version INTEGER NOT NULL,state TEXT NOT NULL CHECK(state IN ('DRAFT','REVIEWED','FINAL','SENT','VOID')),revision INTEGER NOT NULL,data_json TEXT NOT NULL,UNIQUE(order_id,document_type,version));
CREATE TRIGGER document_record_delete BEFORE DELETE ON document_records BEGIN SELECT RAISE(ABORT,'文档记录不可删除'); END;
CREATE TRIGGER document_state_frozen BEFORE UPDATE ON document_records WHEN (OLD.state IN ('FINAL','SENT') AND NEW.state NOT IN ('SENT','VOID')) OR (OLD.state='VOID' AND NEW.state<>'VOID') BEGIN SELECT RAISE(ABORT,'正式状态不得回退'); END;
CREATE TABLE document_finals(document_id TEXT PRIMARY KEY REFERENCES document_records(id),data_json TEXT NOT NULL);
CREATE TRIGGER document_final_update BEFORE UPDATE ON document_finals BEGIN SELECT RAISE(ABORT,'正式文档不可覆盖'); END;
CREATE TRIGGER document_final_delete BEFORE DELETE ON document_finals BEGIN SELECT RAISE(ABORT,'正式文档不可删除'); END;
CREATE TABLE document_events(id TEXT PRIMARY KEY,document_id TEXT NOT NULL REFERENCES document_records(id),kind TEXT NOT NULL,recipient_or_reason TEXT NOT NULL,actor TEXT NOT NULL,utc TEXT NOT NULL);
CREATE TRIGGER document_event_update BEFORE UPDATE ON document_events BEGIN SELECT RAISE(ABORT,'文档事件不可覆盖'); END;
CREATE TRIGGER document_event_delete BEFORE DELETE ON document_events BEGIN SELECT RAISE(ABORT,'文档事件不可删除'); END;
CREATE TRIGGER document_record_frozen BEFORE UPDATE ON document_records WHEN OLD.state IN ('FINAL','SENT','VOID') AND (NEW.order_id<>OLD.order_id OR NEW.quote_id<>OLD.quote_id OR NEW.document_type<>OLD.document_type OR NEW.version<>OLD.version OR json_extract(NEW.data_json,'$.Snapshot')<>json_extract(OLD.data_json,'$.Snapshot') OR json_extract(NEW.data_json,'$.Template')<>json_extract(OLD.data_json,'$.Template') OR json_extract(NEW.data_json,'$.Options')<>json_extract(OLD.data_json,'$.Options') OR json_extract(NEW.data_json,'$.Number')<>json_extract(OLD.data_json,'$.Number')) BEGIN SELECT RAISE(ABORT,'正式文档内容不可覆盖'); END;
""");
}
