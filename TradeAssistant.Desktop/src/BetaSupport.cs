/*
 * Support screens for the beta build. A help window shows the software and database versions, the
 * data folder and scope notes. From there it opens a diagnostic-package form and a test-business
 * cleanup form. Two static helpers turn a communication item's status and temporary mode into a
 * display label and a list group.
 */
using System.Diagnostics;
using System.Text.Json;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class BetaHelpForm:Form
{
 public BetaHelpForm(AppSession s)
 {
  Text=BetaIdentity.Display+" · 帮助与反馈";Size=new Size(900,720);UiAppearance.ApplyWindow(this);var body=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};Controls.Add(body);
  body.Controls.Add(FlowUi.Label(BetaIdentity.Display,16));body.Controls.Add(FlowUi.Label($"软件 {Versions.Software} / DB{s.DatabaseVersion}\n业务数据位置：{s.Paths.Root}",10));
  body.Controls.Add(FlowUi.Label("UI体验版主要验证询盘至Quotation；不代表A.5全部验收完成。正式合同及完整六类业务仍有未验收范围，合同关键条款仍须企业审核或专业确认。\n当前Internal Beta已在Win11验证；Win10正式兼容仍待专项。\n已有前置提醒和资料关联；以下执行能力尚未完整：\n• 出口退（免）税申报与到账\n• 后续尾款、正式运输单据、客户清关与收货完整流程\n• 异常、售后、索赔及最终利润复盘\n• 存储、缓存、迁移管理及在线Update Center\n• 最终UI/UX、Win10与多DPI\n实体纸张打印未验证；部分采购DOCX末页空标题留后续排版专项。",10));
  FlowUi.Button(body,"生成问题诊断包","diagnostic",()=>{using var f=new BetaDiagnosticForm(s);WorkspaceAdapter.ShowWorkspace(f,this);});
  // Permission is checked once, when the form is built. Without BackupRestore the cleanup button
  // is shown but disabled.
  FlowUi.Button(body,"清理TEST测试业务","testCleanup",()=>{using var f=new BetaCleanupForm(s);WorkspaceAdapter.ShowWorkspace(f,this);}).Enabled=s.Auth.Can(Permission.BackupRestore);
 }
}

public sealed class BetaDiagnosticForm:EditorForm
{
 public string? OutputPath{get;private set;}
 public BetaDiagnosticForm(AppSession s):base("启明外贸业务助手 · 生成问题诊断包","默认只含版本、系统及脱敏事件。不会包含数据库、附件、合同、聊天、银行和报价。请勿在问题描述中填写业务隐私。")
 {
 // The default page switches to startup recovery when the session recovered from a crash.
 var module=Choice("问题在哪个页面？","module",["工作台","企业设置","报价","合同","物流","文件准备","启动恢复","其他"],s.RecoveredFromCrash?"启动恢复":"工作台");
 var description=Input("问题描述（发送前检查隐私）","description","",multiline:true);var destination=Input("保存文件夹","destination",Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
 var result=new TextBox{Name="diagnosticPath",ReadOnly=true,Multiline=true,Height=65};Field("生成结果 / 完整路径",result);var actions=new FlowLayoutPanel{AutoSize=true};Field("",actions);
 // Both buttons do nothing until a package has been generated, because OutputPath starts as null.
 FlowUi.Button(actions,"打开文件夹","openDiagnosticFolder",()=>{if(OutputPath!=null)Process.Start(new ProcessStartInfo("explorer.exe",Path.GetDirectoryName(OutputPath)){UseShellExecute=true});});
 FlowUi.Button(actions,"复制路径","copyDiagnosticPath",()=>{if(OutputPath!=null)Clipboard.SetText(OutputPath);});
 // Generation runs through ContinueWithoutClosing instead of Commit. Each click calls Diagnostic
 // again and replaces OutputPath and the shown path.
 SaveButton.Text="生成诊断包";ContinueWithoutClosing=()=>{OutputPath=s.Beta.Diagnostic(description.Text,module.Text,destination.Text);result.Text=OutputPath;return true;};
 }
}

/// <summary>
/// Lists the orders returned by Search("", true), labelling each by number and first item name. The
/// default label is empty when the list is empty. Commit throws if nothing is selected; otherwise
/// it passes the selected order's id and the typed confirmation number to Cleanup.
/// </summary>
public sealed class BetaCleanupForm:EditorForm
{public BetaCleanupForm(AppSession s):base("清理TEST测试业务","只从工作列表移除并停止测试业务；保留审计、文件和共用客户/产品。先建立并验证备份，不释放历史文件空间。正式业务不能清理。")
 {var orders=s.Orders.Search("",true).ToArray();var labels=orders.Select(o=>o.Number+" · "+o.Items[0].Name).ToArray();var pick=Choice("测试业务","testOrder",labels,orders.FirstOrDefault() is{}b?b.Number+" · "+b.Items[0].Name:"");var confirmation=Input("输入完整业务编号确认","confirmNumber");SaveButton.Text="备份并清理所选TEST业务";Commit=()=>{if(pick.SelectedIndex<0)throw new InvalidOperationException("没有可清理的测试业务。");s.Beta.Cleanup(orders[pick.SelectedIndex].Id,confirmation.Text);};}}

public static class CommunicationUi
{
 /// <summary>
 /// Checks run in order, so status wins over temporary mode. A Waiting item with an Estimate plan
 /// shows "waiting for reply". A conflict is shown only when no earlier status or temporary plan
 /// matched.
 /// </summary>
 public static string State(CommunicationItem i)=>i.Status==CommunicationStatus.Resolved?"✓ 已解决":i.Status==CommunicationStatus.Confirmed?"✓ 已明确 · 待业务审核":i.Status==CommunicationStatus.Void?"已作废":i.Status==CommunicationStatus.Waiting?"⚠ 正在等回复":i.Temporary is TemporaryMode.Estimate or TemporaryMode.ReliableDefault?"🟡 已有临时方案 · 仍待确认":i.Candidate.Conflict||i.Temporary==TemporaryMode.HighRiskBlock?"🔴 冲突 / 高风险":"⚠ 待确认 / 可能含义";
 /// <summary>
 /// Here the temporary plan is checked before Waiting. The same Waiting item with an Estimate plan
 /// is therefore grouped under "temporary plan", although State labels it "waiting". Confirmed
 /// items without a plan land in "handle now".
 /// </summary>
 public static string Group(CommunicationItem i)=>i.Status is CommunicationStatus.Resolved or CommunicationStatus.Void?"处理记录":i.Temporary is TemporaryMode.Estimate or TemporaryMode.ReliableDefault?"已有临时方案":i.Status==CommunicationStatus.Waiting?"后面处理 · 等回复":"现在处理";
}
