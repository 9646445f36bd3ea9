/*
 * Picks the default install folder, warns about risky locations and shows the first install
 * dialog. InstallLocation.Default builds a folder under the user's local Programs directory, and
 * reuses an existing TradeAssistant folder when it holds an installed.json marker. Warning returns
 * a message for network shares and cloud-synced folders, or null when it has no objection.
 * InstallWelcomeForm shows a read-only path that only its folder dialog can change, and it closes
 * with OK only after any warning has been accepted. Main then reads SelectedPath.
 */
using System.Drawing; using System.Windows.Forms;
using TradeAssistant.Core;
namespace TradeAssistant.Installer;
public static class InstallLocation
{
    /// <summary>
    /// The UI-experience build uses BetaIdentity.InstallName; otherwise an existing TradeAssistant
    /// folder with a marker wins over the Chinese-named default, so an earlier install is picked
    /// again.
    /// </summary>
    public static string Default() { var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"); return BetaIdentity.IsUiExperience ? Path.Combine(local, BetaIdentity.InstallName) : Path.Combine(local, File.Exists(Path.Combine(Path.Combine(local,"TradeAssistant"),"installed.json"))?"TradeAssistant":"上拓外贸业务助手"); }
    public static string? Warning(string path)
    {
        // UNC paths, which start with two backslashes, are reported before GetFullPath runs.
        if (path.StartsWith("\\\\", StringComparison.Ordinal)) return "这是网络位置。程序建议安装到这台电脑的本地磁盘。";
        var full = Path.GetFullPath(path);
        // Matches the sync root itself or anything below it; the trailing backslash is trimmed and
        // re-added, so D:\Sync\OneDriveX is not taken as inside D:\Sync\OneDrive.
        foreach (var one in new[]{"OneDrive","OneDriveCommercial","OneDriveConsumer"}) { var root=Environment.GetEnvironmentVariable(one); if(!string.IsNullOrWhiteSpace(root)&&(full.Equals(root,StringComparison.OrdinalIgnoreCase)||full.StartsWith(root.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase)))return "这是同步文件夹。同步过程中可能占用程序文件，建议改为本地独立文件夹。"; }
        // Falls back to folder names: a path segment named OneDrive or Dropbox, in any case, warns
        // even when no sync variable is set.
        return full.Split('\\','/').Any(x=>x.Equals("OneDrive",StringComparison.OrdinalIgnoreCase)||x.Equals("Dropbox",StringComparison.OrdinalIgnoreCase))?"这个位置可能由网盘同步，建议使用本地独立程序文件夹。":null;
    }
}
public sealed class InstallWelcomeForm : Form
{
    /// <summary>
    /// Read-only, so the path can change only through the folder dialog.
    /// </summary>
    readonly TextBox path = new(){Name="installPath",ReadOnly=true,Dock=DockStyle.Top};
    public string SelectedPath => path.Text;
    public InstallWelcomeForm(string initial)
    {
        Text=$"安装上拓外贸业务助手 · Internal Beta"; Size=new Size(680,360); MinimumSize=new Size(600,330); StartPosition=FormStartPosition.CenterScreen; Font=new Font("Microsoft YaHei UI",10);
        AutoScaleMode=AutoScaleMode.Dpi;
        var panel=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),RowCount=5}; Controls.Add(panel);
        panel.Controls.Add(new Label{Text="安装上拓外贸业务助手",AutoSize=true,Font=new Font(Font.FontFamily,18)});
        panel.Controls.Add(new Label{Text=BetaIdentity.Display+"\n程序安装到本地文件夹；业务数据、附件和备份独立保留。",AutoSize=true});
        path.Text=initial; panel.Controls.Add(path);
        var row=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top}; var install=new Button{Text="安装",Name="install",AutoSize=true}; var change=new Button{Text="更改安装位置",Name="changeLocation",AutoSize=true}; row.Controls.Add(install);row.Controls.Add(change);panel.Controls.Add(row);
        change.Click+=(_,_)=>{using var dialog=new FolderBrowserDialog{Description="选择本地独立程序文件夹",SelectedPath=path.Text,UseDescriptionForTitle=true};if(dialog.ShowDialog(this)==DialogResult.OK)path.Text=dialog.SelectedPath;};
        // GetFullPath inside Warning can throw on a malformed path; its message is shown and the
        // dialog stays open, as it also does when the user answers No to a warning.
        install.Click+=(_,_)=>{try{var w=InstallLocation.Warning(path.Text);if(w!=null&&MessageBox.Show(this,w+"\n是否仍使用此位置？","核对安装位置",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;DialogResult=DialogResult.OK;Close();}catch(Exception ex){MessageBox.Show(this,ex.Message,"请检查安装位置");}};
        // Pressing Enter runs the same checks as clicking Install.
        AcceptButton=install;
    }
}
