using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
/// <summary>
/// To-dos of one order, or of every non-test order when none is given, grouped by
/// OrderService.TodoCategory. A to-do is handled or completed in TodoEditorForm; NewTodoForm adds one
/// to the given order (or to the selected to-do's order).
/// </summary>
public sealed class TodoCenterForm : Form {
    public TodoCenterForm(AppSession s, string? orderId = null, bool waiting = false) {
        Text = "待办 / 等待 / 提前准备"; Size = new(700,650); UiAppearance.ApplyWindow(this);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, Padding = new(12) };
        root.RowStyles.Add(new(SizeType.AutoSize)); root.RowStyles.Add(new(SizeType.Percent,100)); root.RowStyles.Add(new(SizeType.AutoSize)); root.RowStyles.Add(new(SizeType.AutoSize));
        Controls.Add(root);
        // Group names are the categories TodoCategory returns; "正在等待" is preselected when the caller asks for waiting items.
        ComboBox groups = new() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Name="todoCenterGroup" }; groups.Items.AddRange(new object[] { "全部", "现在需要处理", "有问题", "正在等待", "以后需要提前准备", "已结束 / 暂停" }); groups.SelectedIndex = waiting ? 3 : 0; root.Controls.Add(groups);
        var list = new ListBox { Dock = DockStyle.Fill, Name="todoCenterList", HorizontalScrollbar = true }; root.Controls.Add(list, 0, 1);
        var detail = FlowUi.Label("", 10); root.Controls.Add(detail, 0, 2);
        // Both buttons are declared here so that Reload and the selection handler, which are
        // defined later, can enable and disable them.
        Button edit = null!, add = null!; var actions = new FlowLayoutPanel { AutoSize = true }; root.Controls.Add(actions, 0, 3);
        edit = FlowUi.Button(actions, "处理 / 完成这项待办", "todoCenterEdit", () => { if (list.SelectedItem is not TodoRow row) return; using var f = new TodoEditorForm(s, row.Todo); WorkspaceAdapter.ShowWorkspace(f, this); Reload(); });
        WorkspaceStyle.Primary(edit);
        // Without an order id, the new to-do goes to the selected row's order. With neither, the
        // click does nothing. The list reloads only when the child form returns OK.
        add = FlowUi.Button(actions, "记录一项待办", "todoCenterNew", () => { var id = orderId ?? (list.SelectedItem as TodoRow)?.Todo.OrderId; if (id is null) return; using var f = new NewTodoForm(s, id); if (WorkspaceAdapter.ShowWorkspace(f, this) == DialogResult.OK) Reload(); });
        void Reload() {
            list.Items.Clear();
            foreach (var o in orderId is null ? s.Orders.Search("", null).Where(o => !s.Beta.IsTest(o.Id)).ToArray() : [s.Orders.Get(orderId)])
                foreach (var t in s.Orders.Todos(o.Id)) { var category = s.Orders.TodoCategory(t); if (groups.SelectedIndex == 0 || category == (string)groups.SelectedItem) list.Items.Add(new TodoRow(o.Number, t, category)); }
            // Setting index 0 raises SelectedIndexChanged, which writes the detail and re-enables
            // the buttons. An empty group disables editing and allows adding only when an order
            // was given, because no row can supply one.
            if (list.Items.Count > 0) list.SelectedIndex = 0; else { detail.Text = "这一组目前没有事项。"; edit.Enabled = false; add.Enabled = orderId is not null; }
        }
        // The latest node's name is looked up among the order's nodes by LatestNode, and 尚未指定
        // shows when none matches. Complete and cancelled to-dos keep the edit button disabled.
        list.SelectedIndexChanged += (_, _) => { if (list.SelectedItem is not TodoRow row) return; var t = row.Todo; detail.Text = row.Category + " · " + GuidedUi.Status(t) + "\n" + t.Description + "\n最晚：" + (s.Orders.Nodes(t.OrderId).FirstOrDefault(n => n.Definition.NodeId == t.LatestNode)?.Definition.Name ?? "尚未指定") + (t.Deadline is { } d ? "\n最晚日期：" + d.ToString("yyyy-MM-dd") : ""); edit.Enabled = t.Status is not (TodoStatus.Complete or TodoStatus.Cancelled); add.Enabled = true; };
        // The first Reload runs after the list handler is attached, so the initial selection
        // already fills the detail.
        groups.SelectedIndexChanged += (_, _) => Reload(); Reload();
    }
    private sealed record TodoRow(string Number, GuidedTodo Todo, string Category) { public override string ToString() => Number + " · " + Todo.Title; }
}
