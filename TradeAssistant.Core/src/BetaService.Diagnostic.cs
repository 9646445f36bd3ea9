/*
 * Builds a diagnostic zip in a folder the user picks, holding diagnostic.json (software, database
 * and runtime versions, the module and description passed in, and the crash-recovery flag) and
 * events.jsonl (trimmed log events). The events are read fully into an array before the archive is
 * opened, so a failing log read leaves no zip file behind.
 */
using System.IO.Compression;
using System.Text.Json;
namespace TradeAssistant.Core;

public sealed partial class BetaService
{
 /// <summary>Writes a zip with version, system and log events only (time, level, message, error type); no database, attachments or business files.</summary>
 public string Diagnostic(string description,string module,string destination)
 {
  session.Auth.Require();
  if(string.IsNullOrWhiteSpace(destination))throw new ArgumentException("请选择保存文件夹。");
  Directory.CreateDirectory(destination);
  var path=Path.Combine(destination,$"TradeAssistant-diagnostic-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
  // Takes the last seven *.jsonl files in path order and keeps only string-valued Time, Level and
  // Message, plus Error cut at its first colon or line break, e.g. "System.IO.IOException: disk
  // full" becomes "System.IO.IOException"; a line that is not valid JSON is dropped, and a missing
  // property becomes "".
  var events=Directory.Exists(session.Paths.Logs)?Directory.GetFiles(session.Paths.Logs,"*.jsonl").OrderBy(f=>f).TakeLast(7).SelectMany(File.ReadLines).Select(line=>{try{var e=JsonDocument.Parse(line).RootElement;string Get(string name)=>e.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString()!:"";return new{Time=Get("Time"),Level=Get("Level"),Message=Get("Message"),ErrorType=Get("Error").Split(':','\r','\n')[0]};}catch(JsonException){return null;}}).Where(e=>e!=null).ToArray():[];
  using(var zip=ZipFile.Open(path,ZipArchiveMode.Create))
  {
   using(var writer=new StreamWriter(zip.CreateEntry("diagnostic.json").Open()))writer.Write(JsonSerializer.Serialize(new{Software=Versions.Software,DatabaseVersion=session.DatabaseVersion,Os=Environment.OSVersion.ToString(),Runtime=Environment.Version.ToString(),Is64Bit=Environment.Is64BitProcess,CreatedUtc=DateTime.UtcNow,Module=module,Description=description,CrashRecovery=session.RecoveredFromCrash},new JsonSerializerOptions{WriteIndented=true}));
   using(var writer=new StreamWriter(zip.CreateEntry("events.jsonl").Open()))foreach(var e in events)writer.WriteLine(JsonSerializer.Serialize(e));
  }
  return path;
 }
}
