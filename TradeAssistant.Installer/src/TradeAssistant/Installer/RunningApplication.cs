/*
 * Decides whether the app is using a data folder by trying to take an exclusive lock on app.lock
 * in that folder's runtime directory, and can ask the matching process to close. EnsureClosed
 * returns at once when the folder is free and needs consent otherwise. It then sends a close
 * request and polls every 100 ms until the lock frees or the wait runs out, and throws BusyMessage
 * if it is still held.
 */
using System.Diagnostics;
namespace TradeAssistant.Installer;
/// <summary>始终按完整业务数据根目录判断，不能用程序文件名推断。</summary>
public static class RunningApplication
{
    public const string BusyMessage="上拓外贸业务助手还在使用这份业务数据。请先关闭软件，再继续安装。业务数据没有被删除或修改。";
    public static bool IsBusy(string root)
    {
        // Without a runtime folder the data is treated as not busy. Taking the lock means free,
        // and disposing the stream releases it; an IOException means another handle holds it.
        var folder=new TradeAssistant.Core.DataPaths(root).Runtime;if(!Directory.Exists(folder))return false;
        try{using var file=new FileStream(Path.Combine(folder,"app.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);file.Lock(0,1);return false;}catch(IOException){return true;}
    }
    public static void EnsureClosed(string root,string? installedExecutable,Func<bool> consent,int waitMilliseconds=30000)
    {
        if(!IsBusy(root))return;
        // Declining consent throws before any process is touched.
        if(!consent())throw new InvalidOperationException(BusyMessage);
        // Only processes whose main module path equals the installed executable are asked to
        // close (under Mono: a mono-sgen process that has it mapped); access errors on other
        // processes are ignored.
        if(installedExecutable!=null)foreach(var process in Process.GetProcessesByName("TradeAssistant").Concat(Process.GetProcessesByName("mono-sgen")))using(process)
        {
            // A /proc maps line ending in a space plus the full executable path marks a process
            // that has it loaded; CloseMainWindow only requests a close.
            try{if(string.Equals(process.MainModule?.FileName,Path.GetFullPath(installedExecutable),StringComparison.OrdinalIgnoreCase)||File.Exists($"/proc/{process.Id}/maps")&&File.ReadLines($"/proc/{process.Id}/maps").Any(x=>x.EndsWith(" "+Path.GetFullPath(installedExecutable),StringComparison.Ordinal)))process.CloseMainWindow();}catch(System.ComponentModel.Win32Exception){}catch(InvalidOperationException){}catch(IOException){}catch(UnauthorizedAccessException){}
        }
        // The default 30000 ms wait at 100 ms steps allows about 300 checks; a final check after
        // the loop decides.
        var stopwatch=Stopwatch.StartNew();
        while(IsBusy(root)&&stopwatch.ElapsedMilliseconds<waitMilliseconds)System.Threading.Thread.Sleep(100);
        if(IsBusy(root))throw new InvalidOperationException(BusyMessage+" 如果有未保存的确认窗口，请先完成或取消该操作。");
    }
}
