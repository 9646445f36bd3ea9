/*
 * Keeps a hash-chained log of user actions in the audit_events table. Append links each new row to
 * the entry_hash of the row with the highest sequence, or to "GENESIS" for the first row, and
 * stores a SHA-256 over the row's fields plus that link. Verify walks every row in sequence order
 * and recomputes the chain, so an edited, removed or reordered row makes it throw.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TradeAssistant.Core;
public sealed record AuditEvent(long Sequence, string Id, string ActorId, string ActorName, string Action, string TargetId, string BeforeJson, string AfterJson, string OccurredUtc, string PreviousHash, string EntryHash);
public sealed class AuditService
{
    private AppSession session;
    public AuditService(AppSession session) { this.session = session; }
    /// <summary>
    /// Hashes a JSON array of the fields in a fixed order. Sequence and EntryHash are left out, so
    /// the hash taken in Append (where both are still placeholders) equals the one Verify
    /// recomputes from the stored row.
    /// </summary>
    internal static string Calculate(AuditEvent e) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[]{e.Id,e.ActorId,e.ActorName,e.Action,e.TargetId,e.BeforeJson,e.AfterJson,e.OccurredUtc,e.PreviousHash}))));
    internal void Append(UserInfo actor, string action, string target, object? before, object? after)
    {
        // An empty table yields null, so the first entry links to "GENESIS", the same start value
        // Verify uses.
        var previous = session.Db.Scalar("SELECT entry_hash FROM audit_events ORDER BY sequence DESC LIMIT 1") as string ?? "GENESIS";
        var e = new AuditEvent(0, Guid.NewGuid().ToString("N"), actor.Id, actor.Username, action, target, JsonSerializer.Serialize(before), JsonSerializer.Serialize(after), DateTime.UtcNow.ToString("O"), previous, "");
        session.Db.Execute("INSERT INTO audit_events(id,actor_id,actor_name,action,target_id,before_json,after_json,occurred_utc,previous_hash,entry_hash) VALUES($id,$actor,$name,$action,$target,$before,$after,$time,$previous,$hash)", ("$id", e.Id), ("$actor", actor.Id), ("$name", actor.Username), ("$action", action), ("$target", target), ("$before", e.BeforeJson), ("$after", e.AfterJson), ("$time", e.OccurredUtc), ("$previous", previous), ("$hash", Calculate(e)));
    }
    internal static IReadOnlyList<AuditEvent> Read(Database db) => db.Query("SELECT sequence,id,actor_id,actor_name,action,target_id,before_json,after_json,occurred_utc,previous_hash,entry_hash FROM audit_events ORDER BY sequence", r => new AuditEvent(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9), r.GetString(10)));
    /// <summary>
    /// Only holders of ManageUsers may read the log; a null target returns every event.
    /// </summary>
    public IReadOnlyList<AuditEvent> List(string? target = null) { lock (session.Gate) { session.Auth.Require(Permission.ManageUsers); return Read(session.Db).Where(e => target is null || e.TargetId == target).ToArray(); } }
    internal static void Verify(Database db)
    {
        if (db.SchemaVersion < 4) return;
        var previous = "GENESIS"; long expected = 0;
        foreach (var e in Read(db))
        {
            // Sequence must run 1, 2, 3… with no gap: rows numbered 1, 2, 4 fail at the third row,
            // because expected is 3 there.
            if (e.PreviousHash != previous || e.EntryHash != Calculate(e) || e.Sequence != ++expected) throw new InvalidDataException("操作日志完整性检查失败，已停止启动。");
            previous = e.EntryHash;
        }
    }
}
