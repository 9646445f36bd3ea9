/*
 * Builds the main window of the local workspace: a fixed side menu, status text, a help toggle
 * whose state is autosaved, and buttons to back up, verify, restore and open the data folder.
 * Backup, verify and restore run through OperateAsync, which does the work on a thread-pool task
 * and sets the shared busy flag. That flag is also read by the timer, the close handler and
 * OperateAsync itself. A backup runs when the form is first shown, and the periodic backup timer
 * is started after it. Closing is refused while busy or when disposing the autosave service
 * throws.
 */
using System.Diagnostics;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class FoundationForm : Form
{
    private readonly AppSession session;
    private readonly AutoSaveService autoSave;
    private readonly Label saveStatus = new(){ AutoSize = true, Text = "工作区状态已保存", ForeColor = Color.SeaGreen };
    private readonly Label backupStatus = new(){ AutoSize = true, Text = "正在准备启动备份…", MaximumSize = new Size(690,0) };
    private readonly System.Windows.Forms.Timer backupTimer = new();
    private readonly FlowLayoutPanel actions = new(){ AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
    private readonly CheckBox compact = new(){ Text = "启动时显示基础说明", AutoSize = true};
    /// <summary>
    /// Set and cleared only inside OperateAsync on the UI thread, so at most one operation runs at
    /// a time.
    /// </summary>
    private bool busy;

    public FoundationForm(AppSession session)
    {
        this.session=session;
        autoSave=new AutoSaveService(session);
        Text="外贸业务助手 · V0.1 Foundation"; Size=new(1080,760); MinimumSize=new(900,650); StartPosition=FormStartPosition.CenterScreen;
        Font=new("Microsoft YaHei UI",10); BackColor=Color.FromArgb(245,247,250);
        var layout=new TableLayoutPanel{ Dock=DockStyle.Fill, ColumnCount=2, RowCount=1};
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,205)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        Controls.Add(layout);
        var nav=new FlowLayoutPanel{ Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown, BackColor=Color.FromArgb(26,43,63), Padding=new(18,30,10,15), WrapContents=false};
        nav.Controls.Add(new Label{ Text="外贸业务助手", AutoSize=true, ForeColor=Color.White, Font=new(Font,FontStyle.Bold), Margin=new(0,0,0,26)});
        for(int i=1;i<=7;i++) nav.Controls.Add(new Label{ Text=$"{i:00}  阶段 {i} · 待开发", ForeColor=Color.FromArgb(175,190,207), AutoSize=true, Margin=new(0,0,0,24)});
        nav.Controls.Add(new Label{ Text="本地运行\nAI 未启用", ForeColor=Color.LightSteelBlue, AutoSize=true, Margin=new(0,25,0,0)});
        layout.Controls.Add(nav,0,0);
        var content=new FlowLayoutPanel{ Dock=DockStyle.Fill, AutoScroll=true, FlowDirection=FlowDirection.TopDown, WrapContents=false, Padding=new(30,28,24,20)};
        layout.Controls.Add(content,1,0);
        // Each call appends to content, so the order of calls here sets the top-to-bottom layout.
        // A maximum width of 710 with height 0 makes long text wrap instead of clipping.
        Label L(string text,float size=10,Color? color=null){var l=new Label{ Text=text, AutoSize=true, MaximumSize=new(710,0), Font=new("Microsoft YaHei UI",size),ForeColor=color??Color.FromArgb(40,52,66), Margin=new(0,0,0,18)}; content.Controls.Add(l); return l;}
        L("本地工作台已就绪",22);
        var introduction=L("Stage 01 · 基础环境\n本阶段只建立可靠的数据底座，七个业务阶段尚未开放。",11);
        L(session.RecoveredFromCrash?"上次程序未正常关闭。数据库检查通过，已恢复已提交的数据。":"数据库完整性检查通过 · 当前只打开一个工作区",10, session.RecoveredFromCrash?Color.DarkOrange:Color.SeaGreen);
        L($"软件版本  {Versions.Software}    数据库版本  {session.Db.SchemaVersion}\n数据保存位置：{session.Paths.Root}");
        L("当前任务：确认基础环境\n程序升级不会覆盖此业务数据目录。备份包含数据库、配置与附件。",11);
        // Only the stored string "false" hides the help, so a missing key shows it by default.
        compact.Checked=session.ReadState("show-foundation-help")!="false"; introduction.Visible=compact.Checked; compact.Margin=new(0,0,0,8);
        content.Controls.Add(compact); content.Controls.Add(saveStatus);
        compact.CheckedChanged+=(_,_)=>{introduction.Visible=compact.Checked;saveStatus.Text="正在保存…"; autoSave.Schedule("show-foundation-help",compact.Checked?"true":"false");};
        // Completed may be raised off the UI thread, so the update is marshalled with BeginInvoke.
        // It is dropped when the form is disposed or has no handle yet.
        autoSave.Completed+=error=>{ if(!IsDisposed&&IsHandleCreated) BeginInvoke(()=>{ saveStatus.Text=error==null?"工作区状态已保存":"保存失败，请重试："+error.Message; saveStatus.ForeColor=error==null?Color.SeaGreen:Color.Firebrick;});};
        actions.Margin=new(0,24,0,15); content.Controls.Add(actions);
        AddButton("立即备份",BackupAsync); AddButton("检查备份",async()=>{using var dialog=new OpenFileDialog{Filter="备份文件 (*.zip)|*.zip", InitialDirectory=session.Paths.Backups};
            if(dialog.ShowDialog(this)==DialogResult.OK) await OperateAsync(()=>{session.VerifyBackup(dialog.FileName); return "备份完整性检查通过。";});});
        AddButton("从备份恢复",async()=>{using var dialog=new OpenFileDialog{Filter="备份文件 (*.zip)|*.zip", InitialDirectory=session.Paths.Backups};
            if(dialog.ShowDialog(this)==DialogResult.OK && MessageBox.Show(this,"将恢复所选备份中的数据。当前数据会先备份并保留恢复前副本。\n是否继续？","恢复数据",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)==DialogResult.Yes)
            {autoSave.Flush(); await OperateAsync(()=>{session.Restore(dialog.FileName); return "恢复完成，当前数据已重新打开。";}); compact.Checked=session.ReadState("show-foundation-help")!="false";backupTimer.Interval=session.Settings.BackupMinutes*60000;}});
        AddButton("打开数据目录",()=>{Process.Start(new ProcessStartInfo(session.Paths.Root){UseShellExecute=true});return Task.CompletedTask;});
        content.Controls.Add(backupStatus);
        L("提示：本机备份不能防止硬盘损坏。可将备份文件复制到移动硬盘保管。",9,Color.Gray);
        // Minutes are converted to milliseconds, for example 30 gives 1,800,000.
        backupTimer.Interval=session.Settings.BackupMinutes*60000;
        // A tick is skipped while another operation runs. The handler is async void, so exceptions
        // are logged here rather than left unobserved.
        backupTimer.Tick+=async(_,_)=>{if(!busy) try{await BackupAsync();}catch(Exception ex){session.Log.Write("ERROR","自动备份失败。",ex);} };
        // The timer starts only after the startup backup call. If that call throws, the timer
        // stays stopped and the status asks for a manual backup.
        Shown+=async(_,_)=>{try{await BackupAsync();backupTimer.Start();}
            catch(Exception ex){session.Log.Write("ERROR","启动备份失败。",ex);backupStatus.Text="启动备份失败，请手动备份后再使用。";backupStatus.ForeColor=Color.Firebrick;}};
        // Closing is cancelled while an operation is still running on a background task.
        FormClosing+=(_,e)=>{if(busy){e.Cancel=true;backupStatus.Text="当前操作尚未完成，请稍后关闭。";return;}
            // If disposing the autosave service throws, closing is cancelled and the user is told
            // that content is unsaved.
            try{autoSave.Dispose();backupTimer.Stop();}catch(Exception ex){e.Cancel=true;MessageBox.Show(this,"仍有内容未保存："+ex.Message+"\n请处理后再次关闭。","保存未完成");}};
        FormClosed+=(_,_)=>backupTimer.Dispose();
    }

    /// <summary>
    /// Click handlers are async void, so each action is wrapped to log the failure and show its
    /// message.
    /// </summary>
    private void AddButton(string text,Func<Task> action)
    { var button=new Button{Text=text,AutoSize=true,Padding=new(9,5,9,5),Margin=new(0,0,10,10),FlatStyle=FlatStyle.System};
      button.Click+=async(_,_)=>{try{await action();}catch(Exception ex){session.Log.Write("ERROR","操作失败。",ex);MessageBox.Show(this,ex.Message,"操作未完成");}};
      actions.Controls.Add(button);}
    /// <summary>
    /// Only the file name of the created backup path is shown in the status.
    /// </summary>
    private Task BackupAsync() => OperateAsync(()=>{var backup=session.Backup(); return "备份已创建并校验："+Path.GetFileName(backup);});
    /// <summary>
    /// A call made while busy returns at once and is not queued. The operation's returned string
    /// becomes the status text. Code after the await runs back on the UI thread, so the controls
    /// can be updated there, and finally re-enables them whether or not the operation threw.
    /// </summary>
    private async Task OperateAsync(Func<string> operation)
    {
        if(busy) return; busy=true; actions.Enabled=false; compact.Enabled=false; backupStatus.Text="正在处理，请稍候…";
        try{ backupStatus.Text=await Task.Run(operation);backupStatus.ForeColor=Color.SeaGreen;}
        catch(Exception ex){session.Log.Write("ERROR","基础操作失败。",ex);backupStatus.Text="操作未完成："+ex.Message;backupStatus.ForeColor=Color.Firebrick;}
        finally{busy=false;actions.Enabled=true;compact.Enabled=true;}
    }
}
