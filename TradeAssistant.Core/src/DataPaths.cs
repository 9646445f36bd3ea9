/*
 * Resolves the data root and derives fixed subpaths from it, with a default under local
 * application data. The constructor refuses any root equal to or inside the application's base
 * directory. CreateOuter and CreateStore only create folders, and Database and Config sit in
 * folders that CreateStore makes.
 */
namespace TradeAssistant.Core;

/// <summary>用户数据目录。</summary>
public sealed class DataPaths
{
    public string Root { get; }
    public string Store => Path.Combine(Root, "store");
    public string Database => Path.Combine(Store, "database", "business.db");
    public string Config => Path.Combine(Store, "config", "settings.json");
    public string Backups => Path.Combine(Root, "backups");
    public string Logs => Path.Combine(Root, "logs");
    public string Runtime => Path.Combine(Root, "runtime");
    public string Recovery => Path.Combine(Root, "recovery");

    public DataPaths(string? root = null)
    {
        Root = Path.GetFullPath(root ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "TradeAssistant", "BusinessData"));
        // The trailing separator is trimmed so that the prefix check appends exactly one. For
        // example, C:\App\ becomes C:\App, which rejects C:\App\data but not C:\Apple.
        var app = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if (Root.Equals(app, StringComparison.OrdinalIgnoreCase)
                || Root.StartsWith(app + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("业务数据不能保存在程序安装目录内。");
    }

    public void CreateOuter()
    {
        foreach (var path in new[] { Root, Backups, Logs, Runtime, Recovery })
            Directory.CreateDirectory(path);
    }

    public void CreateStore()
    {
        foreach (var path in new[] { "database", "config", "attachments", "file-versions", "rules", "templates", "exports" })
            Directory.CreateDirectory(Path.Combine(Store, path));
    }
}
