/*
 * Shows one workflow node of an order as a window where the user keeps a task note and moves the
 * node on. Opening it starts the node if it is available or needs a recheck, then loads the saved
 * note. Note edits are saved by a restartable timer. Every button that opens another form first
 * calls Flush, so pending text is written before that form reads or changes the order, and several
 * of these paths then close this window. Advance tells the caller whether the node was completed
 * or skipped, and closing is refused while a save keeps failing.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class CurrentTaskForm : Form
{
    private readonly AppSession session;
    private readonly string orderId, key;
    /// <summary>
    /// Each keystroke stops and restarts this timer, so a save runs 450 ms after the last change
    /// rather than once per keystroke.
    /// </summary>
    private readonly System.Windows.Forms.Timer autosave = new() { Interval = 450 };
    private readonly Label saved = new() { Name = "saveStatus", AutoSize = true, Text = "任务记录已保存", ForeColor = UiAppearance.Current.Palette.Success };
    private readonly TextBox note = new()
    {
        Name = "taskNotes",
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        Width = 680,
        Height = 140,
        MaxLength = 8000
    };
    /// <summary>
    /// Set by TextChanged and cleared only after SaveTask returns, so Flush does nothing when there
    /// is no unsaved text.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Holds the last saved revision, which is passed to SaveTask and then replaced by its result
    /// so the next save uses the newer revision.
    /// </summary>
    private TaskDraft draft;
    /// <summary>
    /// Becomes true only after Complete succeeds or the skip dialog returns OK, and the caller
    /// reads it once the window has closed.
    /// </summary>
    public bool Advance { get; private set; }
    public CurrentTaskForm(AppSession s, string id, string nodeKey)
    {
        session = s; orderId = id; key = nodeKey;
        var order = s.Orders.Get(id);
        // Single throws if no node, or more than one node, has this key.
        var node = s.Orders.Nodes(id).Single(n => n.Definition.NodeId == key);
        // Start returns the updated node, normally in progress, and that status is what enables
        // the note box and the complete button further down.
        if (node.Status is NodeStatus.AVAILABLE or NodeStatus.NEEDS_RECHECK)
            node = s.Orders.Start(id, key, node.Revision);
        s.Orders.RememberOrder(id);
        draft = s.Orders.ReadTask(id, key);
        Text = order.Number + " · 当前任务";
        Size = new(790, 710);
        MinimumSize = new(720, 570);
        UiAppearance.ApplyWindow(this);
        StartPosition = FormStartPosition.CenterParent;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, Padding = new(UiAppearance.Current.Metrics.PagePadding) };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(layout);

        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        layout.Controls.Add(panel, 0, 0);
        panel.Controls.Add(FlowUi.Label(node.Definition.Name, (int)UiAppearance.Current.Metrics.HeadingSize));
        // Stage is 1-based, so stage 2 reads Names[1].
        panel.Controls.Add(FlowUi.Label(
            $"第{node.Definition.Stage}阶段 · {FlowStages.Names[node.Definition.Stage - 1]} · {FlowLabels.Status(node.Status)}", 10));
        // The pricing node gets a fixed explanation and a link to negotiation instead of the
        // guidance panel.
        if (key == "pricing_ready")
        {
            panel.Controls.Add(FlowUi.Label("这一步核算成本并保存报价数据版本。费用和利润属于内部资料，不生成正式文件。",
                10));
            FlowUi.Button(panel, "继续方案与客户反馈", "pricing", () =>
            {
                Flush();
                using var direct = new NegotiationForm(s, id);
                WorkspaceAdapter.ShowWorkspace(direct, this);
                Close();
            });
        }
        else
        {
            panel.Controls.Add(new GuidancePanel(s, id, key));
        }
        if (node.Reason.Length > 0)
            panel.Controls.Add(new Label
            {
                Text = node.Reason,
                AutoSize = true,
                MaximumSize = new(680, 0),
                ForeColor = node.Status == NodeStatus.BLOCKED
                    ? UiAppearance.Current.Palette.Error
                    : UiAppearance.Current.Palette.Warning
            });

        panel.Controls.Add(FlowUi.Label("需要填写 / 选择：任务记录（自动保存）", 10));
        // The text is loaded before the TextChanged handler is attached, so loading the draft
        // neither marks it dirty nor starts a save.
        note.Text = draft.Text;
        note.Enabled = node.Status == NodeStatus.IN_PROGRESS;
        panel.Controls.Add(note);
        panel.Controls.Add(saved);
        note.TextChanged += (_, _) =>
        {
            dirty = true;
            saved.Text = "正在保存…";
            autosave.Stop(); autosave.Start();
        };
        // A failed save leaves dirty true and the timer running, so it retries on every tick until
        // a save succeeds.
        autosave.Tick += (_, _) =>
        {
            try { Flush(); }
            catch (Exception ex) { saved.Text = "尚未保存：" + ex.Message; saved.ForeColor = UiAppearance.Current.Palette.Error; }
        };
        FlowUi.Button(panel, "我暂时不知道", "unknownInformation", () =>
        {
            Flush();
            using var f = new UnknownInformationForm(s, id, key);
            if (WorkspaceAdapter.ShowWorkspace(f, this) == DialogResult.OK) Close();
        });
        FlowUi.Button(panel, "生成资料", "generateMaterial", () =>
        {
            Flush();
            using var f = new MaterialHubForm(s, id, null);
            WorkspaceAdapter.ShowWorkspace(f, this);
        });
        FlowUi.Button(panel, "核对产品规格", "taskProductSpecs", () =>
        {
            Flush();
            using var f = new OrderSpecHubForm(s, id);
            WorkspaceAdapter.ShowWorkspace(f, this);
            Close();
        });
        FlowUi.Button(panel, "待办 / 等待 / 提前准备", "guidedTodos", () =>
        {
            Flush();
            using var f = new TodoCenterForm(s, id, false);
            WorkspaceAdapter.ShowWorkspace(f, this);
            Close();
        });
        var actions = new FlowLayoutPanel { AutoSize = true, MaximumSize = new(700, 0) }; panel.Controls.Add(actions);
        FlowUi.Button(actions, "编辑产品 / 数量 / 客户", "editOrder", () =>
        {
            Flush();
            using var f = new OrderEditForm(s, s.Orders.Get(id));
            if (WorkspaceAdapter.ShowWorkspace(f, this) == DialogResult.OK) Close();
        });
        foreach (var field in node.Definition.BlockingConditions.Select(x => x.Key)
            .Concat(node.Definition.RequiredData)
            .Concat(s.Orders.Todos(id).Where(t => t.NodeId == key && t.FieldKey != null &&
                t.Status is not (TodoStatus.Cancelled)).Select(t => t.FieldKey!))
            .Concat(node.Definition.CompletionConditions.Select(x => x.Key))
            .Distinct().Where(x => x is not ("Products" or "Country" or "Quantity" or "Unit" or "Customer" or "Progress")))
        {
            FlowUi.Button(actions, "记录：" + FlowLabels.Field(field), "field-" + field, () =>
            {
                Flush();
                using var f = new OrderFieldForm(s, s.Orders.Get(id), field);
                if (WorkspaceAdapter.ShowWorkspace(f, this) == DialogResult.OK) Close();
            });
        }

        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        layout.Controls.Add(buttons, 0, 1);
        var complete = FlowUi.Button(buttons, "保存并继续", "completeTask", () =>
        {
            Flush();
            // Uses the revision captured when the form opened, which is the one returned by Start
            // if the node was started here.
            s.Orders.Complete(id, key, node.Revision);
            Advance = true;
            Close();
        });
        complete.Enabled = node.Status == NodeStatus.IN_PROGRESS;
        FlowUi.Button(buttons, "需要等待", "waitTask", () =>
        {
            Flush();
            using var f = new WaitingForm(s, node);
            if (WorkspaceAdapter.ShowWorkspace(f, this) == DialogResult.OK) Close();
        });
        if (node.Definition.AllowSkip)
        {
            var skip = FlowUi.Button(buttons, "本订单不适用", "skipTask", () =>
            {
                Flush();
                using var f = new SkipNodeForm(s, node);
                if (WorkspaceAdapter.ShowWorkspace(f, this) == DialogResult.OK) { Advance = true; Close(); }
            });
            // Admin-only skips are enabled only for an Admin user, and with no current user the
            // comparison is false.
            skip.Enabled = !node.Definition.AdminSkipOnly || s.Auth.CurrentUser?.Role == UserRole.Admin;
        }
        FlowUi.Button(buttons, "稍后继续", "closeTask", Close);
        // If Flush throws, cancelling the close keeps the typed text on screen, and the timer is
        // stopped only after a successful flush.
        FormClosing += (_, e) =>
        {
            try { Flush(); autosave.Stop(); }
            catch (Exception ex)
            {
                e.Cancel = true;
                saved.ForeColor = UiAppearance.Current.Palette.Error;
                saved.Text = "尚未保存，窗口保留：" + ex.Message;
            }
        };
        // The timer is disposed only once the window has really closed, because a cancelled close
        // still needs it.
        FormClosed += (_, _) => autosave.Dispose();
    }

    public void Flush()
    {
        // Returning early when nothing has changed avoids writing a new revision on every button
        // click.
        if (!dirty) return;
        // The current revision goes in and the new draft comes back, so the next save builds on
        // the result of this one.
        draft = session.Orders.SaveTask(orderId, key, draft.Revision, note.Text);
        dirty = false; autosave.Stop();
        saved.ForeColor = UiAppearance.Current.Palette.Success;
        // The time shown is the local clock at the moment the save succeeded.
        saved.Text = "已自动保存 " + DateTime.Now.ToString("HH:mm:ss");
    }
}
