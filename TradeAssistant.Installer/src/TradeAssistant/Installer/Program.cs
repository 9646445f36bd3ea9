/*
 * Installs or uninstalls a versioned copy of the application from a zip embedded in this
 * executable, and keeps business data in a separate folder. Main resolves the install and data
 * folders from the arguments, the welcome form and the previous installed.json marker, and
 * validates them. It then closes the running app and holds an install lock and a data backup lock.
 * Install extracts to a temporary stage, checks each listed file's SHA-256, moves the stage to
 * versions/<version> and caches itself as the uninstaller. It then writes shortcuts, a per-user
 * Uninstall registry key and, last, the marker. Uninstall verifies every version and then deletes
 * only the files listed in each manifest.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using TradeAssistant.Core;
namespace TradeAssistant.Installer;
static class Program
{
    /// <summary>
    /// Drops any '+' build suffix, e.g. "1.2.0-beta+abc" gives "1.2.0-beta"; the result names the
    /// versions subfolder.
    /// </summary>
    static string Version=>Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];
    /// <summary>
    /// Normalises a path and strips the trailing separator, so "C:\App\" and "C:\App" compare
    /// equal.
    /// </summary>
    static string Full(string p)=>Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);
    /// <summary>
    /// True when a equals b or lies below it, ignoring case; the appended separator keeps C:\App2
    /// from matching C:\App.
    /// </summary>
    static bool Within(string a,string b)=>Full(a).Equals(Full(b),StringComparison.OrdinalIgnoreCase)||Full(a).StartsWith(Full(b)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Takes the first 16 hex characters of SHA-256 over the upper-cased full path, so case or a
    /// trailing separator gives the same id. The id keys the registry entry and the uninstaller
    /// cache.
    /// </summary>
    static string Id(string root)=>Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Full(root).ToUpperInvariant()))).Substring(0,16);
    static string RegistryPath(string root)=>@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TradeAssistant-"+Id(root);
    /// <summary>
    /// Maps relative paths to expected hashes, which must be upper-case hex to equal
    /// Convert.ToHexString in Verify; a JSON null throws instead of giving an empty map.
    /// </summary>
    static Dictionary<string,string> Manifest(string directory)=>JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(directory,"distribution-manifest.json")))??throw new InvalidDataException("安装清单缺失。");
    /// <summary>
    /// Rejects entries that escape root, resolve to root itself, are absolute or contain a '..'
    /// segment; e.g. "../x.dll" and "C:\x.dll" both throw.
    /// </summary>
    static string SafeFile(string root,string relative){var p=Path.GetFullPath(Path.Combine(root,relative));if(!Within(p,root)||p==Full(root)||Path.IsPathRooted(relative)||relative.Split('/','\\').Any(x=>x==".."))throw new InvalidDataException("程序清单路径异常。");return p;}
    /// <summary>
    /// RejectLinks runs before any file is read; a missing listed file (OpenRead throws) or one
    /// mismatch aborts, and files not in the manifest are not checked.
    /// </summary>
    static void Verify(string dir,Dictionary<string,string> hashes){UpgradeProtection.RejectLinks(dir);foreach(var item in hashes){using var stream=File.OpenRead(SafeFile(dir,item.Key));if(Convert.ToHexString(SHA256.HashData(stream))!=item.Value)throw new InvalidDataException("安装文件校验未通过，请重新获取安装包。");}}
    static void ValidateRoot(string root,string data)
    {
        // Refuses a drive root, full paths shorter than 8 characters, any overlap between program
        // and data folders in either direction, and the profile, desktop or local app-data folders
        // themselves; their subfolders stay allowed.
        if(Full(root).Length<8||Full(root)==Full(Path.GetPathRoot(root)!)||Within(data,root)||Within(root,data)||new[]{Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}.Any(x=>Full(x)==Full(root)))
            throw new InvalidDataException("请选择独立程序文件夹，不能与业务数据重叠。");
        // Walks from root up to the drive root and refuses any existing ancestor that is a reparse
        // point; levels not yet created are skipped.
        for(var directory=new DirectoryInfo(root);directory!=null;directory=directory.Parent) if(directory.Exists&&(directory.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("安装位置不能经过链接。");
        UpgradeProtection.RejectLinks(root);
    }
    // Mono has no Start menu folder (Programs is ""), so the shortcuts go to the desktop menu folder.
    static string Programs=>Environment.GetFolderPath(Environment.SpecialFolder.Programs) is {Length:>0} p?p:Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"applications");
    static void Shortcuts(string root,string target,string data,bool remove)
    {
        // Main passes an empty target when removing, because remove mode only reads the existing
        // links.
        var dir=Path.Combine(Programs,BetaIdentity.InstallName);
        if(!remove)Directory.CreateDirectory(dir);
        foreach(var link in new[]{Path.Combine(dir,BetaIdentity.ShortcutName+".lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),BetaIdentity.ShortcutName+".lnk")})
        {
            // Removal deletes a link only when it points into root, so same-named links of another
            // install survive; new links get the quoted data folder as --data-root.
            if(remove){if(File.Exists(link)&&Within(ShellShortcut.Target(link),root))File.Delete(link);}
            else ShellShortcut.Save(link,target,$"--data-root \"{data}\"",BetaIdentity.Display);
        }
        // The UI-experience build returns here, so links with the older name stay untouched; the
        // normal build deletes them, again only when they point into root.
        if(BetaIdentity.IsUiExperience)return;
        foreach(var original in new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"外贸业务助手.lnk"),Path.Combine(Programs,"外贸业务助手","外贸业务助手.lnk")})
            if(File.Exists(original)&&Within(ShellShortcut.Target(original),root))File.Delete(original);
    }
    [STAThread] static int Main(string[] args)
    {
        // Option returns the argument that follows key, or null when key is missing or last, e.g.
        // args ending in "--install-dir".
        ApplicationConfiguration.Initialize();string? Option(string key){int i=Array.IndexOf(args,key);return i>=0&&i+1<args.Length?args[i+1]:null;}
        bool quiet=args.Contains("--quiet");
        string installRoot=Full(Option("--install-dir")??InstallLocation.Default());
        // Set once the stage exists so finally can delete it; after a successful move the folder
        // is gone and finally skips it.
        string? stage=null;
        try
        {
            // The welcome form can override --install-dir; cancelling it returns 0 with nothing
            // changed.
            if(!quiet&&!args.Contains("--uninstall"))
            {
                using var welcome=new InstallWelcomeForm(installRoot);
                if(welcome.ShowDialog()!=DialogResult.OK)return 0;
                installRoot=Full(welcome.SelectedPath);
            }
            var markerPath=Path.Combine(installRoot,"installed.json");string? previousData=null;
            if(File.Exists(markerPath)){using var old=JsonDocument.Parse(File.ReadAllText(markerPath));if(old.RootElement.TryGetProperty("dataRoot",out var previous))previousData=previous.GetString();}
            // The data folder comes from --data-root, then the marker's dataRoot, then the build
            // default; ValidateRoot runs before anything is written.
            var data=Full(Option("--data-root")??previousData??(BetaIdentity.IsUiExperience?BetaIdentity.DefaultUiData:new DataPaths().Root));ValidateRoot(installRoot,data);
            if(BetaIdentity.IsUiExperience)
            {
                // Checked both ways, so neither a parent nor a subfolder of the default data
                // folder is accepted.
                if(Within(data,new DataPaths().Root)||Within(new DataPaths().Root,data))throw new InvalidDataException("UI体验版请使用独立测试数据目录，不能连接原桌面默认业务目录。");
                // Over an existing install whose version lacks "-ui.", only a quiet run with
                // explicit --data-root, --install-dir, --no-shortcut and --no-registration may
                // proceed; GetProperty throws if the marker has no version.
                if(File.Exists(markerPath)&&!args.Contains("--uninstall")){using var marker=JsonDocument.Parse(File.ReadAllText(markerPath));var owned=(Option("--data-root")!=null&&Option("--install-dir")!=null&&args.Contains("--no-shortcut")&&args.Contains("--no-registration"))&&quiet;if(!(marker.RootElement.GetProperty("version").GetString()??"").Contains("-ui.",StringComparison.Ordinal)&&!owned)throw new InvalidDataException("这里已有原版程序。UI体验版请另选独立安装目录，原版保持不变。");}
            }
            string? runningProgram=null;
            if(File.Exists(markerPath))
            {
                using var marker=JsonDocument.Parse(File.ReadAllText(markerPath));
                // The marker's executable is used for process matching only when the owner is this
                // beta and the path lies inside installRoot; otherwise it stays null and no
                // process is asked to close.
                if(marker.RootElement.TryGetProperty("owner",out var owner)&&owner.GetString()=="TradeAssistant.Beta"&&marker.RootElement.TryGetProperty("executable",out var execElement))
                {
                    var candidate=execElement.GetString();
                    if(candidate!=null&&Within(candidate,installRoot))runningProgram=candidate;
                }
            }
            // The consent lambda returns false in quiet mode, so a busy data folder aborts instead
            // of closing the app.
            void CloseApplication()=>RunningApplication.EnsureClosed(data,runningProgram,()=>!quiet&&MessageBox.Show("软件正在运行。是否请求它正常退出，保存草稿并等待业务数据安全关闭？","上拓外贸业务助手",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes);
            if(args.Contains("--uninstall"))
            {
                if(!File.Exists(markerPath))throw new InvalidDataException("未找到当前安装记录，未删除任何文件。");
                // Uninstall acts only on a marker owned by this beta, so a folder that merely has
                // the same layout is left alone.
                using(var marker=JsonDocument.Parse(File.ReadAllText(markerPath))){if(!marker.RootElement.TryGetProperty("owner",out var owner)||owner.GetString()!="TradeAssistant.Beta")throw new InvalidDataException("该位置不属于Beta安装，不执行卸载。");}
                if(!quiet&&MessageBox.Show($"只卸载程序，保留所有业务数据、附件和备份。\n程序：{installRoot}\n数据：{data}",BetaIdentity.Display,MessageBoxButtons.OKCancel)!=DialogResult.OK)return 0;
                CloseApplication();
                // The data lock and backup are taken before anything is deleted and are held until
                // return.
                using var activeLock=UpgradeProtection.LockAndBackup(data);
                // Locks byte 0 of install.lock with no sharing, so a concurrent install or
                // uninstall of the same folder fails here.
                using var lockFile=new FileStream(Path.Combine(installRoot,"install.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);lockFile.Lock(0,1);
                var versions=Directory.GetDirectories(Path.Combine(installRoot,"versions"));
                // Every version is verified before any is deleted, so one altered file stops the
                // uninstall with nothing removed.
                foreach(var version in versions) { Verify(version,Manifest(version)); }
                foreach(var version in versions)
                {
                    // Only manifest-listed files are deleted; anything else added to the folder
                    // stays.
                    foreach(var file in Manifest(version).Keys) File.Delete(SafeFile(version,file));
                    File.Delete(Path.Combine(version,"distribution-manifest.json"));
                    // Longest paths come first, so children are handled before parents; non-empty
                    // folders are kept.
                    foreach(var dir in Directory.GetDirectories(version,"*",SearchOption.AllDirectories).OrderByDescending(x=>x.Length))if(!Directory.EnumerateFileSystemEntries(dir).Any())Directory.Delete(dir);
                    if(!Directory.EnumerateFileSystemEntries(version).Any())Directory.Delete(version);
                }
                if(!args.Contains("--no-shortcut"))Shortcuts(installRoot,"",data,true);
                if(!args.Contains("--no-registration"))Registry.CurrentUser.DeleteSubKeyTree(RegistryPath(installRoot),false);
                // The marker goes last; the cached uninstaller under LocalApplicationData stays in
                // place.
                File.Delete(markerPath);if(File.Exists(markerPath+".previous"))File.Delete(markerPath+".previous");
                if(!quiet)MessageBox.Show($"程序已卸载，业务数据和备份已保留。\n{data}\n卸载缓存保留供修复使用。",BetaIdentity.Display);
                return 0;
            }
            // A non-empty folder with neither a marker nor a versions folder is refused; an empty
            // or missing folder passes.
            if(Directory.Exists(installRoot)&&Directory.EnumerateFileSystemEntries(installRoot).Any()&&!File.Exists(markerPath)&&!Directory.Exists(Path.Combine(installRoot,"versions")))
                throw new InvalidDataException("该文件夹已有其他内容，请选择新的独立文件夹。");
            if(!quiet)
            {
                if(MessageBox.Show($"安装 {BetaIdentity.Display}\n程序：{installRoot}\n业务数据：{data}\n升级前自动备份并校验；备份失败将停止。","上拓外贸业务助手",MessageBoxButtons.OKCancel)!=DialogResult.OK)return 0;
            }
            Directory.CreateDirectory(installRoot);
            // Held for the rest of Main; the app is closed and the data backed up only after this
            // lock is taken.
            using var installLock=new FileStream(Path.Combine(installRoot,"install.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);installLock.Lock(0,1);
            CloseApplication();
            using var backupLock=UpgradeProtection.LockAndBackup(data);
            // A missing payload.zip resource aborts before any stage folder exists.
            using var payload=Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")??throw new InvalidDataException("安装内容缺失。");
            using var archive=new ZipArchive(payload,ZipArchiveMode.Read);
            // The stage sits inside installRoot, so the later Directory.Move stays on one volume.
            stage=Path.Combine(installRoot,".install-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);
            archive.ExtractToDirectory(stage);var hashes=Manifest(stage);Verify(stage,hashes);
            // Throws here when --fail-after-stage is given; finally still deletes the stage and
            // the marker stays unchanged.
            if(args.Contains("--fail-after-stage"))throw new IOException("模拟安装中断：旧程序和数据保持。");
            var versionRoot=Path.Combine(installRoot,"versions",Version);
            // Reinstalling the same version verifies the existing folder against the new manifest
            // instead of replacing it; the unused stage is then removed in finally.
            if(Directory.Exists(versionRoot))Verify(versionRoot,hashes);else{Directory.CreateDirectory(Path.GetDirectoryName(versionRoot)!);Directory.Move(stage,versionRoot);}
            if(args.Contains("--fail-after-promote"))throw new IOException("模拟中断：新文件已验证，原安装记录未改变。");
            var target=Path.Combine(versionRoot,"TradeAssistant.exe");
            // The per-install cache, keyed by Id, lies outside installRoot and keeps the
            // uninstaller.
            var cacheRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TradeAssistant","Installers",Id(installRoot));
            Directory.CreateDirectory(cacheRoot);
            // The hash of the running installer names the cached copy, so different installer
            // builds get separate files.
            var source=Assembly.GetEntryAssembly()!.Location;string hash;using(var stream=File.OpenRead(source))hash=Convert.ToHexString(SHA256.HashData(stream));
            var cachedUninstaller=Path.Combine(cacheRoot,"Uninstall-"+hash+".exe");
            // An existing copy with that name must still match its hash; otherwise the install
            // stops before shortcuts, registry or marker are written.
            if(File.Exists(cachedUninstaller)){using var stream=File.OpenRead(cachedUninstaller);if(Convert.ToHexString(SHA256.HashData(stream))!=hash)throw new InvalidDataException("卸载缓存校验失败，安装未完成。");}else File.Copy(source,cachedUninstaller);
            if(!args.Contains("--no-shortcut"))Shortcuts(installRoot,target,data,false);
            if(!args.Contains("--no-registration"))
            {
                // Each install folder gets its own HKCU Uninstall key named by Id; UninstallString
                // runs the cached copy with --uninstall and this folder.
                using var key=Registry.CurrentUser.CreateSubKey(RegistryPath(installRoot));
                key.SetValue("DisplayName",BetaIdentity.Display);key.SetValue("DisplayVersion",Version);key.SetValue("Publisher","上拓外贸业务助手");key.SetValue("InstallLocation",installRoot);
                key.SetValue("UninstallString",$"\"{cachedUninstaller}\" --uninstall --install-dir \"{installRoot}\"");key.SetValue("NoModify",1);key.SetValue("NoRepair",1);
            }
            // Written last, so an interruption before this point leaves the previous marker with
            // its executable and dataRoot in effect.
            AtomicFile.Save(markerPath,new{owner="TradeAssistant.Beta",version=Version,executable=target,dataRoot=data,uninstallString=cachedUninstaller,installedAtUtc=DateTime.UtcNow});
            if(!quiet)MessageBox.Show($"安装完成，请从桌面或开始菜单打开“{BetaIdentity.ShortcutName}”。\n业务数据：{data}",BetaIdentity.Display);
            return 0;
        }
        catch(Exception ex)
        {
            if(!quiet)MessageBox.Show(ex.Message,"上拓外贸业务助手 · 操作未完成",MessageBoxButtons.OK,MessageBoxIcon.Error);
            // The full exception is written to a fixed temp log, overwritten on each failure and
            // written in quiet mode too; the exit code is 1.
            File.WriteAllText(Path.Combine(Path.GetTempPath(),"TradeAssistant-install-error.log"),ex.ToString());return 1;
        }
        finally{if(stage!=null&&Directory.Exists(stage)){UpgradeProtection.RejectLinks(stage);Directory.Delete(stage,true);}}
    }
}
