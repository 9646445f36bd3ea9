/*
 * Handles user accounts and sign-in for an AppSession. PasswordHasher stores passwords as a
 * four-part '$'-separated PBKDF2-SHA256 string and checks them with a fixed-time comparison.
 * AuthenticationService keeps the signed-in credential in memory, and each Require re-reads the
 * user row, so disabling a user, changing a role or issuing a new security stamp ends that session
 * on its next call. Changes go through Db.Write together with an audit entry, and the public
 * methods take session.Gate.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace TradeAssistant.Core;

public static class PasswordHasher
{
    /// <summary>
    /// Lowest iteration count Verify accepts; Hash always writes exactly this value.
    /// </summary>
    public const int Iterations = 600_000;
    public static string Hash(string password)
    {
        // Length is checked before hashing, so a 200-character password is rejected rather than
        // truncated.
        if (password.Length < 12 || password.Length > 128) throw new ArgumentException("密码请使用 12～128 个字符，可使用容易记住的长句子。");
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        return $"PBKDF2-SHA256${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
    }
    public static bool Verify(string password, string encoded)
    {
        if (password.Length > 128) return false;
        try
        {
            var parts = encoded.Split('$');
            // Rejects any string not shaped like Hash's output, and bounds the iteration count
            // between Iterations and 2,000,000 so a stored value cannot ask for fewer rounds or
            // unbounded work.
            if (parts.Length != 4 || parts[0] != "PBKDF2-SHA256" || !int.TryParse(parts[1], out var iterations) || iterations < Iterations || iterations > 2_000_000) return false;
            var salt = Convert.FromBase64String(parts[2]);
            var expected = Convert.FromBase64String(parts[3]);
            // Malformed base64 throws FormatException, caught below; well-formed but wrong-length
            // parts return false.
            if (salt.Length != 16 || expected.Length != 32) return false;
            var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException) { return false; }
    }
}

public sealed class AuthenticationService
{
    private readonly AppSession session;
    /// <summary>
    /// Snapshot of the signed-in row, including its security stamp; null when nobody is signed in.
    /// </summary>
    private UserCredential? current;
    internal AuthenticationService(AppSession session) { this.session = session; }
    public bool NeedsInitialization { get { lock (session.Gate) return Convert.ToInt64(session.Db.Scalar("SELECT COUNT(*) FROM users")) == 0L; } }
    /// <summary>
    /// Goes through Require, so a stale session is cleared here too and reported as null instead of
    /// an exception.
    /// </summary>
    public UserInfo? CurrentUser { get { lock (session.Gate) { try { return Require(Permission.ReadEnterprise); } catch (UnauthorizedAccessException) { return null; } } } }

    /// <summary>
    /// SingleOrDefault throws if two rows ever share a normalized name.
    /// </summary>
    internal static UserCredential? Find(Database db, string normalized) => db.Query("SELECT id,username,role,enabled,password_hash,security_stamp,failed_attempts,locked_until_utc FROM users WHERE normalized_name=$n", r => new UserCredential(new(r.GetString(0), r.GetString(1), Enum.Parse<UserRole>(r.GetString(2)), r.GetInt64(3) == 1L), r.GetString(4), r.GetString(5), r.GetInt32(6), r.IsDBNull(7) ? null : r.GetString(7)), ("$n", normalized)).SingleOrDefault();
    /// <summary>
    /// Trimming, Unicode normalization and upper-casing make " alice" and "ALICE" resolve to the
    /// same account.
    /// </summary>
    private static string Normalize(string username) => username.Trim().Normalize().ToUpperInvariant();
    private static string ValidateName(string name)
    {
        name = name.Trim().Normalize();
        // Allows 2 to 40 letters, digits, '_', '.' or '-' after trimming; any whitespace fails the
        // pattern.
        if (name.Length is < 2 or > 40 || !Regex.IsMatch(name, @"^[\p{L}\p{N}_.-]+$")) throw new ArgumentException("用户名为 2～40 个汉字、字母、数字或 _ . -，不能包含空格。");
        return name;
    }

    public UserInfo InitializeAdministrator(string username, string password)
    {
        lock (session.Gate)
        {
            if (!NeedsInitialization) throw new UnauthorizedAccessException("管理员已经建立，不能重复初始化。");
            username = ValidateName(username);
            var hash = PasswordHasher.Hash(password);
            // With a null actor, InsertUser records the new administrator as acting on itself.
            session.Db.Write(() => InsertUser(username, hash, UserRole.Admin, null));
            // Signs the new administrator in at once with the password just set.
            return Login(username, password);
        }
    }
    private UserInfo InsertUser(string username, string hash, UserRole role, UserInfo? actor)
    {
        var user = new UserInfo(Guid.NewGuid().ToString("N"), username, role, true);
        var now = DateTime.UtcNow.ToString("O");
        session.Db.Execute("INSERT INTO users(id,username,normalized_name,password_hash,role,enabled,security_stamp,created_utc,modified_utc) VALUES($id,$name,$norm,$hash,$role,1,$stamp,$time,$time)", ("$id", user.Id), ("$name", username), ("$norm", Normalize(username)), ("$hash", hash), ("$role", role.ToString()), ("$stamp", Guid.NewGuid().ToString("N")), ("$time", now));
        // The user is passed as the after value, so the audit row stores its id, name, role and
        // enabled flag.
        session.Audit.Append(actor ?? user, actor is null ? "管理员初始化" : "新增用户", user.Id, null, user);
        return user;
    }
    public UserInfo Login(string username, string password)
    {
        lock (session.Gate)
        {
            // Clears any earlier session first, so a failed attempt leaves nobody signed in.
            Logout();
            var found = Find(session.Db, Normalize(username));
            // For an unknown name the password is still checked, against DummyHash; the result
            // does not matter because found is null.
            var ok = PasswordHasher.Verify(password, found?.Hash ?? DummyHash);
            // True while locked_until_utc lies in the future; it is parsed back from the
            // round-trip "O" text it was written as.
            var active = found?.LockedUntil is { } until && DateTime.Parse(until, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind) > DateTime.UtcNow;
            if (found is null || !ok || !found.User.Enabled || active)
            {
                // Failures during an active lock are not counted, so the lock is not extended;
                // unknown names write nothing.
                if (found is not null && !active)
                    session.Db.Write(() =>
                    {
                        var count = found.Failures + 1;
                        // After 4 stored failures the next one makes count 5: the counter resets
                        // to 0 and the account locks for 5 minutes.
                        session.Db.Execute("UPDATE users SET failed_attempts=$f,locked_until_utc=$l WHERE id=$id", ("$f", count >= 5 ? 0 : count), ("$l", count >= 5 ? DateTime.UtcNow.AddMinutes(5).ToString("O") : DBNull.Value), ("$id", found.User.Id));
                        session.Audit.Append(found.User, "登录失败", found.User.Id, null, new { locked = count >= 5 });
                        return 0;
                    });
                // One message covers every cause, so the caller cannot tell which check failed.
                throw new UnauthorizedAccessException("用户名或密码不正确、用户已停用或暂时锁定。连续失败后请等待 5 分钟再试。");
            }
            session.Db.Write(() => { session.Db.Execute("UPDATE users SET failed_attempts=0,locked_until_utc=NULL WHERE id=$id", ("$id", found.User.Id)); session.Audit.Append(found.User, "登录成功", found.User.Id, null, null); return 0; });
            // Set only after the success write, so the stored stamp matches what Require will
            // compare.
            current = found;
            return found.User;
        }
    }
    public void Logout() { lock (session.Gate) { current = null; session.Banks?.ClearPending(); } }
    public UserInfo Require(Permission permission = Permission.ReadEnterprise)
    {
        lock (session.Gate)
        {
            if (current is null) throw new UnauthorizedAccessException("请先登录。");
            var fresh = Find(session.Db, Normalize(current.User.Username));
            // A row that is gone, disabled or carries a new stamp (after a role or password
            // change) ends the session.
            if (fresh is null || !fresh.User.Enabled || fresh.Stamp != current.Stamp) { Logout(); throw new UnauthorizedAccessException("登录已失效，请重新登录。"); }
            // DeleteFormalRecord is refused for everyone; ReadEnterprise, EditMasterData and
            // EditOrders pass for any role; every other permission needs Admin.
            if (permission == Permission.DeleteFormalRecord || (permission != Permission.ReadEnterprise && permission != Permission.EditMasterData && permission != Permission.EditOrders && fresh.User.Role != UserRole.Admin)) throw new UnauthorizedAccessException("当前用户没有执行此操作的权限。");
            return fresh.User;
        }
    }
    public bool Can(Permission permission) { try { Require(permission); return true; } catch (UnauthorizedAccessException) { return false; } }

    internal void Reauthenticate(string password)
    {
        // ManageBank is an Admin-only permission under Require's rules.
        var actor = Require(Permission.ManageBank);
        var row = Find(session.Db, Normalize(actor.Username))!;
        if (row.LockedUntil is { } until && DateTime.Parse(until, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind) > DateTime.UtcNow) throw new UnauthorizedAccessException("确认操作已暂时锁定，请稍后重新登录。");
        // Counts a wrong password with the same five-strike lock that Login uses.
        if (!PasswordHasher.Verify(password, row.Hash))
        {
            session.Db.Write(() =>
            {
                var count = row.Failures + 1;
                session.Db.Execute("UPDATE users SET failed_attempts=$f,locked_until_utc=$l WHERE id=$id", ("$f", count >= 5 ? 0 : count), ("$l", count >= 5 ? DateTime.UtcNow.AddMinutes(5).ToString("O") : DBNull.Value), ("$id", actor.Id));
                session.Audit.Append(actor, "高风险操作密码确认失败", actor.Id, null, null);
                return 0;
            });
            throw new UnauthorizedAccessException("管理员密码不正确，未保存银行账户。");
        }
        // A correct password clears earlier failures.
        session.Db.Execute("UPDATE users SET failed_attempts=0,locked_until_utc=NULL WHERE id=$id", ("$id", actor.Id));
    }

    public IReadOnlyList<UserInfo> ListUsers() { lock (session.Gate) { Require(Permission.ManageUsers); return session.Db.Query("SELECT id,username,role,enabled FROM users ORDER BY created_utc", r => new UserInfo(r.GetString(0), r.GetString(1), Enum.Parse<UserRole>(r.GetString(2)), r.GetInt64(3) == 1L)); } }
    public UserInfo CreateUser(string username, string password, UserRole role)
    {
        lock (session.Gate)
        {
            var actor = Require(Permission.ManageUsers);
            username = ValidateName(username);
            if (!Enum.IsDefined(role)) throw new ArgumentException("角色无效。");
            if (Find(session.Db, Normalize(username)) is not null) throw new ArgumentException("该用户名已经存在。");
            var hash = PasswordHasher.Hash(password);
            return session.Db.Write(() => InsertUser(username, hash, role, actor));
        }
    }
    public void UpdateUser(string id, UserRole role, bool enabled)
    {
        lock (session.Gate)
        {
            var actor = Require(Permission.ManageUsers);
            if (!Enum.IsDefined(role)) throw new ArgumentException("角色无效。");
            // ListUsers re-checks ManageUsers and supplies the before state recorded in the audit
            // row.
            var before = ListUsers().SingleOrDefault(u => u.Id == id) ?? throw new ArgumentException("用户不存在。");
            // No change means no write and no audit entry.
            if (before.Role == role && before.Enabled == enabled) return;
            // Demoting or disabling an enabled admin fails when no other enabled admin exists;
            // with two enabled admins, one may be disabled.
            if (before.Role == UserRole.Admin && before.Enabled && (role != UserRole.Admin || !enabled) && !ListUsers().Any(u => u.Id != id && u.Role == UserRole.Admin && u.Enabled)) throw new ArgumentException("至少需要保留一个已启用的管理员。");
            // The new security stamp makes the target's existing session fail its next Require.
            session.Db.Write(() => { session.Db.Execute("UPDATE users SET role=$role,enabled=$e,security_stamp=$s,modified_utc=$t WHERE id=$id", ("$role", role.ToString()), ("$e", enabled ? 1 : 0), ("$s", Guid.NewGuid().ToString("N")), ("$t", DateTime.UtcNow.ToString("O")), ("$id", id)); session.Audit.Append(actor, "修改用户权限", id, before, before with { Role = role, Enabled = enabled }); return 0; });
        }
    }
    public void ResetPassword(string userId, string newPassword)
    {
        lock (session.Gate) { var actor = Require(Permission.ManageUsers); if (!ListUsers().Any(u => u.Id == userId)) throw new ArgumentException("用户不存在。"); SavePassword(actor, userId, newPassword, "管理员重置密码"); }
    }
    public void ChangeOwnPassword(string oldPassword, string newPassword)
    {
        lock (session.Gate)
        {
            var actor = Require(); var row = Find(session.Db, Normalize(actor.Username))!;
            if (!PasswordHasher.Verify(oldPassword, row.Hash)) throw new UnauthorizedAccessException("原密码不正确。");
            SavePassword(actor, actor.Id, newPassword, "修改本人密码");
        }
    }
    private void SavePassword(UserInfo actor, string userId, string password, string action)
    {
        var hash = PasswordHasher.Hash(password);
        session.Db.Write(() => { session.Db.Execute("UPDATE users SET password_hash=$h,security_stamp=$s,failed_attempts=0,locked_until_utc=NULL,modified_utc=$t WHERE id=$id", ("$h", hash), ("$s", Guid.NewGuid().ToString("N")), ("$t", DateTime.UtcNow.ToString("O")), ("$id", userId)); session.Audit.Append(actor, action, userId, null, new { changed = true }); return 0; });
        // Changing the signed-in user's own password also signs them out, because their stamp
        // changed.
        if (current?.User.Id == userId) Logout();
    }
    internal static void VerifyRecoveryAdministrator(Database db, string username, string password)
    {
        // Recovery needs the users table, which exists only from schema version 4.
        if (db.SchemaVersion < 4L) throw new UnauthorizedAccessException("此备份没有用户信息。请在已登录管理员的正常程序中恢复旧版备份。");
        var account = Find(db, Normalize(username));
        // Only an enabled Admin whose password verifies passes; all failures give one message.
        if (account is null || account.User.Role != UserRole.Admin || !account.User.Enabled || !PasswordHasher.Verify(password, account.Hash)) throw new UnauthorizedAccessException("备份中的管理员账号或密码不正确。");
    }
    private static readonly string DummyHash = "PBKDF2-SHA256$600000$AAAAAAAAAAAAAAAAAAAAAA==$AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";
}
