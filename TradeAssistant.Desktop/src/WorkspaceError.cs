/*
 * Shows an inline notice for a failed workspace operation, stating that confirmed data is
 * unchanged. It includes a retry button and a hidden box with technical details.
 */
namespace TradeAssistant.Desktop;
using System.Windows.Forms;
public sealed class WorkspaceError:UserControl {
 /// <summary>
 /// The exception message is shown only for argument and invalid-operation errors; other errors
 /// appear only through the details toggle, which shows the full ToString text.
 /// </summary>
 public WorkspaceError(Exception error,Action retry){Dock=DockStyle.Top;AutoSize=true;FlowLayoutPanel body=new(){Dock=DockStyle.Top,AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};Controls.Add(body);body.Controls.Add(FlowUi.Label("当前操作未完成",16));body.Controls.Add(FlowUi.Label("资料或操作条件尚未满足，已确认的数据保持不变。请核对当前资料后重试。",10));if(error is ArgumentException or InvalidOperationException)body.Controls.Add(FlowUi.Label(error.Message,10));FlowUi.Button(body,"处理问题 / 返回当前任务","resolveWorkspaceError",retry);TextBox detail=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,Width=600,Height=170,Text=error.ToString(),Visible=false};CheckBox toggle=new CheckBox{Text="查看技术详情",AutoSize=true};toggle.CheckedChanged+=(_,_)=>detail.Visible=toggle.Checked;body.Controls.Add(toggle);body.Controls.Add(detail);}}
