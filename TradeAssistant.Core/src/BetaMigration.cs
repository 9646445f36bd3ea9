/*
 * Defines the beta build's name and limits text, a schema of write-once tables that tag orders as
 * test and record their cleanup, a service that cleans up tagged test orders, and guards run
 * before an upgrade. LockAndBackup takes an exclusive lock on the data root's lock file. If a
 * database exists, it calls Prepare, which rejects newer data and links, checks integrity and the
 * audit trail, and keeps a validated backup. The caller holds the returned lock, and disposing it
 * releases the data.
 */
using System.IO;
namespace TradeAssistant.Core;
public static class BetaIdentity
{
 public const string Name="上拓外贸业务助手";
 public const string Limitations="UI体验版主要验证询盘至Quotation；不代表A.5全部验收完成。正式合同及完整六类业务仍有未验收范围，合同关键条款仍须企业审核或专业确认。\n当前Internal Beta已在Win11验证；Win10正式兼容仍待专项。\n已有前置提醒和资料关联；以下执行能力尚未完整：\n• 出口退（免）税申报与到账\n• 后续尾款、正式运输单据、客户清关与收货完整流程\n• 异常、售后、索赔及最终利润复盘\n• 存储、缓存、迁移管理及在线Update Center\n• 最终UI/UX、Win10与多DPI\n实体纸张打印未验证；部分采购DOCX末页空标题留后续排版专项。";
 /// <summary>
 /// The UI experience build is recognised by an ordinal "-ui." inside the software version, which
 /// changes the install and shortcut names.
 /// </summary>
 public static bool IsUiExperience=>Versions.Software.Contains("-ui.",StringComparison.Ordinal);
 public static string InstallName=>Name+(IsUiExperience?" UI内部体验版":"");
 public static string ShortcutName=>InstallName+" Internal Beta";
 public static string DefaultUiData=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TradeAssistant-UI-Experience","BusinessData");
 public static string Display=>InstallName+" "+Versions.Software+" Internal Beta";
}
public static class BetaMigration
{
 /// <summary>
 /// The triggers abort every update or delete, and the primary key blocks a second insert, so each
 /// order gets one fixed tag and at most one cleanup record.
 /// </summary>
 public static readonly Migration Schema=new(30,"CREATE TABLE beta_order_kind(order_id TEXT PRIMARY KEY REFERENCES orders(id),is_test INTEGER NOT NULL CHECK(is_test IN(0,1)));\r\n"+
 "CREATE TRIGGER beta_kind_update BEFORE UPDATE ON beta_order_kind BEGIN SELECT RAISE(ABORT,'业务性质不能事后改变'); END;\r\nCREATE TRIGGER beta_kind_delete BEFORE DELETE ON beta_order_kind BEGIN SELECT RAISE(ABORT,'业务性质不能删除'); END;\r\n"+
 "CREATE TABLE beta_cleanup(order_id TEXT PRIMARY KEY REFERENCES orders(id),actor TEXT NOT NULL,utc TEXT NOT NULL,backup TEXT NOT NULL);\r\n"+
 "CREATE TRIGGER beta_cleanup_update BEFORE UPDATE ON beta_cleanup BEGIN SELECT RAISE(ABORT,'清理记录不能覆盖'); END;\r\nCREATE TRIGGER beta_cleanup_delete BEFORE DELETE ON beta_cleanup BEGIN SELECT RAISE(ABORT,'清理记录不能删除'); END;");
}
public sealed partial class BetaService
{
 AppSession session;
 public BetaService(AppSession s)=>session=s;
 /// <summary>
 /// An order with no tag row reads as 0 through COALESCE, so untagged orders count as not test.
 /// </summary>
 public bool IsTest(string order)=>Convert.ToInt64(session.Db.Scalar("SELECT COALESCE((SELECT is_test FROM beta_order_kind WHERE order_id=$o),0)",("$o",order)))==1;
 public bool Cleaned(string order)=>Convert.ToInt64(session.Db.Scalar("SELECT COUNT(*) FROM beta_cleanup WHERE order_id=$o",("$o",order)))>0;
 public string Label(string order)=>IsTest(order)?"TEST · ":"";
 internal void MarkNew(string order,bool test)=>session.Db.Execute("INSERT INTO beta_order_kind VALUES($o,$t)",("$o",order),("$t",test?1:0));
 /// <summary>
 /// Under the session gate, the caller needs backup-restore permission and must type the order
 /// number exactly. An order already cleaned returns quietly. A backup is made and verified before
 /// any change, and open orders are cancelled. The cleanup row and the audit entry are then written
 /// in one Db.Write, and no order data is deleted.
 /// </summary>
 public void Cleanup(string order,string typedNumber){UserInfo actor;string backup;lock(session.Gate){actor=session.Auth.Require(Permission.BackupRestore);var o=session.Orders.Get(order);if(!IsTest(order)||typedNumber!=o.Number)throw new InvalidOperationException("只能清理明确标记TEST的业务，并须输入完整业务编号。");if(Cleaned(order))return;backup=session.Backup();session.VerifyBackup(backup);if(o.Status is not(OrderStatus.Completed or OrderStatus.Archived or OrderStatus.Cancelled))session.Orders.ChangeStatus(order,OrderStatus.Cancelled,"清理TEST业务");session.Db.Write(()=>{session.Db.Execute("INSERT INTO beta_cleanup VALUES($o,$a,$u,$b)",("$o",order),("$a",actor.Id),("$u",DateTime.UtcNow.ToString("O")),("$b",backup));session.Audit.Append(actor,"清理TEST业务（保留历史及共用资料）",order,null,new{Backup=backup,KeepShared=true});return 0;});}}
}
public static class UpgradeProtection
{
 /// <summary>
 /// A missing directory passes. A link anywhere, including the root, throws, and the check runs
 /// before recursion so a linked folder is never entered.
 /// </summary>
 public static void RejectLinks(string directory){var d=new DirectoryInfo(directory);if(!d.Exists)return;if((d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("升级/备份目录不能包含链接。");foreach(var e in d.EnumerateFileSystemInfos()){if((e.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("升级/备份目录不能包含链接。");if(e is DirectoryInfo child)RejectLinks(child.FullName);}}
 public static string Prepare(DataPaths paths,Database db,AppLog log)
 {
  // A stored schema above this build's known version means newer software wrote the data.
  if(db.SchemaVersion>Versions.Database)throw new InvalidDataException("不能用较旧软件覆盖较新数据。");
  RejectLinks(paths.Store);
  db.CheckIntegrity();AuditService.Verify(db);
  var svc=new BackupService(paths,log);var b=svc.Create(db);svc.Validate(b,null);
  // The move keeps the backup under a Pre-Update- name and returns that path.
  var dest=Path.Combine(paths.Backups,"Pre-Update-"+Path.GetFileName(b));File.Move(b,dest);
  AtomicFile.Save(Path.Combine(paths.Runtime,"pre-update.json"),new{App=Versions.Software,From=db.SchemaVersion,Backup=dest,At=DateTime.UtcNow});return dest;
 }
 public static IDisposable LockAndBackup(string root)
 {
  var paths=new DataPaths(root);paths.CreateOuter();FileStream l;
  // The first byte is locked to detect another running copy. If the lock fails, the stream is
  // disposed so no handle stays open.
  try{l=new(Path.Combine(paths.Runtime,"app.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);try{l.Lock(0,1);}catch{l.Dispose();throw;}}
  catch(IOException e){throw new InvalidOperationException("业务数据仍被软件使用。请先正常关闭软件，再继续升级；没有删除或修改业务数据。",e);}
  // With no database but an existing data-root.json, the upgrade stops. A root with neither only
  // returns the lock, and any failure releases it.
  try{
   if(File.Exists(paths.Database)){using var db=new Database(paths.Database);Prepare(paths,db,new(paths.Logs));}
   else if(File.Exists(Path.Combine(paths.Root,"data-root.json")))throw new InvalidDataException("业务数据库缺失，停止升级，请先恢复。");
   return l;
  }catch{l.Dispose();throw;}
 }
}
