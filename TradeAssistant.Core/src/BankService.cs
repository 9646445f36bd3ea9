/*
 * Stores beneficiary bank accounts in SQLite and changes them in two steps under the session's
 * Gate lock. PrepareChange normalizes and validates the input, checks its revision against the
 * stored row, and keeps one preview under a random token for five minutes. ConfirmChange consumes
 * that token, requires the same actor plus reauthentication, rechecks the revision, then upserts
 * the account, adds a version row holding the record's JSON and appends an audit entry. Reads hide
 * disabled or unapproved accounts from non-admins.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TradeAssistant.Core;

/// <summary>Beneficiary bank account record.</summary>
public sealed record BankAccount
{
    /// <summary>
    /// Not a bank_accounts column: ReadAll takes it from the JSON of the version row at the current
    /// revision, and it is left out of serialized JSON when false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool TestOnly { get; init; }
    public string Id { get; init; } = "";
    /// <summary>
    /// Concurrency counter: 0 means not yet stored, and each confirmed change writes the previous
    /// value plus one.
    /// </summary>
    public int Revision { get; init; }
    public string Beneficiary { get; init; } = "";
    public string Currency { get; init; } = "USD";
    public string BankName { get; init; } = "";
    public string BankAddress { get; init; } = "";
    public string AccountNumber { get; init; } = "";
    public string SwiftBic { get; init; } = "";
    public string Intermediary { get; init; } = "";
    public string Notes { get; init; } = "";
    public bool Enabled { get; init; } = true;
    public bool Approved { get; init; }
    public string CreatedUtc { get; init; } = "";
    public string ModifiedUtc { get; init; } = "";
    public string CreatedBy { get; init; } = "";
    public string ModifiedBy { get; init; } = "";
}
/// <summary>
/// Before is null for a new account; Token is 64 hex characters built from 32 random bytes.
/// </summary>
public sealed record BankChangePreview(string Token, BankAccount? Before, BankAccount After, DateTime ExpiresUtc);
internal sealed record PendingBankChange(BankChangePreview Preview, string ActorId);

/// <summary>Approved administrator-controlled account records with confirmed change preview.</summary>
public sealed class BankService
{
    /// <summary>
    /// pending never holds more than one entry because PrepareChange clears it before adding.
    /// </summary>
    private AppSession s; private readonly Dictionary<string, PendingBankChange> pending = new();
    public BankService(AppSession session) => s = session;
    internal void ClearPending() => pending.Clear();

    /// <summary>
    /// The last column reads TestOnly from the version row whose revision equals the account's
    /// current one; COALESCE yields 0 when that row or key is absent.
    /// </summary>
    private IReadOnlyList<BankAccount> ReadAll() => s.Db.Query("SELECT id,revision,beneficiary,currency,bank_name,bank_address,account_number,swift_bic,intermediary,notes,enabled,approved,created_utc,modified_utc,created_by,modified_by,COALESCE((SELECT json_extract(v.data_json,'$.TestOnly') FROM bank_account_versions v WHERE v.bank_account_id=bank_accounts.id AND v.revision=bank_accounts.revision),0) FROM bank_accounts ORDER BY created_utc", r => new BankAccount { Id = r.GetString(0), Revision = r.GetInt32(1), Beneficiary = r.GetString(2), Currency = r.GetString(3), BankName = r.GetString(4), BankAddress = r.GetString(5), AccountNumber = r.GetString(6), SwiftBic = r.GetString(7), Intermediary = r.GetString(8), Notes = r.GetString(9), Enabled = r.GetInt64(10) == 1, Approved = r.GetInt64(11) == 1, CreatedUtc = r.GetString(12), ModifiedUtc = r.GetString(13), CreatedBy = r.GetString(14), ModifiedBy = r.GetString(15), TestOnly = r.GetInt64(16) == 1 });
    /// <summary>
    /// Admins get every row, including disabled and unapproved ones; other roles get only rows that
    /// are both enabled and approved.
    /// </summary>
    public IReadOnlyList<BankAccount> List() { lock (s.Gate) { var user = s.Auth.Require(Permission.ReadEnterprise); return ReadAll().Where(b => user.Role == UserRole.Admin || (b.Enabled && b.Approved)).ToArray(); } }
    public IReadOnlyList<BankAccount> ListApproved() { lock (s.Gate) { s.Auth.Require(Permission.ReadEnterprise); return ReadAll().Where(b => b.Enabled && b.Approved).ToArray(); } }
    public BankChangePreview PrepareChange(BankAccount input)
    {
        lock (s.Gate) { var actor = s.Auth.Require(Permission.ManageBank);
            // Trimming and upper-casing run before validation, so " usd " becomes "USD" and passes
            // the three-letter check; Intermediary and Notes are kept as given.
            input = input with { Beneficiary = input.Beneficiary.Trim(), BankName = input.BankName.Trim(), BankAddress = input.BankAddress.Trim(), AccountNumber = input.AccountNumber.Trim(), Currency = input.Currency.Trim().ToUpperInvariant(), SwiftBic = input.SwiftBic.Trim().ToUpperInvariant() };
            if (new[] { input.Beneficiary, input.BankName, input.AccountNumber, input.Currency }.Any(string.IsNullOrWhiteSpace)) throw new ArgumentException("请填写收款人、币种、银行名称和账号。");
            if (!Regex.IsMatch(input.Currency, "^[A-Z]{3}$")) throw new ArgumentException("币种请输入 3 位英文代码，例如 USD、EUR、CNY。");
            // An empty code is allowed; "ABCDEF12" (8) and "ABCDEF12XYZ" (11) match, while a 9- or
            // 10-character code fails.
            if (input.SwiftBic.Length > 0 && !Regex.IsMatch(input.SwiftBic, "^[A-Z]{6}[A-Z0-9]{2}([A-Z0-9]{3})?$")) throw new ArgumentException("SWIFT/BIC 应为 8 或 11 位有效格式；未知可留空并在备注中说明。");
            foreach (var text in new[] { input.Beneficiary, input.BankName, input.BankAddress, input.AccountNumber }) EnterpriseService.Limit(text, 500);
            EnterpriseService.Limit(input.Intermediary, 4000); EnterpriseService.Limit(input.Notes, 8000);
            // An empty Id means a new account with no Before; a non-empty Id must match a stored
            // row.
            var before = input.Id.Length == 0 ? null : ReadAll().SingleOrDefault(b => b.Id == input.Id) ?? throw new ArgumentException("银行账户不存在。");
            // A new account must arrive with Revision 0 and an edit with the stored revision, so
            // edits based on stale data are rejected.
            if ((before?.Revision ?? 0) != input.Revision) throw new InvalidOperationException("账户资料已变化，请重新打开。");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // A new account gets a 32-hex GUID id here, and After is always marked approved.
            var preview = new BankChangePreview(token, before, input with { Id = before?.Id ?? Guid.NewGuid().ToString("N"), Approved = true }, DateTime.UtcNow.AddMinutes(5));
            // Clearing drops any earlier unconfirmed preview, so only the latest token can be
            // confirmed.
            pending.Clear(); pending[token] = new(preview, actor.Id); return preview;
        }
    }
    public void CancelChange(string token) { lock (s.Gate) pending.Remove(token); }
    public BankAccount ConfirmChange(string token, string administratorPassword)
    {
        // The token is removed before the actor, expiry and password checks, so any failed
        // attempt, including a wrong password, uses it up.
        PendingBankChange change; lock (s.Gate) { var actor = s.Auth.Require(Permission.ManageBank); if (!pending.Remove(token, out change!) || change.ActorId != actor.Id || change.Preview.ExpiresUtc < DateTime.UtcNow) throw new InvalidOperationException("确认已失效，请重新核对账户。尚未保存任何修改。"); s.Auth.Reauthenticate(administratorPassword);
            // For a new account both sides are null unless a row with that id was stored after the
            // preview.
            var before = change.Preview.Before; var current = ReadAll().SingleOrDefault(b => b.Id == change.Preview.After.Id)?.Revision; if (current != before?.Revision) throw new InvalidOperationException("账户已被修改，请重新核对。");
            // An edit keeps the creation fields from Before; for example, Before at revision 3
            // gives 4, and a new account gets 1.
            var now = DateTime.UtcNow.ToString("O"); var after = change.Preview.After with { Revision = (before?.Revision ?? 0) + 1, CreatedBy = before?.CreatedBy ?? actor.Id, CreatedUtc = before?.CreatedUtc ?? now, ModifiedBy = actor.Id, ModifiedUtc = now };
            // On conflict the creation columns are left unchanged, and approved is written as the
            // literal 1.
            return s.Db.Write(() => { s.Db.Execute("INSERT INTO bank_accounts VALUES($id,$r,$beneficiary,$currency,$bank,$address,$account,$swift,$middle,$notes,$enabled,1,$ct,$mt,$cu,$mu) ON CONFLICT(id) DO UPDATE SET revision=excluded.revision,beneficiary=excluded.beneficiary,currency=excluded.currency,bank_name=excluded.bank_name,bank_address=excluded.bank_address,account_number=excluded.account_number,swift_bic=excluded.swift_bic,intermediary=excluded.intermediary,notes=excluded.notes,enabled=excluded.enabled,approved=excluded.approved,modified_utc=excluded.modified_utc,modified_by=excluded.modified_by", ("$id", after.Id), ("$r", after.Revision), ("$beneficiary", after.Beneficiary), ("$currency", after.Currency), ("$bank", after.BankName), ("$address", after.BankAddress), ("$account", after.AccountNumber), ("$swift", after.SwiftBic), ("$middle", after.Intermediary), ("$notes", after.Notes), ("$enabled", after.Enabled ? 1 : 0), ("$ct", after.CreatedUtc), ("$mt", after.ModifiedUtc), ("$cu", after.CreatedBy), ("$mu", after.ModifiedBy));
                // The audit label is chosen in order: a new account, then an enabled-state change
                // (enable or disable), otherwise a plain edit.
                s.Db.Execute("INSERT INTO bank_account_versions VALUES($v,$id,$r,$data,$t,$u)", ("$v", Guid.NewGuid().ToString("N")), ("$id", after.Id), ("$r", after.Revision), ("$data", EnterpriseService.Json(after)), ("$t", now), ("$u", actor.Id)); s.Audit.Append(actor, before is null ? "新增并批准银行账户" : before.Enabled != after.Enabled ? after.Enabled ? "启用银行账户" : "停用银行账户" : "修改银行账户", after.Id, before, after); return after; });
        }
    }
}
