/*
 * Holds optional local settings as a record with defaults, and Validate throws
 * InvalidDataException for any value the code does not accept.
 */
using System.Text.Json;

namespace TradeAssistant.Core;

/// <summary>可选本地配置。</summary>
public sealed record AppSettings(int SchemaVersion = 1, string Language = "zh-CN", bool AiEnabled = false,
    int BackupMinutes = 15, int AutoSaveMilliseconds = 500)
{
    public void Validate()
    {
        if (SchemaVersion != 1) throw new InvalidDataException("配置版本不兼容，请使用对应软件版本。");
        if (AiEnabled) throw new InvalidDataException("V1 不允许开启 AI。");
        // The ranges are inclusive, so 1 to 1440 backup minutes passes, while 0 or 1441 fails.
        if (Language != "zh-CN" || BackupMinutes is < 1 or > 1440 || AutoSaveMilliseconds is < 100 or > 10000)
            throw new InvalidDataException("配置内容无效。");
    }
}
