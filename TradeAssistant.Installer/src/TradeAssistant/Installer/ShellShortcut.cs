namespace TradeAssistant.Installer;
/// <summary>
/// There is no shell COM object here, so a shortcut is a small text file at the .lnk path with
/// Target=, Arguments= and Description= lines. Target falls back to the link's own path, never "".
/// </summary>
static class ShellShortcut
{
    public static void Save(string link,string targetExe,string args,string description){Directory.CreateDirectory(Path.GetDirectoryName(link)!);File.WriteAllLines(link,new[]{"Target="+targetExe,"Arguments="+args,"Description="+description});}
    public static string Target(string link)=>File.ReadLines(link).FirstOrDefault(x=>x.StartsWith("Target=",StringComparison.Ordinal))?.Substring(7) is {Length:>0} target?target:link;
}
