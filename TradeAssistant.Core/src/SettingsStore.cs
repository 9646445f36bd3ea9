/*
 * Reads and writes application settings as JSON. A missing file is replaced with saved defaults.
 * If parsing fails, the settings come from the ".previous" copy, the damaged file is archived, and
 * the recovered settings are saved.
 */
using System.Text.Json;

namespace TradeAssistant.Core;

public sealed class SettingsStore
{
    private readonly DataPaths paths;
    private readonly AppLog log;
    public SettingsStore(DataPaths paths, AppLog log) { this.paths = paths; this.log = log; }
    /// <summary>Returns the validated configuration, creating defaults or recovering the previous version when needed.</summary>
    public AppSettings Load()
    {
        // On first run the defaults are saved, so later loads read them from disk.
        if (!File.Exists(paths.Config)) { var fresh = new AppSettings(1, "zh-CN", false, 15, 500); Save(fresh); return fresh; }
        try { return Read(paths.Config); }
        catch (JsonException ex)
        {
            log.Write("ERROR", "配置格式损坏，尝试恢复上一版本。", ex);
            // If this copy is also missing or malformed, the exception escapes Load.
            var recovered = Read(paths.Config + ".previous");
            // The GUID name keeps earlier archived copies from being overwritten, and archiving
            // happens before Save replaces the file.
            File.Copy(paths.Config, Path.Combine(paths.Recovery, "damaged-config-" + Guid.NewGuid().ToString("N") + ".json"));
            Save(recovered);
            return recovered;
        }
    }
    /// <summary>
    /// A null document raises JsonException, so Load recovers from it as it would from malformed
    /// JSON.
    /// </summary>
    private static AppSettings Read(string file) { var item = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file)) ?? throw new JsonException("配置为空。"); item.Validate(); return item; }
    /// <summary>Validates settings and saves them atomically.</summary>
    public void Save(AppSettings settings) { settings.Validate(); AtomicFile.Save(paths.Config, settings); }
}
