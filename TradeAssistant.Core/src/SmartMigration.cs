/*
 * Defines a schema migration that adds five assist tables, each storing a JSON payload beside the
 * keys used for references and lookups, and makes all of them append-only through triggers that
 * abort any UPDATE or DELETE.
 */
namespace TradeAssistant.Core;
public static class SmartMigration{
/// <summary>
/// Each trigger runs BEFORE the change and calls RAISE(ABORT), so the statement fails and its
/// changes are undone. The UNIQUE dedup_key makes a repeated message insert fail.
/// UNIQUE(analysis_id,candidate_id) allows one decision per candidate in an analysis, and the
/// triggers keep that decision from being revised.
/// </summary>
public static readonly Migration Schema=new(18,@"CREATE TABLE assist_messages(id TEXT PRIMARY KEY,order_id TEXT NOT NULL REFERENCES orders(id),dedup_key TEXT NOT NULL UNIQUE,data_json TEXT NOT NULL);
CREATE TABLE assist_analyses(id TEXT PRIMARY KEY,message_id TEXT NOT NULL REFERENCES assist_messages(id),data_json TEXT NOT NULL);
CREATE TABLE assist_questions(id TEXT PRIMARY KEY,order_id TEXT NOT NULL REFERENCES orders(id),data_json TEXT NOT NULL);
CREATE TABLE assist_decisions(id TEXT PRIMARY KEY,analysis_id TEXT NOT NULL REFERENCES assist_analyses(id),candidate_id TEXT NOT NULL,data_json TEXT NOT NULL,UNIQUE(analysis_id,candidate_id));
CREATE TABLE assist_packs(version TEXT PRIMARY KEY,data_json TEXT NOT NULL);
CREATE TRIGGER assist_message_update BEFORE UPDATE ON assist_messages BEGIN SELECT RAISE(ABORT,'沟通原文不可覆盖'); END;
CREATE TRIGGER assist_message_delete BEFORE DELETE ON assist_messages BEGIN SELECT RAISE(ABORT,'沟通原文不可删除'); END;
CREATE TRIGGER assist_analysis_update BEFORE UPDATE ON assist_analyses BEGIN SELECT RAISE(ABORT,'解析证据不可覆盖'); END;
CREATE TRIGGER assist_analysis_delete BEFORE DELETE ON assist_analyses BEGIN SELECT RAISE(ABORT,'解析证据不可删除'); END;
CREATE TRIGGER assist_question_update BEFORE UPDATE ON assist_questions BEGIN SELECT RAISE(ABORT,'询问记录不可覆盖'); END;
CREATE TRIGGER assist_question_delete BEFORE DELETE ON assist_questions BEGIN SELECT RAISE(ABORT,'询问记录不可删除'); END;
CREATE TRIGGER assist_decision_update BEFORE UPDATE ON assist_decisions BEGIN SELECT RAISE(ABORT,'确认记录不可覆盖'); END;
CREATE TRIGGER assist_decision_delete BEFORE DELETE ON assist_decisions BEGIN SELECT RAISE(ABORT,'确认记录不可删除'); END;
CREATE TRIGGER assist_pack_update BEFORE UPDATE ON assist_packs BEGIN SELECT RAISE(ABORT,'术语版本不可覆盖'); END;
CREATE TRIGGER assist_pack_delete BEFORE DELETE ON assist_packs BEGIN SELECT RAISE(ABORT,'术语版本不可删除'); END;");}
