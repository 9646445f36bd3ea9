/*
 * Drives the enterprise, bank, user, backup, recovery and beta services end to end against one
 * shared TestSession fixture. Every test in the class therefore works on the same data and the
 * same login. For that reason counts are read first and checked as differences. Any step that logs
 * out (a password change, a restore) logs back in as admin, so later tests still run with admin
 * rights.
 */
using System.IO.Compression;
using System.Text.Json;
using TradeAssistant.Core;

namespace TradeAssistant.Tests;

// Administration jobs through the services the settings, maintenance, recovery and beta-support forms call.
public sealed class AdminTests(TestSession t) : IClassFixture<TestSession>
{
    /// <summary>
    /// This session is shared by every test here, so records added by one test are still present in
    /// the next.
    /// </summary>
    readonly AppSession s = t.S;
    /// <summary>
    /// Png and Pdf are the minimal contents ImportAttachment accepts for the .png and .pdf names
    /// used below. A text body named fake.png is refused.
    /// </summary>
    static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3, 4];
    static readonly byte[] Pdf = "%PDF-1.4 test"u8.ToArray();
    /// <summary>
    /// Each file goes into a new GUID-named folder under t.Root/in, so the same file name can be
    /// written twice, even across tests.
    /// </summary>
    string Write(string name, byte[] content) { var dir = Path.Combine(t.Root, "in", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); var path = Path.Combine(dir, name); File.WriteAllBytes(path, content); return path; }
    /// <summary>
    /// Returns the stored profile, or saves a first one at revision 0 with only a Chinese name.
    /// </summary>
    EnterpriseRecord Profile() => s.Enterprise.GetProfile() ?? s.Enterprise.SaveProfile(new() { ChineseName = "测试贸易有限公司" }, 0);
    /// <summary>
    /// Being a property, Draft builds a new record on every use. Its lower-case, space-padded
    /// currency and lower-case SWIFT code are checked later as normalised to USD and BKCHCNBJ300.
    /// </summary>
    static BankAccount Draft => new() { Beneficiary = "测试贸易有限公司", Currency = " usd ", BankName = "Bank of China Shanghai", AccountNumber = "6222020200001234", SwiftBic = "bkchcnbj300", TestOnly = true };

    [Fact]
    public void CompanyProfileSectionsAttachmentsAndQualifications()
    {
        var e = s.Enterprise;
        // EnterpriseWizard, then two section saves in one CompanyEditForm, each on the record the previous save returned.
        var first = e.SaveProfile(new() { ChineseName = "测试贸易有限公司", EnglishName = "Test Trading Co., Ltd.", Phone = "+86 21 5555 0101", Email = "sales@example.com" }, e.GetProfile()?.Revision ?? 0);
        // Each save passes the revision of the record the previous save returned. The save at 524
        // reuses first.Revision after two later saves and is refused as stale.
        var second = e.SaveProfile(first.Data with { CreditCode = "91310000MA1234567X", LegalRepresentative = "张三" }, first.Revision);
        var third = e.SaveProfile(second.Data with { Website = "https://example.com", EnglishAddress = "1 Harbour Road, Shanghai" }, second.Revision);
        // Three saves starting from first give first.Revision + 2. Email from the first save
        // survives because each later save copies the previous Data.
        Assert.Equal(("91310000MA1234567X", "https://example.com", "sales@example.com", first.Revision + 2), (e.GetProfile()!.Data.CreditCode, e.GetProfile()!.Data.Website, e.GetProfile()!.Data.Email, e.GetProfile()!.Revision));
        Assert.Contains("企业资料已变化", Assert.Throws<InvalidOperationException>(() => e.SaveProfile(first.Data with { Notes = "旧窗口" }, first.Revision)).Message);
        // The refused stale save left the stored data exactly as the third save wrote it.
        Assert.Equal(third.Data, e.GetProfile()!.Data);
        // 上传／更换Logo and 营业执照: the attachment is imported, then the profile is saved against its revision.
        var logo = e.ImportAttachment(Write("logo.png", Png), "logo");
        var licence = e.ImportAttachment(Write("licence.pdf", Pdf), "license");
        // Importing attachments does not block this save on third.Revision, so imports do not
        // count as a profile change.
        e.SaveProfile(third.Data with { LogoAttachmentId = logo.Id, LicenseAttachmentId = licence.Id }, third.Revision);
        Assert.Equal(Png, e.ReadAttachment(e.GetProfile()!.Data.LogoAttachmentId!));
        Assert.Equal("licence.pdf", e.GetAttachment(licence.Id).OriginalName);
        Assert.Equal(Pdf, e.ReadAttachment(e.GetProfile()!.Data.LicenseAttachmentId!));
        Assert.Contains("附件格式不匹配", Assert.Throws<ArgumentException>(() => e.ImportAttachment(Write("fake.png", "not a png"u8.ToArray()), "logo")).Message);
        // QualificationForm ×2, then 导出资质附件 through AttachmentSelectionForm.
        var before = e.ListQualifications().Count;
        var cert = e.ImportAttachment(Write("cert.pdf", Pdf), "qualification");
        // The attachment id is listed twice. The check at 541 finds it stored once, on revision 1.
        var export = e.SaveQualification(new Qualification { Name = "出口备案", Number = "EXP-1", Status = "有效", AttachmentIds = [cert.Id, cert.Id] });
        e.SaveQualification(new Qualification { Name = "ISO 9001" });
        Assert.Equal(before + 2, e.ListQualifications().Count);
        var saved = e.ListQualifications().Single(q => q.Id == export.Id);
        Assert.Equal((1, "cert.pdf"), (saved.Revision, e.GetAttachment(saved.AttachmentIds.Single()).OriginalName));
        Assert.Equal(Pdf, e.ReadAttachment(saved.AttachmentIds[0]));
        // Profile edits are audited under the key enterprise:1.
        Assert.Contains(s.Audit.List("enterprise:1"), a => a.Action == "修改企业资料");
    }

    [Fact]
    public void ProfileAndAttachmentRulesRefuseBadValues()
    {
        var e = s.Enterprise; var p = Profile();
        // Each invalid profile is paired with a piece of text its ArgumentException message must
        // contain.
        foreach (var (bad, message) in new (EnterpriseProfile, string)[] {
            (p.Data with { ChineseName = "  " }, "公司中文名称"), (p.Data with { Email = "sales.example" }, "Email"), (p.Data with { Website = "example.com" }, "https://"),
            (p.Data with { BusinessTerm = "截止日期", TermEnd = null }, "截止日期"), (p.Data with { BusinessTerm = "其他" }, "营业期限"),
            (p.Data with { BusinessTerm = "截止日期", EstablishedDate = new DateOnly(2020, 5, 1), TermEnd = new DateOnly(2019, 1, 1) }, "不能早于成立日期") })
            Assert.Contains(message, Assert.Throws<ArgumentException>(() => e.SaveProfile(bad, p.Revision)).Message);
        // A term end is kept only with 截止日期.
        Assert.Null(e.SaveProfile(p.Data with { BusinessTerm = "长期", TermEnd = new DateOnly(2030, 1, 1) }, p.Revision).Data.TermEnd);
        // A PDF is refused for the logo purpose as a format mismatch.
        Assert.Contains("附件格式不匹配", Assert.Throws<ArgumentException>(() => e.ImportAttachment(Write("licence.pdf", Pdf), "logo")).Message);
        var cert = e.ImportAttachment(Write("cert.png", Png), "qualification");
        p = e.GetProfile()!;
        // A PNG imported for qualification cannot become the logo. Purpose is checked apart from
        // format.
        Assert.Contains("附件用途不匹配", Assert.Throws<ArgumentException>(() => e.SaveProfile(p.Data with { LogoAttachmentId = cert.Id }, p.Revision)).Message);
        Assert.Contains("到期日期不能早于生效日期", Assert.Throws<ArgumentException>(() => e.SaveQualification(new Qualification { Name = "许可证", EffectiveDate = new DateOnly(2025, 1, 1), ExpiryDate = new DateOnly(2024, 1, 1) })).Message);
        Assert.Contains("资质记录不存在", Assert.Throws<ArgumentException>(() => e.SaveQualification(new Qualification { Id = "missing", Name = "许可证" })).Message);
        // A stored file changed on disk is refused on every read and reference.
        File.WriteAllBytes(Path.Combine(s.Paths.Store, cert.RelativePath), [137, 80, 78, 71, 13, 10, 26, 10, 9, 9, 9, 9]);
        // The rewrite keeps the first eight bytes and changes only the last four, so this refusal
        // does not come from the format check that refused fake.png.
        Assert.Throws<InvalidDataException>(() => e.ReadAttachment(cert.Id));
        Assert.Throws<InvalidDataException>(() => e.SaveQualification(new Qualification { Name = "许可证", AttachmentIds = [cert.Id] }));
    }

    [Fact]
    public void BankChangeIsReviewedAndConfirmedWithThePassword()
    {
        var b = s.Banks; var count = b.List().Count;
        // BankEditForm prepares, BankConfirmForm confirms; after a wrong password the same review cannot be submitted again.
        var review = b.PrepareChange(Draft);
        Assert.Null(review.Before);
        // A wrong password uses up the review token. The right password on the same token then
        // throws InvalidOperationException, and no account is added.
        Assert.Contains("管理员密码不正确", Assert.Throws<UnauthorizedAccessException>(() => b.ConfirmChange(review.Token, "wrong password 123")).Message);
        Assert.Throws<InvalidOperationException>(() => b.ConfirmChange(review.Token, TestSession.Password));
        Assert.Equal(count, b.List().Count);
        // Every confirmation needs a fresh PrepareChange token.
        var usd = b.ConfirmChange(b.PrepareChange(Draft).Token, TestSession.Password);
        // An empty SWIFT/BIC is accepted here, and TestOnly false is kept as given.
        var eur = b.ConfirmChange(b.PrepareChange(Draft with { Currency = "EUR", BankName = "ICBC Frankfurt", AccountNumber = "DE89370400440532013000", SwiftBic = "", TestOnly = false }).Token, TestSession.Password);
        // A confirmed new account starts at revision 1 and is approved, with currency and SWIFT
        // upper-cased.
        Assert.Equal(("USD", "BKCHCNBJ300", 1, true), (usd.Currency, usd.SwiftBic, usd.Revision, usd.Approved));
        Assert.Equal(count + 2, b.List().Count);
        Assert.Equal((true, false), (b.List().Single(x => x.Id == usd.Id).TestOnly, b.List().Single(x => x.Id == eur.Id).TestOnly));
        // 修改所选账户 then 取消 in the review: the old account stays and the review is gone.
        var edit = b.PrepareChange(b.List().Single(x => x.Id == usd.Id) with { BankName = "Changed Bank" });
        // Preparing a change to an existing account returns the stored record as Before.
        Assert.Equal("Bank of China Shanghai", edit.Before!.BankName);
        b.CancelChange(edit.Token);
        // A cancelled review token cannot be confirmed, and the account keeps its name and
        // revision 1.
        Assert.Throws<InvalidOperationException>(() => b.ConfirmChange(edit.Token, TestSession.Password));
        Assert.Equal(("Bank of China Shanghai", 1), (b.List().Single(x => x.Id == usd.Id).BankName, b.List().Single(x => x.Id == usd.Id).Revision));
    }

    [Fact]
    public void BankRulesRefuseBadCodesAndStaleEditsAndDisablingKeepsHistory()
    {
        var b = s.Banks;
        Assert.Contains("币种", Assert.Throws<ArgumentException>(() => b.PrepareChange(Draft with { Currency = "US" })).Message);
        Assert.Contains("SWIFT/BIC", Assert.Throws<ArgumentException>(() => b.PrepareChange(Draft with { SwiftBic = "BKCH12" })).Message);
        Assert.Contains("请填写收款人", Assert.Throws<ArgumentException>(() => b.PrepareChange(Draft with { AccountNumber = " " })).Message);
        var account = b.ConfirmChange(b.PrepareChange(Draft with { AccountNumber = "6222020200009999" }).Token, TestSession.Password);
        // The stored account is at revision 1, so a change prepared from revision 0 is refused as
        // stale.
        Assert.Contains("账户资料已变化", Assert.Throws<InvalidOperationException>(() => b.PrepareChange(account with { Revision = 0 })).Message);
        var disabled = b.ConfirmChange(b.PrepareChange(account with { Enabled = false }).Token, TestSession.Password);
        // Disabling is a reviewed change that raises the revision to 2. The account stays in List
        // with Enabled false but leaves ListApproved.
        Assert.Equal((2, false), (disabled.Revision, b.List().Single(x => x.Id == account.Id).Enabled));
        Assert.DoesNotContain(b.ListApproved(), x => x.Id == account.Id);
        // Creating and disabling leave exactly these two audit actions, in this order.
        Assert.Equal(new[] { "新增并批准银行账户", "停用银行账户" }, s.Audit.List(account.Id).Select(a => a.Action));
    }

    [Fact]
    public void UsersRolesAndPasswordsAreAudited()
    {
        var auth = s.Auth;
        Assert.Contains("不能包含空格", Assert.Throws<ArgumentException>(() => auth.CreateUser("li si", "clerk password 01", UserRole.User)).Message);
        var clerk = auth.CreateUser("clerk", "clerk password 01", UserRole.User);
        // The padded, upper-case " CLERK" counts as the existing clerk, so names are compared
        // after trimming and without regard to case.
        Assert.Contains("已经存在", Assert.Throws<ArgumentException>(() => auth.CreateUser(" CLERK", "clerk password 01", UserRole.User)).Message);
        auth.ResetPassword(clerk.Id, "clerk password 02");
        // The finally block logs admin back in even if an assert fails, so the shared session
        // stays usable by later tests.
        try
        {
            auth.Login("clerk", "clerk password 02");
            // A User-role account lacks user, bank and backup management but may edit orders.
            Assert.False(auth.Can(Permission.ManageUsers) || auth.Can(Permission.ManageBank) || auth.Can(Permission.BackupRestore));
            Assert.True(auth.Can(Permission.EditOrders));
            Assert.Contains("原密码不正确", Assert.Throws<UnauthorizedAccessException>(() => auth.ChangeOwnPassword("wrong password 99", "clerk password 03")).Message);
            auth.ChangeOwnPassword("clerk password 02", "clerk password 03");
            // Changing one's own password signs the user out, which is why the next step logs in
            // again with the new password.
            Assert.Null(auth.CurrentUser);
            Assert.Equal("clerk", auth.Login("clerk", "clerk password 03").Username);
        }
        finally { auth.Login("admin", TestSession.Password); }
        // With admin signed in, demoting the signed-in admin to User is refused.
        Assert.Contains("已启用的管理员", Assert.Throws<ArgumentException>(() => auth.UpdateUser(auth.CurrentUser!.Id, UserRole.User, true)).Message);
        auth.UpdateUser(clerk.Id, UserRole.Admin, true);
        Assert.Equal((UserRole.Admin, true), (auth.ListUsers().Single(u => u.Id == clerk.Id).Role, auth.ListUsers().Single(u => u.Id == clerk.Id).Enabled));
        // Both logins are audited under the clerk's id, between the password events.
        Assert.Equal(new[] { "新增用户", "管理员重置密码", "登录成功", "修改本人密码", "登录成功", "修改用户权限" }, s.Audit.List(clerk.Id).Select(a => a.Action));
    }

    [Fact]
    public void AutomaticBackupRestoresTheDataAsItWas()
    {
        var e = s.Enterprise;
        var cert = e.ImportAttachment(Write("kept.png", Png), "qualification");
        var kept = e.SaveQualification(new Qualification { Name = "备份前资质", AttachmentIds = [cert.Id] });
        // EnterpriseForm's automatic backup; MaintenanceForm then verifies and restores the chosen file.
        var backup = s.BackupCore();
        // BackupCore writes into the backups folder. Verification lists stored attachments under
        // attachments/ by file name.
        Assert.Equal(s.Paths.Backups, Path.GetDirectoryName(backup));
        Assert.Contains(s.VerifyBackup(backup).Entries, x => x.Path == "attachments/" + Path.GetFileName(cert.RelativePath));
        var later = e.SaveQualification(kept with { Name = "备份后修改" });
        var other = new MemoryStream();
        using (var zip = new ZipArchive(other, ZipArchiveMode.Create, true)) using (var w = new StreamWriter(zip.CreateEntry("notes.txt").Open())) w.Write("x");
        // A zip without the backup's manifest fails verification.
        Assert.Contains("缺少清单", Assert.Throws<InvalidDataException>(() => s.VerifyBackup(Write("other.zip", other.ToArray()))).Message);
        s.Restore(backup);
        // Restoring signs everyone out, so admin logs in again before the checks and for the tests
        // that follow.
        Assert.Null(s.Auth.CurrentUser);
        s.Auth.Login("admin", TestSession.Password);
        // The rename made after the backup is undone, and the qualification is back at revision 1.
        Assert.Equal(("备份前资质", 1), (e.ListQualifications().Single(q => q.Id == kept.Id).Name, e.ListQualifications().Single(q => q.Id == kept.Id).Revision));
        Assert.Equal(Png, e.ReadAttachment(cert.Id));
        // The restore is audited under the backup's file name.
        Assert.Contains(s.Audit.List(Path.GetFileName(backup)), a => a.Action == "备份恢复完成");
    }

    [Fact]
    public void BrokenDataFolderIsRecoveredWithTheBackupsAdministrator()
    {
        // This non-admin user is inside the backup, so recovery with its correct password is
        // refused below.
        s.Auth.CreateUser("reader", "reader password 1", UserRole.User);
        s.SaveState("recovery-probe", "at backup");
        var backup = s.Backup();
        // A separate temporary data root is used and deleted in finally, leaving the shared
        // session untouched.
        var root = Path.Combine(Path.GetTempPath(), "ta-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            // An initialised folder that lost its database does not start; Program then offers RecoveryLoginForm.
            Directory.CreateDirectory(root); File.WriteAllText(Path.Combine(root, "data-root.json"), "{}");
            // data-root.json marks the folder as initialised. With no database beside it, opening
            // a session throws InvalidDataException.
            Assert.Throws<InvalidDataException>(() => new AppSession(root));
            Assert.Throws<UnauthorizedAccessException>(() => AppSession.RecoverFromBackup(root, backup, "reader", "reader password 1"));
            // The refused recovery leaves no runtime/restore-new folder behind.
            Assert.False(Directory.Exists(Path.Combine(root, "runtime", "restore-new")));
            AppSession.RecoverFromBackup(root, backup, "admin", TestSession.Password);
            using var recovered = new AppSession(root);
            Assert.Equal("at backup", recovered.ReadState("recovery-probe"));
            // A successful recovery keeps at least one folder under the Recovery path.
            Assert.NotEmpty(Directory.GetDirectories(recovered.Paths.Recovery));
        }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
    }

    [Fact]
    public void DiagnosticPackageHasLogsAndSummaryAndCleanupTakesOnlyTestOrders()
    {
        // The exception text holds a customer name and a price. The package must still record the
        // exception's type but not ACME.
        s.Log.Write("ERROR", "界面操作未完成。", new InvalidOperationException("客户 ACME 报价 9.99"));
        var dir = Path.Combine(t.Root, "diagnostic");
        // A blank save folder is refused before anything is written.
        Assert.Contains("保存文件夹", Assert.Throws<ArgumentException>(() => s.Beta.Diagnostic("说明", "工作台", " ")).Message);
        using (var zip = ZipFile.OpenRead(s.Beta.Diagnostic("设置窗口没有反应", "企业设置", dir)))
        {
            Assert.Equal(new[] { "diagnostic.json", "events.jsonl" }, zip.Entries.Select(x => x.FullName).OrderBy(x => x));
            string Read(string name) { using var r = new StreamReader(zip.GetEntry(name)!.Open()); return r.ReadToEnd(); }
            var summary = JsonDocument.Parse(Read("diagnostic.json")).RootElement;
            Assert.Equal(("企业设置", "设置窗口没有反应", Versions.Software), (summary.GetProperty("Module").GetString(), summary.GetProperty("Description").GetString(), summary.GetProperty("Software").GetString()));
            var events = Read("events.jsonl").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToArray();
            // Each logged event carries exactly these four properties, in this order.
            Assert.All(events, x => Assert.Equal(new[] { "Time", "Level", "Message", "ErrorType" }, x.EnumerateObject().Select(p => p.Name)));
            Assert.Contains(events, x => x.GetProperty("ErrorType").GetString() == "System.InvalidOperationException");
            Assert.DoesNotContain("ACME", Read("events.jsonl"));
        }
        // BetaCleanupForm lists the TEST orders; the typed number must match.
        var flow = new GuidedWorkflowCoordinator(s);
        // IsTest decides whether the beta listing and cleanup will accept the order.
        BusinessOrder Create(bool test, string name) => flow.CreateInquiry(new OrderDraft { IsTest = test, Country = "US", Items = [new OrderItem { Name = name, Quantity = 100, Unit = "PCS", QuantityStatus = InformationStatus.CONFIRMED }] }, "");
        var mug = Create(true, "Steel mug"); var bowl = Create(true, "Glass bowl"); var formal = Create(false, "Bamboo tray");
        // Search with true lists the two test orders but not the formal one.
        var listed = s.Orders.Search("", true).Select(o => o.Id).ToArray();
        Assert.True(listed.Contains(mug.Id) && listed.Contains(bowl.Id) && !listed.Contains(formal.Id));
        // Cleanup refuses a non-test order, and refuses a number that belongs to a different
        // order.
        Assert.Contains("TEST", Assert.Throws<InvalidOperationException>(() => s.Beta.Cleanup(formal.Id, formal.Number)).Message);
        Assert.Throws<InvalidOperationException>(() => s.Beta.Cleanup(mug.Id, bowl.Number));
        var backups = Directory.GetFiles(s.Paths.Backups, "*.zip").Length;
        s.Beta.Cleanup(mug.Id, mug.Number);
        s.Beta.Cleanup(mug.Id, mug.Number);
        // Cleaning the same order twice adds only one backup, so the second call changes nothing.
        Assert.Equal(backups + 1, Directory.GetFiles(s.Paths.Backups, "*.zip").Length);
        // A cleaned order is cancelled and leaves the test listing. The other test order and the
        // formal order are untouched.
        Assert.Equal(OrderStatus.Cancelled, s.Orders.Get(mug.Id).Status);
        Assert.DoesNotContain(s.Orders.Search("", true), o => o.Id == mug.Id);
        Assert.Contains(s.Orders.Search("", true), o => o.Id == bowl.Id);
        Assert.Contains(s.Orders.Search("", false), o => o.Id == formal.Id && o.Status != OrderStatus.Cancelled);
        Assert.Contains(s.Audit.List(mug.Id), a => a.Action.StartsWith("清理TEST业务"));
    }
}
