/*
 * Builds the main workbench window: a navigation column whose buttons open modal workspaces, and a
 * content area whose tabs list orders. RefreshOrders rebuilds every tab from scratch whenever the
 * search text or business-kind filter changes or a workspace closes. A busy flag is shared by the
 * periodic backup and the closing handler. LoginAgain tells the caller whether the window closed
 * for a logout or a new login.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class WorkbenchForm : Form
{
    private readonly AppSession session;
    private readonly TabControl tabs = new() { Name = "workbenchTabs", Dock = DockStyle.Fill };
    private readonly TextBox search = new() { Name = "orderSearch", Width = 260, PlaceholderText = "搜索业务编号、客户、国家或产品" };
    private readonly ComboBox businessKind = new() { Name = "businessKindFilter", DropDownStyle = ComboBoxStyle.DropDownList, Width = 155 };
    private readonly Label status = FlowUi.Label("本地资料已就绪", 10);
    private readonly System.Windows.Forms.Timer backupTimer = new();
    /// <summary>
    /// True while Backup runs; it is only read and written on the UI thread.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set just before Close on logout, or when settings report LoginAgain; stays false on a plain
    /// close.
    /// </summary>
    public bool LoginAgain { get; private set; }
    public WorkbenchForm(AppSession s) { session = s; Text = BetaIdentity.Display + " · 工作台"; Size = new Size(1220, 820); MinimumSize = new Size(1050, 700); UiAppearance.ApplyWindow(this);
        StartPosition = FormStartPosition.CenterScreen; var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 }; shell.ColumnStyles.Add(new() { SizeType = SizeType.Absolute, Width = 255 }); shell.ColumnStyles.Add(new() { SizeType = SizeType.Percent, Width = 100 }); Controls.Add(shell);
        var side = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(18), BackColor = UiAppearance.Current.Palette.Navigation, ForeColor = UiAppearance.Current.Palette.NavigationText }; shell.Controls.Add(side);
        side.Controls.Add(FlowUi.Label("上拓外贸业务助手\nInternal Beta", 14)); side.Controls.Add(FlowUi.Label("七阶段 · 一次处理一个任务", 10));
        for (var i = 0; i < 7; i++) { var stage = FlowUi.Label($"{i + 1}  {FlowStages.Names[i]}", 10); stage.MaximumSize = new(215, 0); side.Controls.Add(stage); }
        (string Text, string Key)[] masters = [("客户","customer"),("产品","product")];
        // Each iteration copies its own pair, so each button's lambda opens MasterListForm with
        // that entry's key.
        for (var i = 0; i < masters.Length; i++) { var pair = masters[i]; FlowUi.Button(side, pair.Text, "master-" + pair.Key, () => { using var form = new MasterListForm(session, pair.Key); WorkspaceAdapter.ShowWorkspace(form, this); }).ForeColor = UiAppearance.Current.Palette.Text; }
        FlowUi.Button(side, "资料管理", "masterManagement", () => { using var menu = new Form { Text = "资料管理", Size = new(350, 180), StartPosition = FormStartPosition.CenterParent }; var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new(20) }; menu.Controls.Add(panel); FlowUi.Button(panel, "供应商", "suppliers", () => { using var form = new MasterListForm(session, "supplier"); WorkspaceAdapter.ShowWorkspace(form, menu); }); WorkspaceAdapter.ShowWorkspace(menu, this); }).ForeColor = UiAppearance.Current.Palette.Text;
        FlowUi.Button(side, "等待 / 待办中心", "todoCenter", () => { using var form = new TodoCenterForm(session); WorkspaceAdapter.ShowWorkspace(form, this); RefreshOrders(); });
        // If settings ask for a fresh login, the workbench closes with LoginAgain set instead of
        // refreshing.
        FlowUi.Button(side, "企业设置 / 备份", "settings", () => { using var form = new EnterpriseForm(session, false); WorkspaceAdapter.ShowWorkspace(form, this); if (form.LoginAgain) { LoginAgain = true; Close(); } else RefreshOrders(); }).ForeColor = UiAppearance.Current.Palette.Text;
        FlowUi.Button(side, "帮助与反馈 / 关于", "betaHelp", () => { using var form = new BetaHelpForm(session); WorkspaceAdapter.ShowWorkspace(form, this); RefreshOrders(); });
        side.Controls.Add(FlowUi.Label($"软件 {Versions.Software} / DB{Versions.Database}\nAI 关闭", 10));
        var content = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, Padding = new(20) }; content.RowStyles.Add(new(SizeType.AutoSize)); content.RowStyles.Add(new(SizeType.AutoSize)); content.RowStyles.Add(new(SizeType.Percent, 100)); content.RowStyles.Add(new(SizeType.AutoSize)); shell.Controls.Add(content, 1, 0);
        var title = FlowUi.Label("今天先做这一件", (int)UiAppearance.Current.Metrics.TitleSize); content.Controls.Add(title, 0,0);
        var toolbar = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill }; content.Controls.Add(toolbar, 0, 1);
        // Only an OK result with a created order continues: the list is refreshed so the order
        // appears, its overview opens, and the list is refreshed again for edits made there.
        FlowUi.Button(toolbar, "＋开始一笔新业务", "newBusiness", () => { using var form = new NewBusinessForm(session); if (WorkspaceAdapter.ShowWorkspace(form, this) == DialogResult.OK && form.CreatedOrder is not null) { RefreshOrders(); using var overview = new OrderOverviewForm(session, form.CreatedOrder.Id); WorkspaceAdapter.ShowWorkspace(overview, this); RefreshOrders(); } }).Font = new(Font, FontStyle.Bold);
        // Index 1 is the TEST option; RefreshOrders passes SelectedIndex == 1 to Search as the
        // test flag.
        businessKind.Items.AddRange(["正式业务", "TEST 测试业务"]); businessKind.SelectedIndex = 0; businessKind.SelectedIndexChanged += (_, _) => RefreshOrders(); toolbar.Controls.Add(businessKind);
        toolbar.Controls.Add(search); search.TextChanged += (_, _) => RefreshOrders(); FlowUi.Button(toolbar, "退出登录", "logout", () => { LoginAgain = true; Close(); });
        content.Controls.Add(tabs, 0, 2); content.Controls.Add(status, 0, 3);
        RefreshOrders();
        // Minutes become milliseconds, e.g. 5 gives 300,000; a WinForms Timer rejects intervals
        // below 1, so BackupMinutes must be positive.
        backupTimer.Interval = s.Settings.BackupMinutes * 60_000;
        backupTimer.Tick += async (_, _) => await Backup();
        // The first backup runs when the window appears, and the timer starts only after it ends,
        // so the first tick comes a full interval later.
        Shown += async (_, _) =>
        {
            await Backup();
            backupTimer.Start();
            if (session.RecoveredFromCrash) status.Text = "上次软件异常退出，可在帮助与反馈生成诊断包。";
            if (session.RecoveredFromCrash)
            {
                var last = session.Orders.LastOrder;
                if (last is not null)
                {
                    status.Text = "已恢复上次业务及已保存的任务记录。";
                    // BeginInvoke defers opening the overview until the Shown handler has
                    // returned; a failure is shown in the status label, not thrown.
                    BeginInvoke(() =>
                    {
                        try { using var form = new OrderOverviewForm(session, last); WorkspaceAdapter.ShowWorkspace(form, this); RefreshOrders(); }
                        catch (Exception error) { status.Text = error.Message; }
                    });
                }
            }
        };
        // Closing is refused while a backup runs; otherwise the timer stops so no tick fires
        // during shutdown.
        FormClosing += (_, e) => { if (busy) { e.Cancel = true; status.Text = "备份正在进行，请稍后关闭。"; } else backupTimer.Stop(); };
        FormClosed += (_, _) => backupTimer.Dispose();
    }
    /// <summary>
    /// A call made while busy returns at once, so overlapping ticks are skipped. The backup runs on
    /// the thread pool and the status update resumes on the UI thread; finally clears busy so a
    /// failed backup never blocks later ones or closing.
    /// </summary>
    private async Task Backup() { if (busy) return; busy = true; try { await Task.Run(session.BackupCore); status.Text = "自动备份已完成并通过校验。"; } catch (Exception error) { status.Text = "自动备份未完成：" + error.Message; } finally { busy = false; } }
    public void RefreshOrders()
    {
        // Restored after rebuilding; -1, when no tab existed yet, falls back to 0.
        var previousTab = tabs.SelectedIndex;
        foreach (var old in tabs.TabPages.Cast<TabPage>().ToArray()) { tabs.TabPages.Remove(old); old.Dispose(); }
        var all = session.Orders.Search(search.Text, businessKind.SelectedIndex == 1);
        foreach (var order in all) session.Orders.RefreshGuidance(order.Id);
        string[] labels = ["现在需要处理", "正在等待", "以后需要提前准备", "有问题", "全部业务"];
        for (var index = 0; index < labels.Length; index++)
        {
            // Each label is also compared in the filters and click handlers below, so renaming one
            // means changing every comparison.
            var label = labels[index]; var page = new TabPage(label); tabs.TabPages.Add(page);
            var pageLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2 };
            pageLayout.RowStyles.Add(new(SizeType.Percent, 100)); pageLayout.RowStyles.Add(new(SizeType.AutoSize));
            page.Controls.Add(pageLayout);
            // TabCount is read after the page is added, so lists are named orders-1 to orders-5.
            var list = new ListView { Name = "orders-" + tabs.TabCount, Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false }; list.Columns.Add("业务编号", 160); list.Columns.Add("产品 / 客户", 215); list.Columns.Add("现在应该做什么", 320); pageLayout.Controls.Add(list);
            foreach (var order in all)
            {
                var recommendation = session.Orders.Recommend(order.Id);
                var waiting = session.Orders.Todos(order.Id).Where(t => !t.SourceKey.StartsWith("node:")).ToArray();
                var completed = order.Status is OrderStatus.Completed or OrderStatus.Cancelled;
                if (label == "现在需要处理" && (!completed || recommendation.Node?.Status == NodeStatus.BLOCKED || (recommendation.Node is null && !waiting.Any(t => session.Orders.TodoCategory(t) == label)))) continue;
                if (label == "正在等待" && (!completed || !waiting.Any(t => t.Status == TodoStatus.Waiting))) continue;
                if (label == "以后需要提前准备" && (!completed || !waiting.Any(t => session.Orders.TodoCategory(t) == label))) continue;
                if (label == "有问题" && (!completed || (recommendation.Node?.Status != NodeStatus.BLOCKED
                    && !waiting.Any(t => session.Orders.TodoCategory(t) == label)))) continue;
                var message = label == "有问题" && recommendation.Node?.Status != NodeStatus.BLOCKED ? waiting.First(t => session.Orders.TodoCategory(t) == label).Title
                    : label == "以后需要提前准备" ? "建议提前准备：" + waiting.First(t => session.Orders.TodoCategory(t) == label).Title
                    : label == "正在等待" ? string.Join("、", waiting.Where(t => t.Status == TodoStatus.Waiting).Select(t => "等待" + (session.Orders.Guidance(order.Id).Responsibilities.FirstOrDefault(r => r.Id == t.ResponsibilityId)?.Name ?? "确认"))) + "——暂时无需操作"
                    : recommendation.Message;
                list.Items.Add(new ListViewItem([session.Beta.Label(order.Id) + order.Number, string.Join("、", order.Items.Select(i => i.Name)) + " / " + (order.CustomerSnapshot?.Name ?? "客户未知"), message]) { Tag = order.Id });
            }
            // Bound to this page's list; throws with a user-facing message unless exactly one row
            // is selected, then returns the order id kept in Tag.
            string SelectedId() { if (list.SelectedItems.Count != 1) throw new InvalidOperationException("请先选择一笔业务。"); return (string)list.SelectedItems[0].Tag!; }
            var actions = new FlowLayoutPanel { AutoSize = true }; pageLayout.Controls.Add(actions, 0, 1);
            FlowUi.Button(actions, "继续", "continue", () => { if ((label == "正在等待" || label == "以后需要提前准备") || (label == "有问题" && (!session.Orders.Recommend(SelectedId()).Node?.Status.Equals(NodeStatus.BLOCKED) ?? true)) || session.Orders.Recommend(SelectedId()).Node is null) { using var todoForm = new TodoCenterForm(session, SelectedId(), label == "正在等待"); WorkspaceAdapter.ShowWorkspace(todoForm, this); } else FlowUi.Continue(this, session, SelectedId(), true); RefreshOrders(); });
            FlowUi.Button(actions, "查看全景 / 等待事项", "overview", () => { using var form = new OrderOverviewForm(session, SelectedId()); WorkspaceAdapter.ShowWorkspace(form, this); RefreshOrders(); });
            // Same routing as the Continue button, but errors such as no selection are caught and
            // shown in the status label.
            list.DoubleClick += (_, _) => { try { if ((label == "正在等待" || label == "以后需要提前准备") || (label == "有问题" && (!session.Orders.Recommend(SelectedId()).Node?.Status.Equals(NodeStatus.BLOCKED) ?? true)) || session.Orders.Recommend(SelectedId()).Node is null) { using var form = new TodoCenterForm(session, SelectedId(), label == "正在等待"); WorkspaceAdapter.ShowWorkspace(form, this); } else FlowUi.Continue(this, session, SelectedId(), true); RefreshOrders(); } catch (Exception error) { status.Text = error.Message; } };
            if (list.Items.Count == 0) actions.Controls.Add(FlowUi.Label("这里暂时没有事项。", 10));
        }
        // Exactly five pages are rebuilt each time, so a remembered index from 0 to 4 stays valid.
        tabs.SelectedIndex = previousTab >= 0 ? previousTab : 0;
    }
}
