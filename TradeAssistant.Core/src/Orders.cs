/*
 * Holds the fixed list of trade flow stage names and the SQLite schema for orders and their flows.
 * The schema covers business records, snapshots, flow definitions, per-order flow and node
 * instances, task drafts, waits and flow event history. Database triggers turn deletes of business
 * rows into errors and keep snapshots, flow definitions and events append-only. The SQL is handed
 * to Migration together with the number 8.
 */
using System.Text.Json;

namespace TradeAssistant.Core;
/// <summary>
/// Stage labels in a fixed order, from learning what the customer wants through to documents,
/// payment, receipt and closing; the array index gives each stage's position.
/// </summary>
public static class FlowStages
{
	/// <summary>
	/// Seven entries; code that indexes this array must stay in the range 0 to 6.
	/// </summary>
	public static readonly string[] Names =
	[
		"搞清客户要什么",
		"检查出口/进口要求",
		"算价格并报价",
		"确认订单、合同和收款",
		"准备和检查货物",
		"安排发货",
		"单证、收款、收货和结束"
	];
}
/// <summary>
/// The orders table names order_snapshots in a foreign key before that table is created, which
/// SQLite accepts because foreign keys are checked only when rows are written.
/// </summary>
public static class OrderMigration
{
	/// <summary>
	/// The composite key (id, accepted_baseline_snapshot_id) must match order_snapshots(order_id,
	/// id), so an accepted baseline can only be a snapshot of that same order; the
	/// UNIQUE(order_id,id) on snapshots exists to back this key. Each order has at most one flow
	/// instance, each node id appears once per order, and each node instance has at most one task.
	/// The partial index one_active_wait allows many ended waits per node instance but only one
	/// with a null ended_utc. Any update or delete blocked by a trigger aborts the statement with
	/// the trigger's message.
	/// </summary>
	public static readonly Migration Schema=new(8,"""
CREATE TABLE order_sequences(year INTEGER PRIMARY KEY,last_number INTEGER NOT NULL);
CREATE TABLE orders(id TEXT PRIMARY KEY,business_number TEXT NOT NULL UNIQUE,status TEXT NOT NULL CHECK(status IN('Draft','Active','Waiting','Paused','Cancelled','Completed','Archived')),revision INTEGER NOT NULL,data_json TEXT NOT NULL,created_utc TEXT NOT NULL,updated_utc TEXT NOT NULL,accepted_baseline_snapshot_id TEXT,FOREIGN KEY(id,accepted_baseline_snapshot_id) REFERENCES order_snapshots(order_id,id));
CREATE TABLE order_items(id TEXT PRIMARY KEY,order_id TEXT NOT NULL REFERENCES orders(id),product_id TEXT REFERENCES master_records(id),product_version_id TEXT REFERENCES master_revisions(id),data_json TEXT NOT NULL);
CREATE INDEX order_items_order ON order_items(order_id);
CREATE TABLE order_snapshots(id TEXT PRIMARY KEY,order_id TEXT NOT NULL REFERENCES orders(id),revision INTEGER NOT NULL,kind TEXT NOT NULL,data_json TEXT NOT NULL,created_utc TEXT NOT NULL,created_by TEXT NOT NULL REFERENCES users(id),UNIQUE(order_id,revision,kind),UNIQUE(order_id,id));
CREATE TRIGGER order_snapshot_update BEFORE UPDATE ON order_snapshots BEGIN SELECT RAISE(ABORT,'订单快照不可覆盖'); END;
CREATE TRIGGER order_snapshot_delete BEFORE DELETE ON order_snapshots BEGIN SELECT RAISE(ABORT,'订单快照不可删除'); END;
CREATE TRIGGER order_delete BEFORE DELETE ON orders BEGIN SELECT RAISE(ABORT,'业务记录不可永久删除'); END;
CREATE TABLE flow_definitions(version INTEGER PRIMARY KEY,data_json TEXT NOT NULL,sha256 TEXT NOT NULL,created_utc TEXT NOT NULL);
CREATE TRIGGER flow_definition_update BEFORE UPDATE ON flow_definitions BEGIN SELECT RAISE(ABORT,'流程定义不可覆盖'); END;
CREATE TRIGGER flow_definition_delete BEFORE DELETE ON flow_definitions BEGIN SELECT RAISE(ABORT,'流程定义不可删除'); END;
CREATE TABLE flow_instances(id TEXT PRIMARY KEY,order_id TEXT NOT NULL UNIQUE REFERENCES orders(id),software_version TEXT NOT NULL,created_flow_version INTEGER NOT NULL REFERENCES flow_definitions(version),flow_version INTEGER NOT NULL REFERENCES flow_definitions(version),created_utc TEXT NOT NULL);
CREATE TABLE flow_node_instances(id TEXT PRIMARY KEY,flow_instance_id TEXT NOT NULL REFERENCES flow_instances(id),order_id TEXT NOT NULL REFERENCES orders(id),node_id TEXT NOT NULL,node_version INTEGER NOT NULL,flow_version INTEGER NOT NULL REFERENCES flow_definitions(version),status TEXT NOT NULL CHECK(status IN('NOT_STARTED','AVAILABLE','IN_PROGRESS','WAITING','COMPLETE','SKIPPED','BLOCKED','NEEDS_RECHECK')),data_json TEXT NOT NULL,UNIQUE(order_id,node_id));
CREATE TABLE tasks(id TEXT PRIMARY KEY,node_instance_id TEXT NOT NULL UNIQUE REFERENCES flow_node_instances(id),draft TEXT NOT NULL DEFAULT '',revision INTEGER NOT NULL DEFAULT 0,saved_utc TEXT NOT NULL);
CREATE TABLE waiting(id TEXT PRIMARY KEY,order_id TEXT NOT NULL REFERENCES orders(id),node_instance_id TEXT NOT NULL REFERENCES flow_node_instances(id),kind TEXT NOT NULL CHECK(kind IN('Customer','Supplier','Internal','Official','Other')),reason TEXT NOT NULL,started_utc TEXT NOT NULL,ended_utc TEXT,created_by TEXT NOT NULL REFERENCES users(id));
CREATE UNIQUE INDEX one_active_wait ON waiting(node_instance_id) WHERE ended_utc IS NULL;
CREATE TABLE flow_events(id INTEGER PRIMARY KEY AUTOINCREMENT,order_id TEXT NOT NULL REFERENCES orders(id),node_instance_id TEXT NOT NULL REFERENCES flow_node_instances(id),action TEXT NOT NULL,before_json TEXT,after_json TEXT NOT NULL,created_utc TEXT NOT NULL,created_by TEXT NOT NULL REFERENCES users(id));
CREATE TRIGGER flow_event_update BEFORE UPDATE ON flow_events BEGIN SELECT RAISE(ABORT,'流程历史不可覆盖'); END;
CREATE TRIGGER flow_event_delete BEFORE DELETE ON flow_events BEGIN SELECT RAISE(ABORT,'流程历史不可删除'); END;
CREATE TRIGGER flow_instance_delete BEFORE DELETE ON flow_instances BEGIN SELECT RAISE(ABORT,'流程不可删除'); END;
CREATE TRIGGER flow_node_delete BEFORE DELETE ON flow_node_instances BEGIN SELECT RAISE(ABORT,'流程节点不可删除'); END;
CREATE TRIGGER waiting_delete BEFORE DELETE ON waiting BEGIN SELECT RAISE(ABORT,'等待历史不可删除'); END;
""");
}
