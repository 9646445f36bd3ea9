/*
 * Creates schema migration 10 for pricing: a catalog keyed by kind and code, numbered policy
 * versions, one workspace per order, versioned cost sheets and items, and quotation versions each
 * with a state row. Triggers abort any UPDATE or DELETE on the catalog, policies, cost sheets,
 * cost items and quotation versions, making them append-only; workspaces stay editable, and
 * quotation states can change but not be deleted.
 */
using System.Text.Json;
namespace TradeAssistant.Core;
/// <summary>
/// The orders table must already exist, since workspaces, cost sheets and quotations reference
/// orders(id). UNIQUE(order_id,id) on cost_sheets gives the composite foreign key in
/// quotation_versions a target, so a quote can only point at a cost sheet of the same order. A
/// reused request_id fails the insert through its UNIQUE constraint, and status accepts only the
/// seven listed values.
/// </summary>
public static class PricingMigration{public static readonly Migration Schema=new(10,@"CREATE TABLE pricing_catalog(kind TEXT NOT NULL,code TEXT NOT NULL,data_json TEXT NOT NULL,PRIMARY KEY(kind,code));
CREATE TRIGGER pricing_catalog_update BEFORE UPDATE ON pricing_catalog BEGIN SELECT RAISE(ABORT,'标准定义不可覆盖，请使用新标识'); END;
CREATE TRIGGER pricing_catalog_delete BEFORE DELETE ON pricing_catalog BEGIN SELECT RAISE(ABORT,'标准定义不可删除'); END;
CREATE TABLE pricing_policies(version INTEGER PRIMARY KEY,data_json TEXT NOT NULL,created_utc TEXT NOT NULL);
CREATE TRIGGER pricing_policy_update BEFORE UPDATE ON pricing_policies BEGIN SELECT RAISE(ABORT,'阈值版本不可覆盖'); END;
CREATE TRIGGER pricing_policy_delete BEFORE DELETE ON pricing_policies BEGIN SELECT RAISE(ABORT,'阈值版本不可删除'); END;
CREATE TABLE pricing_workspaces(order_id TEXT PRIMARY KEY REFERENCES orders(id),revision INTEGER NOT NULL,data_json TEXT NOT NULL);
CREATE TABLE cost_sheets(id TEXT PRIMARY KEY,order_id TEXT NOT NULL REFERENCES orders(id),version INTEGER NOT NULL,data_json TEXT NOT NULL,UNIQUE(order_id,version),UNIQUE(order_id,id));
CREATE TABLE cost_items(sheet_id TEXT NOT NULL REFERENCES cost_sheets(id),item_id TEXT NOT NULL,data_json TEXT NOT NULL,PRIMARY KEY(sheet_id,item_id));
CREATE TRIGGER cost_sheet_update BEFORE UPDATE ON cost_sheets BEGIN SELECT RAISE(ABORT,'成本版本不可覆盖'); END;
CREATE TRIGGER cost_sheet_delete BEFORE DELETE ON cost_sheets BEGIN SELECT RAISE(ABORT,'成本版本不可删除'); END;
CREATE TRIGGER cost_item_update BEFORE UPDATE ON cost_items BEGIN SELECT RAISE(ABORT,'成本项目历史不可覆盖'); END;
CREATE TRIGGER cost_item_delete BEFORE DELETE ON cost_items BEGIN SELECT RAISE(ABORT,'成本项目历史不可删除'); END;
CREATE TABLE quotation_versions(id TEXT PRIMARY KEY,order_id TEXT NOT NULL REFERENCES orders(id),version INTEGER NOT NULL,cost_sheet_id TEXT NOT NULL,request_id TEXT NOT NULL UNIQUE,data_json TEXT NOT NULL,customer_json TEXT NOT NULL,UNIQUE(order_id,version),FOREIGN KEY(order_id,cost_sheet_id) REFERENCES cost_sheets(order_id,id));
CREATE TABLE quotation_states(quote_id TEXT PRIMARY KEY REFERENCES quotation_versions(id),status TEXT NOT NULL CHECK(status IN('DRAFT','READY','SENT','ACCEPTED','REJECTED','REVISED','EXPIRED')),needs_recheck INTEGER NOT NULL DEFAULT 0,revision INTEGER NOT NULL,reason TEXT NOT NULL DEFAULT '');
CREATE TRIGGER quotation_update BEFORE UPDATE ON quotation_versions BEGIN SELECT RAISE(ABORT,'报价版本不可覆盖'); END;
CREATE TRIGGER quotation_delete BEFORE DELETE ON quotation_versions BEGIN SELECT RAISE(ABORT,'报价版本不可删除'); END;
CREATE TRIGGER quotation_state_delete BEFORE DELETE ON quotation_states BEGIN SELECT RAISE(ABORT,'报价状态不可删除'); END;");}
