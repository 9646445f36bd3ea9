/*
 * Writes a file by filling a uniquely named temp file in the same directory, flushing it to disk,
 * and then swapping it into place. Save sends indented JSON through that same path. AppLog appends
 * one JSON object per line to a file named by the current UTC date, under a per-instance lock.
 */
using System.Text;
using System.Text.Json;

namespace TradeAssistant.Core;

/// <summary>普通文件写入前先在同一目录创建完整临时文件，再切换。</summary>
public static class AtomicFile
{
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static void Write(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                       4096, FileOptions.WriteThrough))
            {
                var bytes = Encoding.UTF8.GetBytes(content);
                stream.Write(bytes);
                stream.Flush(true);
            }
            // File.Replace keeps the old content as path.previous, and a new file is simply moved
            // into place.
            if (File.Exists(path)) File.Replace(temp, path, path + ".previous", true);
            else File.Move(temp, path);
        }
        finally
        {
            // This removes the temp file when any step before the swap threw.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public static void Save<T>(string path, T value) => Write(path, JsonSerializer.Serialize(value, Json));
}

/// <summary>每天一个 JSON 行日志，不参与工作台实时保存。</summary>
public sealed class AppLog(string directory)
{
    private readonly object gate = new();

    public void Write(string level, string message, Exception? error = null)
    {
        lock (gate)
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, DateTime.UtcNow.ToString("yyyy-MM-dd") + ".jsonl");
            File.AppendAllText(path, JsonSerializer.Serialize(new
            {
                Time = DateTime.UtcNow, Level = level, Message = message, Error = error?.ToString()
            }) + Environment.NewLine);
        }
    }
}
