/*
 * Defines append-only storage for versioned loading records, a loading feedback record, and a
 * safety policy whose clearances all have defaults.
 */
namespace TradeAssistant.Core;

public sealed record LoadingFeedback(string Id,string PlanId,int PlanVersion,string ShipmentId,int ShipmentVersion,int Packages,decimal NetKg,decimal GrossKg,decimal Cbm,string ContainerType,int ContainerCount,string Reason,string SourceScope,string Actor,string Utc);
public static class LoadingMigration
{
    /// <summary>
    /// Rows are keyed by kind, id and version, so a revision adds a new row. The triggers abort
    /// every UPDATE and DELETE, so stored history can only grow.
    /// </summary>
    public static readonly Migration Schema=new Migration(25,"CREATE TABLE loading_records(kind TEXT NOT NULL,id TEXT NOT NULL,version INTEGER NOT NULL,order_id TEXT,data_json TEXT NOT NULL,PRIMARY KEY(kind,id,version));\r\nCREATE INDEX loading_order ON loading_records(order_id,kind);\r\nCREATE TRIGGER loading_update BEFORE UPDATE ON loading_records BEGIN SELECT RAISE(ABORT,'装柜规划历史不可覆盖'); END;\r\nCREATE TRIGGER loading_delete BEFORE DELETE ON loading_records BEGIN SELECT RAISE(ABORT,'装柜规划历史不可删除'); END;");
}
/// <summary>
/// Every threshold has a default, so new LoadingSafetyPolicy() yields the PLAN-1.0 values.
/// </summary>
public sealed record LoadingSafetyPolicy(string Version="PLAN-1.0",decimal ConfirmedClearanceM=0.01m,decimal EstimatedClearanceM=0.03m,decimal PalletHeightAllowanceM=0.03m,decimal MixedSkuClearanceM=0.01m,decimal SoftIrregularClearanceM=0.05m,decimal OperatingClearanceM=0.02m);
