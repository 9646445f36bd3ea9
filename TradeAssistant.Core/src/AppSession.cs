/*
 * Owns one process's data directory. At startup it takes an exclusive lock file, finishes any
 * interrupted restore, opens and migrates the database, initializes the services and writes a
 * session marker; if the marker is still there at the next start, the last run did not close
 * normally. Every service is built with the session, so they share its Db and its Gate lock.
 * Restore swaps the database under Gate: it checks the staged data in a callback, then reopens
 * whatever database is in place. AutoSaveService batches state writes behind a delay, and
 * RecoverCore restores a directory that cannot start.
 */
namespace TradeAssistant.Core;

public sealed class AppSession:IDisposable
{
 /// <summary>
 /// processLock holds a lock on byte 0 of app.lock for the whole session; disposed makes Dispose
 /// and Abort run their work once.
 /// </summary>
 FileStream? processLock;bool disposed;
 readonly BackupService backups;
 readonly string marker;
 internal Database Db{get;private set;}
 public DataPaths Paths{get;}
 public long DatabaseVersion=>Db.SchemaVersion;
 public AppLog Log{get;}
 /// <summary>
 /// Placeholder values until the constructor loads the stored settings.
 /// </summary>
 public AppSettings Settings{get;private set;}=new(1,"zh-CN",false,15,500);
 public AuthenticationService Auth{get;}
 public AuditService Audit{get;}
 public EnterpriseService Enterprise { get; }
 public BankService Banks { get; }
 public MasterDataService Masters{get;}
 public OrderService Orders{get;}
 public PricingService Pricing{get;}
 public DocumentService Documents{get;}
 public BaselineService Baselines{get;}
 public FulfillmentService Fulfillment{get;}
 public InspectionService Inspection{get;}
 public ShipmentService Shipments{get;}
 public CustomsService Customs { get; }
 public SourceRegistryService Sources { get; }
public SmartAssistService SmartAssist { get; }
public CommunicationService Communication { get; }
public ProductSpecService ProductSpecs { get; }
public MaterialService Materials { get; }
public UnitService Units { get; }
public PricingExperienceService PricingExperience { get; }
public FreightService Freight { get; }
public LoadingService Loading { get; }
public MatchingService Matching { get; }
public NegotiationService Negotiation { get; }
public ReadinessService Readiness { get; }
public BetaService Beta { get; }
public SupplierCatalogService SupplierCatalog { get; }
public BusinessLineService BusinessLines { get; }
public ContractBusinessService Contracts { get; }
 public IAiService Ai{get;}=new DisabledAiService();
 public bool RecoveredFromCrash{get;private set;}
 /// <summary>
 /// Public operations lock Gate. Monitor locks are reentrant, so a wrapper such as SaveSettings can
 /// call its Core method, which locks Gate again.
 /// </summary>
 public object Gate{get;}=new();
 public string? LastBackupError{get;private set;}
 public AppSession(string? root=null)
 {
  Paths=new DataPaths(root);Paths.CreateOuter();Log=new(Paths.Logs);
  backups=new(Paths,Log);
   Audit=new(this);
   Auth=new(this);
   Enterprise=new(this);
   Banks=new(this);
   Masters=new(this);
  Orders=new(this);
  Pricing=new(this);
  Documents=new(this);
  Baselines=new(this);
  Fulfillment=new(this);
  Inspection=new(this);
  Shipments=new(this);
  // Shipments is passed to Documents only after both exist, so this line must stay below both
  // constructions.
  Documents.ShipmentSource=Shipments;
  Sources=new(this);
  Customs=new(this);
  SmartAssist=new(this);
  Communication=new(this);
  ProductSpecs=new(this);
  Materials=new(this);
  Units=new(this);
  PricingExperience=new(this);
  Freight=new(this);
  Loading=new(this);
  Matching=new(this);
  Negotiation=new(this);
  Contracts=new(this);
  Readiness=new(this);
  Beta=new(this);
  SupplierCatalog=new(this);
  BusinessLines=new(this);
  marker=Path.Combine(Paths.Runtime,"session.json");
  try
  {
   // A second process opening the same root fails the byte lock with an IOException, which is
   // turned into a message for the user.
   try{processLock=new(Path.Combine(Paths.Runtime,"app.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);processLock.Lock(0,1);}catch(IOException ex){throw new InvalidOperationException("该数据目录已由另一个窗口打开，请使用已打开的外贸业务助手。",ex);}
  // The crash flag is read before the marker is rewritten further down, so it reflects the
  // previous run.
  backups.RecoverInterruptedRestore();RecoveredFromCrash=File.Exists(marker);
  // If data-root.json exists, the directory was initialized before. A missing database then stops
  // startup instead of creating an empty one.
  if(File.Exists(Path.Combine(Paths.Root,"data-root.json"))&&!File.Exists(Paths.Database))throw new InvalidDataException("已初始化的数据目录缺少数据库，已停止启动。请从有效备份恢复，不会创建空库覆盖。");
  Paths.CreateStore();Settings=new SettingsStore(Paths,Log).Load();Db=new(Paths.Database);
   // Upgrade protection runs only for an existing database (version above 0) that is older than
   // the current schema or was last opened by different software.
   if(Db.SchemaVersion>0&&(Db.SchemaVersion<Versions.Database||Db.ReadState("installed-software")!=Versions.Software))UpgradeProtection.Prepare(Paths,Db,Log);
   Db.Migrate(Paths.Recovery);Db.SaveState("installed-software",Versions.Software);
   // Writes are configured and services initialized only after migration, in this fixed order,
   // which RestoreCore repeats.
   Db.ConfigureWrites();Orders.InitializeFlow();
   Orders.InitializeGuidance();
   Pricing.Initialize();
   Documents.Initialize();Baselines.Initialize();
   Sources.Initialize();
   SmartAssist.Initialize();
   Communication.Initialize();
   ProductSpecs.Initialize();
   Materials.Initialize();
   Units.Initialize();
   Freight.Initialize();
   Loading.Initialize();
   Readiness.Initialize();
   AuditService.Verify(Db);
   // Both files are saved only after every check has passed, so a failed start leaves no new
   // marker.
   AtomicFile.Save(Path.Combine(Paths.Root,"data-root.json"),new{SchemaVersion=1});AtomicFile.Save(marker,new{StartedUtc=DateTime.UtcNow,Version=Versions.Software,Process=Environment.ProcessId});
   Log.Write(RecoveredFromCrash?"WARN":"INFO",RecoveredFromCrash?"检测到上次异常退出，数据库完整性检查通过，已恢复已提交的数据。":"程序启动，数据库检查通过。");
  }catch(Exception ex){Log.Write("ERROR","启动失败。",ex);Db?.Dispose();processLock?.Dispose();throw;}
 }
 public void SaveSettings(AppSettings settings){lock(Gate){Auth.Require(Permission.EditEnterprise);SaveSettingsCore(settings);}}
 internal void SaveSettingsCore(AppSettings settings){lock(Gate){new SettingsStore(Paths,Log).Save(settings);Settings=settings;}}
 public void SaveState(string key,string value){lock(Gate){Db.SaveState(key,value);}}
 public string ReadState(string key){lock(Gate)return Db.ReadState(key);}
 public string Backup(){lock(Gate){Auth.Require(Permission.BackupRestore);return BackupCore();}}
 /// <summary>
 /// A success clears LastBackupError. A failure records the message, logs it and rethrows.
 /// </summary>
 internal string BackupCore(){lock(Gate){try{var file=backups.Create(Db);LastBackupError=null;return file;}catch(Exception ex){LastBackupError=ex.Message;Log.Write("ERROR","备份失败。",ex);throw;}}}
 public BackupManifest VerifyBackup(string file){lock(Gate){Auth.Require(Permission.BackupRestore);return backups.Validate(file);}}
 internal BackupManifest VerifyBackupCore(string file){lock(Gate)return backups.Validate(file);}
 /// <summary>
 /// The start entry goes into the current database, which RestoreCore backs up. The completion
 /// entry goes into whichever database is open afterwards.
 /// </summary>
 public void Restore(string file){lock(Gate){var actor=Auth.Require(Permission.BackupRestore);Db.Write(()=>{Audit.Append(actor,"开始恢复备份",Path.GetFileName(file),null,new{Data=true});return 0;});RestoreCore(file);Db.Write(()=>{Audit.Append(actor,"备份恢复完成",Path.GetFileName(file),null,new{Data=true,Quality=true});return 0;});}}
 internal void RestoreCore(string file)
 {
  lock(Gate)
  {
   // An InvalidDataException from the backup of current data is only logged, so the restore can
   // still go on. Any other exception aborts the restore.
   backups.PrepareRestore(file);
   try{BackupCore();}catch(InvalidDataException ex){Log.Write("WARN","当前资料无法形成完整备份；恢复前的原目录将完整保留在 recovery。",ex);}
   // The live database is closed before CommitRestore replaces files.
   Db.Dispose();
   try
   {
    // The callback opens the staged database, runs the same upgrade, migration and initialization
    // as startup, plus integrity, audit and settings checks. Its own handle is always disposed,
    // and any exception reaches the catch below.
    backups.CommitRestore(()=>{Paths.CreateStore();Db=new(Paths.Database);try{if(Db.SchemaVersion>0&&(Db.SchemaVersion<Versions.Database||Db.ReadState("installed-software")!=Versions.Software))UpgradeProtection.Prepare(Paths,Db,Log);Db.Migrate(Paths.Recovery);Db.SaveState("installed-software",Versions.Software);Db.ConfigureWrites();Orders.InitializeFlow();
     Orders.InitializeGuidance();
     Pricing.Initialize();
     Documents.Initialize();Baselines.Initialize();
     Sources.Initialize();
     SmartAssist.Initialize();
     Communication.Initialize();
     ProductSpecs.Initialize();
     Materials.Initialize();
     Units.Initialize();
     Freight.Initialize();
     Loading.Initialize();
     Readiness.Initialize();
     Db.CheckIntegrity();AuditService.Verify(Db);new SettingsStore(Paths,Log).Load();}finally{Db.Dispose();}});
   }
   catch(Exception ex){Log.Write("ERROR","恢复未完成，正在重新打开受保护的原数据库。",ex);throw;}
   finally
   {
    // Runs whether or not the commit succeeded. It reopens the file now in place and refuses to
    // create an empty database if the file is gone.
    if(!File.Exists(Paths.Database))throw new InvalidDataException("恢复未能重新打开原数据库，请保留数据目录并联系维护人员。不会创建空数据库。");
    Db=new(Paths.Database);Db.CheckIntegrity();Db.ConfigureWrites();Paths.CreateStore();Settings=new SettingsStore(Paths,Log).Load();
   }
   // Logging out makes the user authenticate again against the data now in place.
   Auth.Logout();
  }
 }
 internal string AddFileVersion(string logicalKey,byte[] content)
 {
  lock(Gate)
  {
   // A random name, plus CreateNew, prevents overwriting an existing version file.
   var stored=Guid.NewGuid().ToString("N")+".bin";
   // WriteThrough and Flush(true) push the bytes to disk before the metadata row refers to them.
   using(var s=new FileStream(Path.Combine(Paths.Store,"file-versions",stored),FileMode.CreateNew,FileAccess.Write,FileShare.None,bufferSize:4096,FileOptions.WriteThrough)){s.Write(content);s.Flush(true);}
   // Stores the relative path, the SHA-256 as upper-case hex and the byte length.
   var meta=System.Text.Json.JsonSerializer.Serialize(new{Physical="file-versions/"+stored,Sha256=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content)),Size=content.Length});
   return Db.AddVersion("file",logicalKey,meta);
  }
 }
 public static void RecoverFromBackup(string root,string archive,string adminName,string password)=>RecoverCore(root,archive,db=>AuthenticationService.VerifyRecoveryAdministrator(db,adminName,password));
 /// <summary>
 /// Works without a session. authorize receives the staged database; if it throws, the staged
 /// folder is deleted and nothing is committed.
 /// </summary>
 internal static void RecoverCore(string root,string archive,Action<Database>? authorize=null)
 {
  // Takes the same byte lock as the constructor, so this cannot run while a session is open. The
  // lock is released when the method returns.
  var paths=new DataPaths(root);paths.CreateOuter();using var lockFile=new FileStream(Path.Combine(paths.Runtime,"app.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);lockFile.Lock(0,1);
  var log=new AppLog(paths.Logs);var backups=new BackupService(paths,log);backups.RecoverInterruptedRestore();backups.PrepareRestore(archive);
   // The check database is disposed when the try block ends, before CommitRestore moves files.
   try{using var authorityCheck=new Database(Path.Combine(paths.Runtime,"restore-new","database","business.db"));authorize?.Invoke(authorityCheck);}catch{Directory.Delete(Path.Combine(paths.Runtime,"restore-new"),true);throw;}
  Directory.CreateDirectory(paths.Store);backups.CommitRestore();
  log.Write("WARN","已从有效备份恢复无法启动的数据目录，原始文件保留在 recovery。");
 }
 public void Dispose()
 {
  lock(Gate)
  {
  if(disposed)return;disposed=true;
  // The marker is deleted only on a normal close. Abort leaves it, so the next start reports
  // recovery.
  try{Db.Dispose();Log.Write("INFO","程序正常关闭。");if(File.Exists(marker))File.Delete(marker);}
  finally{processLock?.Dispose();}
  }
 }
 public void Abort(){lock(Gate){if(disposed)return;disposed=true;try{Db.Dispose();}finally{processLock?.Dispose();}}}
}

public sealed class AutoSaveService:IDisposable
{
 /// <summary>
 /// Keying pending by key means a later Schedule replaces an earlier value for that key. The timer
 /// fires once per Change.
 /// </summary>
 readonly AppSession session;readonly Timer timer;readonly object gate=new();readonly Dictionary<string,string> pending=new();bool disposed;
 public event Action<Exception?>? Completed;
 /// <summary>
 /// Exceptions in the timer callback are swallowed; callers learn of failures through Completed and
 /// the log.
 /// </summary>
 public AutoSaveService(AppSession session){this.session=session;timer=new(_=>{try{Flush();}catch{}},null,Timeout.Infinite,Timeout.Infinite);}
 /// <summary>
 /// Each call restarts the delay. With 500 ms and three calls 200 ms apart, the flush happens 500
 /// ms after the last call.
 /// </summary>
 public void Schedule(string key,string value){lock(gate){ObjectDisposedException.ThrowIf(disposed,this);pending[key]=value;timer.Change(session.Settings.AutoSaveMilliseconds,Timeout.Infinite);}}
 /// <summary>
 /// If a save fails, every pending item is kept, including ones already written, so the next flush
 /// writes them again.
 /// </summary>
 public void Flush(){lock(gate){if(pending.Count==0)return;try{foreach(var item in pending)session.SaveState(item.Key,item.Value);pending.Clear();Completed?.Invoke(null);}catch(Exception ex){session.Log.Write("ERROR","自动保存失败，待保存内容保留。",ex);Completed?.Invoke(ex);throw;}}}
 /// <summary>
 /// If Flush throws, disposed stays false and the timer is not disposed.
 /// </summary>
 public void Dispose(){lock(gate){if(disposed)return;Flush();disposed=true;timer.Dispose();}}
}
public sealed record BackupEntry(string Path,long Size,string Sha256);
