using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
namespace TradeAssistant.Core;
public sealed record BackupManifest(int Format,string AppVersion,long SchemaVersion,string CreatedUtc,BackupEntry[] Entries);
/// <summary>
/// A backup is one zip: database/business.db (a snapshot), the store's config, attachments,
/// file-versions, rules and templates, and manifest.json listing every other entry with size and
/// SHA-256. A restore is staged in runtime/restore-new and swapped in under runtime/restore.journal.
/// </summary>
public sealed class BackupService(DataPaths paths,AppLog log)
{
 const string ManifestName="manifest.json";
 static readonly string[] Folders={"config","attachments","file-versions","rules","templates"};
 string Staging=>Path.Combine(paths.Runtime,"restore-new");
 string Journal=>Path.Combine(paths.Runtime,"restore.journal");
 public string Create(Database db)
 {
  Directory.CreateDirectory(paths.Backups);
  var work=Path.Combine(paths.Runtime,"backup-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(work);
  var file=Path.Combine(paths.Backups,$"TradeAssistant-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}.zip");var temp=file+".tmp";
  try
  {
   var snapshot=Path.Combine(work,"business.db");db.Snapshot(snapshot);
   var files=new List<(string Name,string Source)>{("database/business.db",snapshot)};
   foreach(var folder in Folders){var dir=Path.Combine(paths.Store,folder);if(Directory.Exists(dir))foreach(var f in Directory.GetFiles(dir,"*",SearchOption.AllDirectories))files.Add((folder+"/"+f.Substring(dir.Length+1).Replace('\\','/'),f));}
   var entries=new List<BackupEntry>();
   using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,4096,FileOptions.WriteThrough))
   {
    using(var zip=new ZipArchive(stream,ZipArchiveMode.Create,true))
    {
     foreach(var (name,source) in files){var bytes=File.ReadAllBytes(source);using(var s=zip.CreateEntry(name).Open())s.Write(bytes,0,bytes.Length);entries.Add(new(name,bytes.Length,Convert.ToHexString(SHA256.HashData(bytes))));}
     var manifest=JsonSerializer.SerializeToUtf8Bytes(new BackupManifest(Versions.Backup,Versions.Software,db.SchemaVersion,DateTime.UtcNow.ToString("O"),entries.ToArray()),AtomicFile.Json);
     using(var s=zip.CreateEntry(ManifestName).Open())s.Write(manifest,0,manifest.Length);
    }
    stream.Flush(true);
   }
   // The archive only gets its final name after it has passed the same validation as a restore.
   Validate(temp);File.Move(temp,file);return file;
  }
  finally{if(File.Exists(temp))File.Delete(temp);try{Directory.Delete(work,true);}catch(IOException ex){log.Write("WARN","备份临时目录未能删除。",ex);}}
 }
 /// <summary>
 /// Extracts every listed entry into <paramref name="destination"/> (a temporary folder under
 /// runtime when null, deleted afterwards), checking size and SHA-256, then checks the database
 /// copy. Any fault in the archive or its data throws InvalidDataException.
 /// </summary>
 public BackupManifest Validate(string file,string? destination=null)
 {
  var dir=destination??Path.Combine(paths.Runtime,"backup-check-"+Guid.NewGuid().ToString("N"));
  try
  {
   using(var zip=ZipFile.OpenRead(file))
   {
    var manifestEntry=zip.GetEntry(ManifestName)??throw new InvalidDataException("备份缺少清单。");
    BackupManifest? manifest;using(var s=manifestEntry.Open())manifest=JsonSerializer.Deserialize<BackupManifest>(s);
    if(manifest?.Entries is null||manifest.Format!=Versions.Backup)throw new InvalidDataException("备份清单无效或格式不受支持。");
    var listed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(var e in manifest.Entries)if(string.IsNullOrEmpty(e.Path)||Path.IsPathRooted(e.Path)||e.Path.Split('/','\\').Any(p=>p is ""or"."or"..")||e.Path==ManifestName||!listed.Add(e.Path))throw new InvalidDataException("备份包含不安全或重复的路径："+e.Path);
    if(zip.Entries.Count!=listed.Count+1||zip.Entries.Any(z=>z.FullName!=ManifestName&&!listed.Contains(z.FullName)))throw new InvalidDataException("备份包含清单以外的文件。");
    foreach(var e in manifest.Entries)
    {
     var z=zip.GetEntry(e.Path)??throw new InvalidDataException("备份缺少文件："+e.Path);
     if(z.Length!=e.Size)throw new InvalidDataException("备份文件大小不符："+e.Path);
     byte[] bytes;using(var s=z.Open())using(var m=new MemoryStream()){s.CopyTo(m);bytes=m.ToArray();}
     if(bytes.Length!=e.Size||!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)),e.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("备份文件校验值不符："+e.Path);
     var target=Path.Combine(dir,e.Path.Replace('/',Path.DirectorySeparatorChar));Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.WriteAllBytes(target,bytes);
    }
    var dbFile=Path.Combine(dir,"database","business.db");
    if(!File.Exists(dbFile))throw new InvalidDataException("备份缺少业务数据库。");
    using(var db=new Database(dbFile))
    {
     if(db.SchemaVersion>Versions.Database)throw new InvalidDataException("备份来自较新版本软件，不能用本软件恢复。");
     if(db.SchemaVersion!=manifest.SchemaVersion)throw new InvalidDataException("备份数据库版本与清单不符。");
     db.CheckIntegrity();AuditService.Verify(db);
    }
    return manifest;
   }
  }
  catch(Exception ex) when(ex is JsonException or Microsoft.Data.Sqlite.SqliteException or ArgumentException or NotSupportedException){throw new InvalidDataException("备份文件无法读取或已损坏。",ex);}
  finally{if(destination is null&&Directory.Exists(dir))Directory.Delete(dir,true);}
 }
 /// <summary>
 /// Validates the archive straight into runtime/restore-new, so that the staged files are the
 /// checked ones. A failed check leaves no staging folder.
 /// </summary>
 public void PrepareRestore(string archive)
 {
  if(Directory.Exists(Staging))Directory.Delete(Staging,true);
  try{Validate(archive,Staging);}catch{if(Directory.Exists(Staging))Directory.Delete(Staging,true);throw;}
 }
 /// <summary>
 /// The journal names the recovery folder before anything moves. store/ then goes to that folder
 /// and restore-new/ becomes store/. If a move or <paramref name="verify"/> fails, the original
 /// store is put back. The journal is deleted only once the restored store has been accepted.
 /// </summary>
 public void CommitRestore(Action? verify=null)
 {
  if(!Directory.Exists(Staging))throw new InvalidOperationException("没有已校验的恢复资料，请重新选择备份。");
  var name="restore-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..8];
  Directory.CreateDirectory(paths.Recovery);AtomicFile.Write(Journal,name);
  try{Directory.Move(paths.Store,Path.Combine(paths.Recovery,name));Directory.Move(Staging,paths.Store);verify?.Invoke();}
  catch(Exception ex){log.Write("WARN","恢复未完成，正在还原原数据目录。",ex);Undo();throw;}
  File.Delete(Journal);
 }
 /// <summary>
 /// A journal left behind means a restore stopped before it was accepted, so it is undone: the
 /// original store comes back from recovery. A leftover staging folder is dropped.
 /// </summary>
 public void RecoverInterruptedRestore()
 {
  if(File.Exists(Journal)){log.Write("WARN","检测到未完成的备份恢复，已还原恢复前的数据目录。");Undo();}
  if(Directory.Exists(Staging)){log.Write("WARN","已删除未完成的恢复暂存目录。");Directory.Delete(Staging,true);}
 }
 void Undo()
 {
  var name=File.ReadAllText(Journal).Trim();
  if(name.Length==0||Path.GetFileName(name)!=name)throw new InvalidDataException("恢复日志已损坏，请保留数据目录并联系维护人员。");
  // Once the original store has been moved away, whatever stands at store/ is the unaccepted
  // restore; until then store/ is still the original and stays.
  var previous=Path.Combine(paths.Recovery,name);
  if(Directory.Exists(previous)){if(Directory.Exists(paths.Store))Directory.Delete(paths.Store,true);Directory.Move(previous,paths.Store);}
  if(Directory.Exists(Staging))Directory.Delete(Staging,true);
  File.Delete(Journal);
 }
}
