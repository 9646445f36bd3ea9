/*
 * Defines an order revision and the SQLite migration that stores deal baselines, their states,
 * revisions, dependency rule packs, revision impacts, impact reviews and node recheck evidence.
 * Triggers abort every update and delete on baselines, packs, impacts, reviews and rechecks, so
 * these tables only grow. A baseline state must name the same order as its baseline, and at most
 * one state per order may be CURRENT. States only move forward: CURRENT may become only
 * SUPERSEDED, SUPERSEDED and CANCELLED never change, and confirmed_utc is fixed once a state
 * leaves DRAFT. States and revisions can never be deleted.
 */
namespace TradeAssistant.Core;
/// <summary>
/// A requested change to an order, measured against the baseline in FromBaseline; ProposedChanges,
/// ConfirmedAt and NewBaselineId may be null, and the last two are null by default. In
/// order_revisions the id, order and source baseline can never be rewritten, and a row whose status
/// is CONFIRMED or CANCELLED rejects every update, so a finished revision stays as stored. Impacts
/// are unique per revision, rule version and target, and rechecks are unique per revision, node
/// instance and rule version. Because updates are refused, assessing the same revision again under
/// a newer dependency pack version adds rows rather than replacing them.
/// </summary>
public sealed record OrderRevision(string Id,string OrderId,string FromBaseline,DealTerms? ProposedChanges,string Reason,string RequestedBy,string RequestedAt,RevisionStatus Status,int EditVersion,int DependencyVersion,string? ConfirmedAt=null,string? NewBaselineId=null);
/// 必须是订单流程的线性前缀，不能二次覆盖已固化的成交快照。
public static class BaselineMigration{public static readonly Migration Schema=new(13,"""
CREATE TABLE deal_baselines(id TEXT PRIMARY KEY,order_id TEXT NOT NULL REFERENCES orders(id),version INTEGER NOT NULL,quote_id TEXT NOT NULL REFERENCES quotation_versions(id),data_json TEXT NOT NULL,UNIQUE(order_id,version));
CREATE TRIGGER deal_baseline_update BEFORE UPDATE ON deal_baselines BEGIN SELECT RAISE(ABORT,'成交快照不可覆盖'); END;
CREATE TRIGGER deal_baseline_delete BEFORE DELETE ON deal_baselines BEGIN SELECT RAISE(ABORT,'成交快照不可删除'); END;
CREATE TABLE deal_baseline_states(id TEXT PRIMARY KEY REFERENCES deal_baselines(id),order_id TEXT NOT NULL REFERENCES orders(id),status TEXT NOT NULL CHECK(status IN ('DRAFT','CURRENT','SUPERSEDED','CANCELLED')),confirmed_utc TEXT);
CREATE TRIGGER deal_state_match BEFORE INSERT ON deal_baseline_states WHEN NEW.order_id<>(SELECT order_id FROM deal_baselines WHERE id=NEW.id) BEGIN SELECT RAISE(ABORT,'成交状态订单引用不匹配'); END;
CREATE UNIQUE INDEX one_current_deal ON deal_baseline_states(order_id) WHERE status='CURRENT';
CREATE TRIGGER deal_state_identity BEFORE UPDATE ON deal_baseline_states WHEN NEW.id<>OLD.id OR NEW.order_id<>OLD.order_id OR (OLD.status='CURRENT' AND NEW.status NOT IN ('CURRENT','SUPERSEDED')) OR (OLD.status<>'DRAFT' AND NEW.confirmed_utc IS NOT OLD.confirmed_utc) OR (OLD.status IN ('SUPERSEDED','CANCELLED') AND NEW.status<>OLD.status) BEGIN SELECT RAISE(ABORT,'成交状态不可回退'); END;
CREATE TRIGGER deal_state_delete BEFORE DELETE ON deal_baseline_states BEGIN SELECT RAISE(ABORT,'成交状态不可删除'); END;
CREATE TABLE order_revisions(id TEXT PRIMARY KEY,order_id TEXT NOT NULL REFERENCES orders(id),from_baseline TEXT NOT NULL REFERENCES deal_baselines(id),status TEXT NOT NULL CHECK(status IN ('DRAFT','REVIEWING','CONFIRMED','CANCELLED')),data_json TEXT NOT NULL);
CREATE TRIGGER revision_delete BEFORE DELETE ON order_revisions BEGIN SELECT RAISE(ABORT,'订单变更不可删除'); END;
CREATE TRIGGER revision_frozen BEFORE UPDATE ON order_revisions WHEN OLD.status IN ('CONFIRMED','CANCELLED') OR NEW.id<>OLD.id OR NEW.order_id<>OLD.order_id OR NEW.from_baseline<>OLD.from_baseline BEGIN SELECT RAISE(ABORT,'已结束变更不可覆盖'); END;
CREATE TABLE dependency_packs(version INTEGER PRIMARY KEY,data_json TEXT NOT NULL);
CREATE TRIGGER dependency_update BEFORE UPDATE ON dependency_packs BEGIN SELECT RAISE(ABORT,'依赖规则不可覆盖'); END;
CREATE TRIGGER dependency_delete BEFORE DELETE ON dependency_packs BEGIN SELECT RAISE(ABORT,'依赖规则不可删除'); END;
CREATE TABLE revision_impacts(id TEXT PRIMARY KEY,revision_id TEXT NOT NULL REFERENCES order_revisions(id),order_id TEXT NOT NULL REFERENCES orders(id),rule_version INTEGER NOT NULL,target TEXT NOT NULL,data_json TEXT NOT NULL,UNIQUE(revision_id,rule_version,target));
CREATE TRIGGER impact_update BEFORE UPDATE ON revision_impacts BEGIN SELECT RAISE(ABORT,'变更影响不可覆盖'); END;
CREATE TRIGGER impact_delete BEFORE DELETE ON revision_impacts BEGIN SELECT RAISE(ABORT,'变更影响不可删除'); END;
CREATE TABLE impact_reviews(impact_id TEXT PRIMARY KEY REFERENCES revision_impacts(id),actor TEXT NOT NULL,utc TEXT NOT NULL,note TEXT NOT NULL);
CREATE TRIGGER impact_review_update BEFORE UPDATE ON impact_reviews BEGIN SELECT RAISE(ABORT,'检查记录不可覆盖'); END;
CREATE TRIGGER impact_review_delete BEFORE DELETE ON impact_reviews BEGIN SELECT RAISE(ABORT,'检查记录不可删除'); END;
CREATE TABLE baseline_node_rechecks(revision_id TEXT NOT NULL REFERENCES order_revisions(id),node_instance_id TEXT NOT NULL REFERENCES flow_node_instances(id),rule_version INTEGER NOT NULL,original_completed_utc TEXT,changes_json TEXT NOT NULL,created_utc TEXT NOT NULL,actor TEXT NOT NULL,PRIMARY KEY(revision_id,node_instance_id,rule_version));
CREATE TRIGGER baseline_recheck_update BEFORE UPDATE ON baseline_node_rechecks BEGIN SELECT RAISE(ABORT,'重新检查证据不可覆盖'); END;
CREATE TRIGGER baseline_recheck_delete BEFORE DELETE ON baseline_node_rechecks BEGIN SELECT RAISE(ABORT,'重新检查证据不可删除'); END;
""");}
