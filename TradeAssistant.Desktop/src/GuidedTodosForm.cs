/*
 * Shows a filterable list of to-do items drawn from orders, with a detail line and one action
 * button that opens a form suited to the selected item. Refresh rebuilds the list, and selecting a
 * row updates the detail text and the button. Refresh reads only the given order, or every
 * non-test order when none is given. The local controls are shared by the lambdas, which capture
 * them.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class GuidedTodosForm : Form {
    public GuidedTodosForm(AppSession s, string? order) {
        Text = "需要你处理 / 正在等别人"; Size = new(650,650); UiAppearance.ApplyWindow(this);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, Padding = new(12) };
        root.RowStyles.Add(new(SizeType.AutoSize)); root.RowStyles.Add(new(SizeType.Percent,100)); root.RowStyles.Add(new(SizeType.AutoSize)); root.RowStyles.Add(new(SizeType.AutoSize));
        Controls.Add(root);
        ComboBox groups = new() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Name="guidedTodoGroup" }; groups.Items.AddRange(new object[] { "全部", "现在需要你处理", "正在等别人", "建议提前准备", "以后处理", "已完成" }); groups.SelectedIndex = 0; root.Controls.Add(groups);
        var list = new ListBox { Dock = DockStyle.Fill, Name="guidedTodos", HorizontalScrollbar = true }; root.Controls.Add(list, 0, 1);
        var detail = FlowUi.Label("", 10); root.Controls.Add(detail, 0, 2);
        Button action = null!; var actions = new FlowLayoutPanel { AutoSize = true }; root.Controls.Add(actions, 0, 3); action = FlowUi.Button(actions, "选择一项待办", "guidedTodoContinue", () => { if (list.SelectedItem is not TodoRow row) return; var t = row.Todo; var question = s.SmartAssist.Questions(t.OrderId).SingleOrDefault(q => q.Questions.Any(a => a.TodoId == t.Id)); using var f = question is not null && s.Communication.Progress(t.OrderId, question.Id) is { Received: true, ToReview: [], Unanswered: [_, ..] } ? (Form)new ReplyFollowUpForm(s, t.OrderId, question.Id) : t.SourceKey.StartsWith("future:") ? new FutureResolveForm(s, s.Readiness.List(t.OrderId).Single(r => "future:" + r.Id == t.SourceKey)) : (t.SourceKey.StartsWith("assist:") || t.SourceKey.StartsWith("communication:")) ? new GuidedReplyForm(s, t.OrderId, question?.Role, question?.Contact, question?.Id) : t.SourceKey.StartsWith("pricing:") ? new PricingWizardForm(s, t.OrderId) : new TodoEditorForm(s, t); if (WorkspaceAdapter.Find(this) is { } w && w.CurrentOrder != t.OrderId) { w.OpenOrder(t.OrderId); WorkspaceAdapter.ShowWorkspace(f, w); return; } WorkspaceAdapter.ShowWorkspace(f, this); Refresh(); });
        WorkspaceStyle.Primary(action);
        void Refresh() {
            list.Items.Clear();
            foreach (var o in s.Orders.Search("", null).Where(o => order is null ? !s.Beta.IsTest(o.Id) : o.Id == order)) {
                s.Communication.ReconcileReplies(o.Id);
                var views=s.Readiness.Views(o.Id);
                foreach (var t in s.Orders.Todos(o.Id).Where(t=>!t.SourceKey.StartsWith("node:"))) { var hasQuestion=s.SmartAssist.Questions(o.Id).Any(q=>q.Questions.Any(a=>a.TodoId==t.Id)); int i=t.Status is TodoStatus.Complete or TodoStatus.Cancelled ? 4 : t.Status is TodoStatus.Waiting && hasQuestion ? 1 : views.Any(v=>"future:"+v.Requirement.Id==t.SourceKey && v.Category=="建议现在准备") ? 2 : t.Status is TodoStatus.Later ? 3 : 0; if (groups.SelectedIndex==0 || i==groups.SelectedIndex-1) list.Items.Add(new TodoRow(o.Number,t)); }
            }
            // Selecting row 0 fires the selection handler, which fills the detail and re-enables
            // the button. An empty group instead gets a message and a disabled button.
            if (list.Items.Count>0) list.SelectedIndex=0; else { detail.Text="这一组目前没有事项。"; action.Enabled=false; }
        }
        list.SelectedIndexChanged += (_, _) => { if (list.SelectedItem is not TodoRow row) return; var t = row.Todo; var hasQuestion=s.SmartAssist.Questions(t.OrderId).Any(q=>q.Questions.Any(c=>c.TodoId==t.Id)); detail.Text=t.Description+"\n最晚："+(s.Orders.Nodes(t.OrderId).FirstOrDefault(n=>n.Definition.NodeId==t.LatestNode)?.Definition.Name??"尚未指定")+(t.Status==TodoStatus.Waiting && hasQuestion ? "\n已记录发送，正在等回复，此时无需重复询问。" : "");action.Enabled=t.Status is not (TodoStatus.Complete or TodoStatus.Cancelled);action.Text=t.Status==TodoStatus.Waiting && hasQuestion ? "打开这项询问" : t.SourceKey.StartsWith("future:") ? "补齐这项文件依据" : t.SourceKey.StartsWith("pricing:") ? "补齐这项费用" : "继续填写这项资料"; };
        // The handlers are attached before the first Refresh so that its initial selection fills
        // the detail.
        groups.SelectedIndexChanged += (_, _) => Refresh(); Refresh();
    }
    private sealed record TodoRow(string Number, GuidedTodo Todo) { public override string ToString() => Number + " · " + Todo.Title; }
}
