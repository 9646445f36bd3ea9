/*
 * Builds an editable reply from a language and style choice, and re-checks the wording for
 * commitments on every edit. Changing either choice calls Refresh, which prepares a new reply and
 * replaces any edits. Commit records the edited text with the acknowledgment state and copies the
 * string that call returns to the clipboard.
 */
using System;
using System.Linq;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class CommunicationReplyForm:EditorForm
{
 public CommunicationReplyForm(AppSession s,CommunicationItem i):base("准备询问 / 回复","规则模板只作沟通参考。请核对对象、范围和承诺；复制不会发送。")
 {
  var lang=Choice("语言","commLanguage",["中文","英文","中英辅助"],"中英辅助");var style=Choice("表达方式","commStyle",["简洁版","正式商务版"],"简洁版");var text=Input("可编辑参考内容","commReplyText","",true);text.Height=155;
  var warning=new System.Windows.Forms.Label(){Name="commPromises",AutoSize=true,MaximumSize=new(425,0),ForeColor=UiAppearance.Current.Palette.Warning};Field("承诺检查",warning);var ack=new System.Windows.Forms.CheckBox(){Name="commAcknowledge",Text="我已核对上述风险和未确认条件",AutoSize=true};Field("存在提醒时",ack);
  // This stays unset until the Refresh call at the end of the constructor, which runs before
  // Commit can read reply.Id.
  PreparedReply reply=null!;
  // Clearing the tick on every check means an acknowledgment always refers to the current wording;
  // blocking issues get the red marker, others the warning sign.
  void Check(){ack.Checked=false;CommitmentIssue[] issues=s.Communication.CheckCommitments(i.OrderId,text.Text);warning.Text=issues.Length==0?"✓ 暂未发现规则覆盖的重要承诺表达。":string.Join("\n",issues.Select(r=>(r.Blocking?"🔴 ":"⚠ ")+r.Message+"\n"+r.Need));}
  // The language index maps by position, so index 2 sends "zh-en", and any style other than the
  // first sends "formal"; assigning text.Text also fires TextChanged, so Check runs there too.
  void Refresh(){reply=s.Communication.PrepareReply(i.Id,i.Version,new[]{"zh","en","zh-en"}[lang.SelectedIndex],style.SelectedIndex==0?"short":"formal");text.Text=reply.Text.ReplaceLineEndings(Environment.NewLine);Check();}
  lang.SelectedIndexChanged+=(_,_)=>Refresh();style.SelectedIndexChanged+=(_,_)=>Refresh();text.TextChanged+=(_,_)=>Check();Refresh();SaveButton.Text="检查并复制";Commit=()=>System.Windows.Forms.Clipboard.SetText(s.Communication.RecordCopy(reply.Id,text.Text,ack.Checked));
 }
}
