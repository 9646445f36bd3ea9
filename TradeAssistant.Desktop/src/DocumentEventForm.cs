/*
 * Records a document as sent to a recipient, or voids it with a reason, depending on the sent
 * flag.
 */
using System;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class DocumentEventForm : EditorForm
{
    public DocumentEventForm(AppSession s, string id, bool sent) : base(sent ? "记录已发送" : "作废正式文件", sent ? "只记录，不发送邮件或消息。" : "原正式文件和历史记录保留，不会删除。")
    {
        var value = Input(sent ? "接收方" : "作废原因", "documentEventText", "", true);
        Commit = () => { if (sent) s.Documents.MarkSent(id, value.Text); else s.Documents.Void(id, value.Text); };
    }
}
