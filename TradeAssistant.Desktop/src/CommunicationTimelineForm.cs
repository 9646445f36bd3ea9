/*
 * Shows an order's communication timeline as read-only text, one block per entry with time, kind,
 * text and reference; the save button only closes.
 */
using System.Linq;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class CommunicationTimelineForm:EditorForm
{
 public CommunicationTimelineForm(AppSession s,string order):base("沟通时间线与证据","原文和确认记录保留。回复草稿和复制记录不代表已发送。")
 {var g=Input("原文 → 整理 → 确认 / 待办 / 变更","commTimelineText",string.Join("\r\n\r\n",s.Communication.Timeline(order).Select(t=>$"{t.Utc} · {t.Kind}\r\n{t.Text}\r\n引用：{t.Reference}")),true);g.ReadOnly=true;g.Height=350;SaveButton.Text="关闭";}
}
