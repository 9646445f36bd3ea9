/*
 * Entry point: it takes the data root from --data-root or the beta default, opens an AppSession,
 * installs handlers that log errors, then loops through login, optional enterprise setup and the
 * main workspace. With --startup-report, each first shown window records its state to that file.
 * Startup failure aborts the session and either writes the error to the report or offers a restore
 * from backup. Normal exit returns 0 and failure returns 1.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

internal static class Program{
 [STAThread] static int Main(string[] args){ApplicationConfiguration.Initialize();
  // Returns the argument after the flag; a missing flag or a flag in last position gives null.
  string? Arg(string name){var i=Array.IndexOf(args,name);return i<0||i+1>=args.Length?null:args[i+1];}
  var root=Arg("--data-root")??(BetaIdentity.IsUiExperience?BetaIdentity.DefaultUiData:null);
  var report=Arg("--startup-report");AppSession? session=null;
  try{
   session=new AppSession(root);
   Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
   // The handlers are registered only after the session was built, so session is non-null here.
   Application.ThreadException+=(_,e)=>{session!.Log.Write("ERROR","界面操作未完成。",e.Exception);
    // Errors go to an open workspace when one exists, otherwise to a message box.
    var workspace=Application.OpenForms.OfType<MainWorkspace>().FirstOrDefault();
    if(workspace!=null)workspace.ReportError(e.Exception);
    else MessageBox.Show("当前操作未完成，请重试或生成诊断包。","操作未完成",MessageBoxButtons.OK,MessageBoxIcon.Error);};
   AppDomain.CurrentDomain.UnhandledException+=(_,e)=>session!.Log.Write("FATAL","未处理异常。",e.ExceptionObject as Exception);
   while(true){
    using var login=new LoginForm(session);
    login.Shown+=(_,_)=>{
     if(report!=null)AtomicFile.Save(report,new{Started=true,FirstPage=session.Auth.NeedsInitialization?"initialize":"login",
      DatabaseVersion=session.DatabaseVersion,AppVersion=Versions.Software,
      CrashRecovery=session.RecoveredFromCrash,AiConfigured=session.Ai.IsEnabled,Cancelled=login.Visible,ProcessId=Environment.ProcessId});
     // Closing is deferred with BeginInvoke until the Shown handler returns; the dialog then ends
     // without OK and the loop exits with 0.
     if(report!=null&&args.Contains("--exit-after-startup-report"))login.BeginInvoke(login.Close);
    };
    if(login.ShowDialog()!=DialogResult.OK)break;
    // The wizard's result is ignored; the workspace opens either way.
    if(session.Enterprise.GetProfile()==null&&session.Auth.Can(Permission.EditEnterprise))
     using(var setup=new EnterpriseWizard(session))setup.ShowDialog();
    using var main=new MainWorkspace(session);
    main.Shown+=(_,_)=>{if(report!=null)AtomicFile.Save(report,new{Started=true,FirstPage="workspace",DatabaseVersion=session.DatabaseVersion,
     AppVersion=Versions.Software,CrashRecovery=session.RecoveredFromCrash,Visible=main.Visible,ProcessId=Environment.ProcessId});};
    // Only a workspace that requests a new login logs out and loops back to a fresh login form.
    Application.Run(main);if(!main.LoginAgain)break;session.Auth.Logout();
   }
   session.Dispose();return 0;
  }catch(Exception e){session?.Abort();if(report!=null)AtomicFile.Save(report,new{Started=false,FirstError=e.Message});else if(MessageBox.Show(e.Message+"\n\n原始数据已保留。是否从备份恢复？\n需要输入所选备份中的管理员账号和密码。已有窗口打开时请选“否”。","启动未完成",MessageBoxButtons.YesNo,MessageBoxIcon.Error)==DialogResult.Yes){
    // The picker starts in the Backups folder of the same data root, so a null root resolves the
    // same way as at startup.
    using var dialog=new OpenFileDialog{Filter="备份文件 (*.zip)|*.zip",InitialDirectory=new DataPaths(root).Backups};
    if(dialog.ShowDialog()==DialogResult.OK)using(var recovery=new RecoveryLoginForm(root,dialog.FileName))recovery.ShowDialog();}return 1;}}}
