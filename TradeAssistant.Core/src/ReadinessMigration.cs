/*
 * Defines migration 29, which adds an append-only readiness_records table, plus read-only user
 * info, internal credential, and retention rule records. Rows are keyed by kind, id and version,
 * and triggers abort any update or delete.
 */
namespace TradeAssistant.Core;

using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

/// <summary>前置需求表版本顺序化，历史记录不可覆盖或删除。</summary>
public static class ReadinessMigration
{
    /// <summary>
    /// Because of the triggers, a change must be inserted as a new version; the index serves
    /// lookups by order, then kind.
    /// </summary>
    public static readonly Migration Schema = new(29, """
CREATE TABLE readiness_records(kind TEXT NOT NULL,id TEXT NOT NULL,version INTEGER NOT NULL,order_id TEXT NOT NULL,data_json TEXT NOT NULL,PRIMARY KEY(kind,id,version));
CREATE INDEX readiness_order ON readiness_records(order_id,kind);
CREATE TRIGGER readiness_update BEFORE UPDATE ON readiness_records BEGIN SELECT RAISE(ABORT,'前置需求历史不可覆盖'); END;
CREATE TRIGGER readiness_delete BEFORE DELETE ON readiness_records BEGIN SELECT RAISE(ABORT,'前置需求历史不可删除'); END;
""");
}

/// <summary>对外只暴露只读用户信息；口令材料仅留在实现内部。</summary>
public sealed record UserInfo(string Id, string Username, UserRole Role, bool Enabled);
/// <summary>
/// Kept internal, so the hash and lockout fields stay out of the public UserInfo.
/// </summary>
internal sealed record UserCredential(UserInfo User, string Hash, string Stamp, int Failures, string LockedUntil);

/// <summary>业务单据保留口径。</summary>
public sealed record RetentionRule(string Id, int Version, int Years, string SourceId, int SourceVersion,
    DateOnly VerifiedDate, string Scope);
