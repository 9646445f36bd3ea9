/*
 * Lets the user pick one attachment by its original name and exposes the matching id as SelectedId
 * after a successful commit.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

internal sealed class AttachmentSelectionForm : EditorForm
{
    public string SelectedId { get; private set; }
    public AttachmentSelectionForm(AppSession session, string[] ids) : base("选择要导出的附件", "填写完成后点击保存。未填写的资料可稍后补充。")
    {
        var list = new ListBox { Height = 220 }; foreach (var id in ids) list.Items.Add(session.Enterprise.GetAttachment(id).OriginalName);
        Field("附件", list); SaveButton.Text = "选择";
        // The list is filled in ids order, so the selected index maps straight back to its id.
        Commit = () => { if (list.SelectedIndex < 0) throw new ArgumentException("请选择一个附件。"); SelectedId = ids[list.SelectedIndex]; };
    }
}
