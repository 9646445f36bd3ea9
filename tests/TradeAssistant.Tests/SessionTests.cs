/*
 * Builds sessions on an empty temporary root to test first-administrator setup, reopening, backup,
 * restore and recovery from a backup. A probe state value ("before", "after", "later") marks which
 * data a restore brings back.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Tests;

// A session on an empty data root: the first administrator, reopening, a backup that validates and restores, and
// recovery from that backup with its administrator account.
public class SessionTests
{
    [Fact]
    public void FreshRootInitialisesReopensBacksUpAndRestores()
    {
        // A unique root for each run, deleted in finally.
        var root = Path.Combine(Path.GetTempPath(), "ta-test-" + Guid.NewGuid().ToString("N"));
        const string password = "correct horse battery";
        try
        {
            using (var s = new AppSession(root)) { Assert.True(s.Auth.NeedsInitialization); s.Auth.InitializeAdministrator("admin", password); }
            string backup;
            using (var s = new AppSession(root))
            {
                Assert.False(s.RecoveredFromCrash);
                Assert.False(s.Auth.NeedsInitialization);
                Assert.Equal("admin", s.Auth.Login("admin", password).Username);
                s.SaveState("probe", "before");
                // The backup file is written to the session's Backups folder and contains the
                // business database.
                backup = s.Backup();
                Assert.Equal(s.Paths.Backups, Path.GetDirectoryName(backup));
                Assert.Contains(s.VerifyBackup(backup).Entries, e => e.Path == "database/business.db");
                s.SaveState("probe", "after");
                // Restoring brings back "before", logs the user out and leaves a folder under
                // Recovery.
                s.Restore(backup);
                Assert.Equal("before", s.ReadState("probe"));
                Assert.Null(s.Auth.CurrentUser);
                Assert.NotEmpty(Directory.GetDirectories(s.Paths.Recovery));
                s.Auth.Login("admin", password);
                s.SaveState("probe", "later");
            }
            // Recovery checks the administrator's password against the backup and throws on a
            // wrong one.
            Assert.Throws<UnauthorizedAccessException>(() => AppSession.RecoverFromBackup(root, backup, "admin", "wrong password 123"));
            AppSession.RecoverFromBackup(root, backup, "admin", password);
            // After recovery, the later "later" value is gone and "before" is read back.
            using (var s = new AppSession(root)) Assert.Equal("before", s.ReadState("probe"));
        }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
    }
}
