/*
 * Runs the installer and the installed program as child processes, then checks what they leave on
 * disk: the marker JSON, the version folders, the .lnk files, the registry folders and the
 * backups. Each test instance owns one temp folder, created in the constructor and deleted in
 * Dispose, and every path property is derived from it. Run returns the exit code and the
 * installer's error-log text. Install adds the fixed quiet, install-dir and data-root arguments,
 * and Installed also asserts success. Age and WithDatabase set up an older install or an existing
 * database before the next install.
 */
using System.Diagnostics;
using System.Text.Json;
using TradeAssistant.Core;

namespace TradeAssistant.Tests;

// Runs the built installer (copied here by the project reference; its payload is the desktop build) as a process under
// xvfb-run/mono on temporary folders. HOME and TMPDIR point into the temp folder, so the shortcuts, Mono's file-backed
// registry, the uninstaller cache and the installer's error log all stay there.
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// Aged installs use this as their folder name. Version picks the one folder whose name does
    /// not end with it, so Version throws if no such folder or more than one exists.
    /// </summary>
    const string Old = "0.18.11-ui.preview.2.public.1";
    static readonly string Installer = Path.Combine(AppContext.BaseDirectory, "TradeAssistant.Installer.exe");
    readonly string temp = Path.Combine(Path.GetTempPath(), "ta-install-" + Guid.NewGuid().ToString("N"));
    string Home => Path.Combine(temp, "home");
    string App => Path.Combine(temp, "app");
    string Data => Path.Combine(temp, "data");
    string Marker => Path.Combine(App, "installed.json");
    string Versions => Path.Combine(App, "versions");
    string Version => Path.GetFileName(Directory.GetDirectories(Versions).Single(d => !d.EndsWith(Old)));
    /// <summary>
    /// Mono keeps the CurrentUser registry as folders under HOME, so each uninstall registration is
    /// one subfolder here.
    /// </summary>
    string Registry => Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall");
    string[] Links => Directory.GetFiles(Home, "*.lnk", SearchOption.AllDirectories);
    /// <summary>
    /// Empty when the uninstall key folder was never created, so a run that registers nothing still
    /// yields zero entries.
    /// </summary>
    string[] Entries => Directory.Exists(Registry) ? Directory.GetDirectories(Registry) : [];
    /// <summary>
    /// Throws if the marker is absent or lacks the key, which fails the test rather than returning
    /// null.
    /// </summary>
    string Recorded(string key) => JsonDocument.Parse(File.ReadAllText(Marker)).RootElement.GetProperty(key).GetString()!;

    public InstallerTests() => Directory.CreateDirectory(Home);
    /// <summary>
    /// An IOException is swallowed so that a locked leftover file cannot fail an otherwise passing
    /// test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(temp, true); } catch (IOException) { } }

    (int Code, string Error) Run(string exe, params string[] args)
    {
        // Every argument is wrapped in double quotes so temp paths stay single arguments, and -a
        // lets xvfb-run choose a free display.
        var start = new ProcessStartInfo("xvfb-run", $"-a mono \"{exe}\" " + string.Join(" ", args.Select(a => $"\"{a}\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["HOME"] = Home; start.EnvironmentVariables["TMPDIR"] = temp;
        using var process = Process.Start(start)!;
        // Stderr is drained asynchronously while stdout is read to the end, so neither full pipe
        // can stall the child before it exits.
        _ = process.StandardError.ReadToEndAsync(); process.StandardOutput.ReadToEnd(); process.WaitForExit();
        // The error text comes from the installer's log file, not from stderr, and the log is
        // deleted so the next Run cannot read stale text.
        var log = Path.Combine(temp, "TradeAssistant-install-error.log"); var error = File.Exists(log) ? File.ReadAllText(log) : "";
        File.Delete(log); return (process.ExitCode, error);
    }
    (int Code, string Error) Install(params string[] extra) => Run(Installer, new[] { "--quiet", "--install-dir", App, "--data-root", Data }.Concat(extra).ToArray());
    /// <summary>
    /// Passing the log text as the assertion message shows the installer's error when the install
    /// fails.
    /// </summary>
    void Installed(params string[] extra) { var (code, error) = Install(extra); Assert.True(code == 0, error); }
    void Starts(string version)
    {
        // A fresh report name per call keeps a later Starts from reading an earlier run's report.
        var report = Path.Combine(temp, "start-" + Guid.NewGuid().ToString("N") + ".json");
        var (code, _) = Run(Path.Combine(Versions, version, "TradeAssistant.exe"), "--data-root", Data, "--startup-report", report, "--exit-after-startup-report");
        Assert.Equal(0, code);
        Assert.True(JsonDocument.Parse(File.ReadAllText(report)).RootElement.GetProperty("Started").GetBoolean());
    }
    // Makes the current install look like one of an older build: its version folder and marker carry the old version.
    void Age() { var current = Version; Directory.Move(Path.Combine(Versions, current), Path.Combine(Versions, Old)); File.WriteAllText(Marker, File.ReadAllText(Marker).Replace(current, Old)); }
    /// <summary>
    /// Opening and disposing a session leaves a database under Data, which the upgrade and
    /// uninstall tests then expect to find or back up.
    /// </summary>
    void WithDatabase() => new AppSession(Data).Dispose();

    [Fact]
    public void InstallPlacesProgramShortcutsEntryAndCachedUninstallerAndTheProgramStarts()
    {
        Installed();
        var exe = Path.Combine(Versions, Version, "TradeAssistant.exe");
        Assert.Equal(exe, Recorded("executable"));
        Assert.Equal(Data, Recorded("dataRoot"));
        Assert.True(File.Exists(Recorded("uninstallString")));
        Assert.Equal(2, Links.Length);
        // Shortcuts are read as text and must contain a Target= line naming the exact versioned
        // executable.
        Assert.All(Links, l => Assert.Contains("Target=" + exe, File.ReadAllLines(l)));
        Assert.Single(Entries);
        Starts(Version);
    }

    [Fact]
    public void SameVersionReinstallRechecksTheInstalledFiles()
    {
        Installed();
        // A second same-version install must succeed. The third, after the config edit, must fail
        // with exit code 1 and leave the edited file as it is.
        Installed();
        var config = Path.Combine(Versions, Version, "TradeAssistant.exe.config");
        File.AppendAllText(config, "<!-- changed -->");
        var (code, error) = Install();
        Assert.Equal(1, code);
        Assert.Contains("安装文件校验未通过", error);
        Assert.EndsWith("<!-- changed -->", File.ReadAllText(config));
    }

    [Fact]
    public void UpgradeAddsAVersionFolderAfterAVerifiedBackup()
    {
        // Order matters here: the database must exist and the install must look old before the
        // second install runs as an upgrade.
        Installed(); WithDatabase(); Age();
        Installed();
        Assert.True(Directory.Exists(Path.Combine(Versions, Old)));
        Assert.Equal(Version, Recorded("version"));
        var backup = JsonDocument.Parse(File.ReadAllText(Path.Combine(Data, "runtime", "pre-update.json"))).RootElement.GetProperty("Backup").GetString()!;
        Assert.StartsWith(Path.Combine(Data, "backups", "Pre-Update-"), backup);
        Assert.True(File.Exists(backup));
    }

    [Fact]
    public void UninstallRemovesProgramShortcutsAndEntryAndKeepsDataAndBackups()
    {
        Installed(); WithDatabase();
        var (code, error) = Run(Recorded("uninstallString"), "--quiet", "--uninstall", "--install-dir", App);
        Assert.True(code == 0, error);
        Assert.False(File.Exists(Marker));
        // The versions folder itself remains, but it must be empty.
        Assert.Empty(Directory.GetFileSystemEntries(Versions));
        Assert.Empty(Links);
        Assert.Empty(Entries);
        Assert.True(File.Exists(new DataPaths(Data).Database));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(Data, "backups"), "Pre-Update-*.zip"));
    }

    [Fact]
    public void NoShortcutAndNoRegistrationLeaveBothOut()
    {
        Installed("--no-shortcut", "--no-registration");
        Assert.True(File.Exists(Recorded("executable")));
        Assert.Empty(Links);
        Assert.Empty(Entries);
    }

    [Fact]
    public void AnInstallFolderOverlappingTheDataFolderIsRefused()
    {
        // The install folder lies inside the data root, so the run must be refused before the
        // folder is created.
        var (code, error) = Run(Installer, "--quiet", "--install-dir", Path.Combine(Data, "program"), "--data-root", Data);
        Assert.Equal(1, code);
        Assert.Contains("不能与业务数据重叠", error);
        Assert.False(Directory.Exists(Path.Combine(Data, "program")));
    }

    [Fact]
    public void InterruptedInstallsLeaveTheEarlierInstallWorking()
    {
        Installed(); Age();
        // A failure before promotion leaves only the old version folder and no .install-* staging
        // folders behind.
        Assert.Equal(1, Install("--fail-after-stage").Code);
        Assert.Equal(new[] { Old }, Directory.GetDirectories(Versions).Select(Path.GetFileName));
        Assert.Empty(Directory.GetDirectories(App, ".install-*"));
        // A failure after promotion keeps the new folder, but the marker still names Old and the
        // old build still starts.
        Assert.Equal(1, Install("--fail-after-promote").Code);
        Assert.Equal(2, Directory.GetDirectories(Versions).Length);
        Assert.Equal(Old, Recorded("version"));
        Starts(Old);
    }

    [Fact]
    public void ADataRootInUseIsRefusedInQuietMode()
    {
        Installed();
        // While this session is open, the data root counts as in use. Once it is disposed, the
        // final install succeeds.
        using (new AppSession(Data))
        {
            var (code, error) = Install();
            Assert.Equal(1, code);
            Assert.Contains(TradeAssistant.Installer.RunningApplication.BusyMessage, error);
        }
        Installed();
    }
}
