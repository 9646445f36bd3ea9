/*
 * Admin window for backing up, verifying and restoring the data folder, and for opening it. Each
 * operation runs through a shared click wrapper. The wrapper allows one operation at a time via
 * the busy flag, shows failures in the result label and closes the window after a successful
 * restore. Slow session calls run on the thread pool so the window stays responsive.
 */
using System.Diagnostics;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
internal sealed class MaintenanceForm : Form
{
    private bool busy; public bool Restored { get; private set; }
    public MaintenanceForm(AppSession session)
    {
        Text = "数据备份与恢复 · 管理员"; Size = new Size(740,430); StartPosition = FormStartPosition.CenterParent; Font = new Font("Microsoft YaHei UI", 10);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(25), WrapContents = false }; Controls.Add(panel);
        panel.Controls.Add(new Label { Text = "业务数据与程序分离：\n" + session.Paths.Root + "\n\n恢复前会备份当前数据并保留原目录。恢复完成后需重新登录。", AutoSize = true, MaximumSize = new Size(660,0) });
        var result = new Label { AutoSize=true, MaximumSize=new Size(650,0) }; var actions = new FlowLayoutPanel { AutoSize = true }; panel.Controls.Add(actions); panel.Controls.Add(result);
        void Action(string title, Func<Task> action)
        {
            var b = new Button { Text = title, AutoSize = true, Height = 38 }; actions.Controls.Add(b);
            b.Click += async (_, _) => {
                // Setting busy and disabling the whole button row stops a second operation from
                // starting until the finally block resets both.
                if (busy) return; busy = true; actions.Enabled = false;
                try { await action(); } catch (Exception ex) { result.ForeColor = Color.Firebrick; result.Text = ex.Message; }
                finally { busy = false; actions.Enabled = true; if (Restored) Close(); }
            };
        }
        // The backup path returned by the session is shown so the admin can find the file.
        Action("立即备份", async () => { var path = await Task.Run(session.Backup); result.Text = "已备份并校验：\n" + path; });
        Action("校验备份", async () => { using var file = new OpenFileDialog { Filter="备份|*.zip", InitialDirectory=session.Paths.Backups }; if(file.ShowDialog(this)==DialogResult.OK){ await Task.Run(()=>session.VerifyBackup(file.FileName)); result.Text="备份完整性检查通过。";} });
        Action("从备份恢复", async () => {
            using var file = new OpenFileDialog { Filter="备份|*.zip", InitialDirectory=session.Paths.Backups, RestoreDirectory=true };
            // Cancelling either the file dialog or the confirmation returns without touching data.
            if (file.ShowDialog(this)!=DialogResult.OK || MessageBox.Show(this,"确认恢复所选备份？当前原始数据和操作日志会保留在 recovery。恢复后重新登录。","确认恢复",MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
            // Restored is set only when Restore completes, and that flag is what makes the wrapper
            // close the form afterwards.
            try { await Task.Run(()=>session.Restore(file.FileName)); Restored=true; }
            catch (Exception error) { session.Log.Write("ERROR", "管理员恢复备份未完成。", error); var guidance = error is IOException || error is UnauthorizedAccessException ? "资料目录暂时无法切换。请关闭正在查看业务文件的其他程序，再重试；不要删除业务目录或锁文件。" : "备份或启动检查未通过，请校验所选备份；仍然失败时生成诊断包交给维护人员。"; throw new InvalidOperationException("恢复未完成。" + guidance + "详细原因已记录。", error); }
        });
        Action("打开数据目录", () => { Process.Start(new ProcessStartInfo(session.Paths.Root) { UseShellExecute = true }); return Task.CompletedTask; });
        // Closing is refused while an operation is still running.
        FormClosing += (_,e)=>{ if(busy){e.Cancel=true;result.Text="请等待当前操作完成。";} };
    }
}
