/*
 * Builds and drives the order workspace window: a stage tree on the left, a central page area, a
 * right-hand assistant drawer and a status line with an autosave timer. Navigation calls such as
 * Home, OpenOrder, OpenRoute and ShowStage share the current order, route and page fields and a
 * back stack of earlier pages. Most of them first go through DeferNavigation, so a request made
 * while an embedded form is running is queued and run once that form's modal loop unwinds. Page
 * drafts are saved before each page change and restored when a page opens. The last order and
 * route are stored per user and reopened on load.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed partial class MainWorkspace
{
    internal AppSession Session => s;
    public bool LoginAgain { get; private set; }
    public string? CurrentOrder => order;
    public string CurrentRoute => route;
    public Form? CurrentPage => page;
    /// <summary>
    /// Wires the layout (top bar, navigation plus main columns, bottom bar) and the window-level
    /// events; the workspace needs a signed-in user because the load handler and Remember read
    /// CurrentUser.Id without a null check.
    /// </summary>
    public MainWorkspace(AppSession session)
    {
        s = session;
        presenter = new(s);
        drafts = new(s);
        Text = BetaIdentity.Display;
        Size = new Size(1360, 880); MinimumSize = new Size(960, 640);
        UiAppearance.ApplyWindow(this);
        WorkspaceStyle.Apply(this, navigation, center);
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, RowCount = 3 };
        layout.RowStyles.Add(new(SizeType.AutoSize)); layout.RowStyles.Add(new(SizeType.Percent, 100)); layout.RowStyles.Add(new(SizeType.AutoSize));
        Controls.Add(layout);
        FlowLayoutPanel top = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new(10) };
        layout.Controls.Add(top, 0, 0); top.Controls.Add(FlowUi.Label(BetaIdentity.Display, 14));
        FlowUi.Button(top, "全部业务", "workspaceHome", () => Guard(Home));
        FlowUi.Button(top, "设置", "workspaceSettings", () =>
        {
            // The draft is saved and the timer stopped so the autosave does not run against the
            // session while the settings dialog is modal; the timer restarts only if the user is
            // still signed in, no re-login was requested and the window is not closing.
            SavePageDraft(false);
            draftTimer.Stop();
            using EnterpriseForm f = new(s, true);
            try { f.ShowDialog(this); }
            finally { if (!f.LoginAgain && s.Auth.CurrentUser is not null && !closing) draftTimer.Start(); }
            if (f.LoginAgain) { LoginAgain = true; Close(); }
        });
        // The first column holds the stage tree at 255 pixels; the resize handler narrows it to
        // 210 on small windows.
        columns.ColumnStyles.Add(new(SizeType.Absolute, 255)); columns.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.Controls.Add(columns, 0, 1);
        columns.Controls.Add(navigation, 0, 0);
        Panel main = new() { Dock = DockStyle.Fill };
        columns.Controls.Add(main, 1, 0);
        main.Controls.Add(center);
        main.Controls.Add(drawer);
        FlowLayoutPanel bottom = new() { Dock = DockStyle.Fill, AutoSize = true };
        bottom.Controls.Add(status);
        FlowUi.Button(bottom, "有问题？生成诊断包", "workspaceDiagnostic", () =>
        {
            using BetaDiagnosticForm form = new(s);
            form.ShowDialog(this);
        });
        layout.Controls.Add(bottom, 0, 2);
        navigation.ShowLines = false; navigation.ShowPlusMinus = false; navigation.ShowRootLines = false;
        FlowUi.Button(top, "收起 / 展开助手", "workspaceToggleAssistant", () => drawer.Visible = !drawer.Visible);
        // Clicks and keyboard selections are posted with BeginInvoke so that OpenRoute or
        // ShowStage, which rebuild the tree, do not run inside the TreeView's own event; the
        // rendering flag drops events raised while Navigation rebuilds nodes.
        navigation.NodeMouseClick += (_, e) =>
        {
            if (rendering) return;
            if (e.Node?.Tag is WorkspaceRoute r) BeginInvoke(() => { if (!IsDisposed && !closing) Guard(() => OpenRoute(r.Key)); });
            else if (e.Node?.Tag is int stage) BeginInvoke(() => { if (!IsDisposed && !closing) Guard(() => ShowStage(stage)); });
        };
        navigation.AfterSelect += (_, e) =>
        {
            // Mouse selection is already handled by NodeMouseClick, so only keyboard selection
            // opens a page here; otherwise a click would navigate twice.
            if (rendering || e.Action != TreeViewAction.ByKeyboard) return;
            if (e.Node?.Tag is WorkspaceRoute r) BeginInvoke(() => { if (!IsDisposed && !closing) Guard(() => OpenRoute(r.Key)); });
            else if (e.Node?.Tag is int stage) BeginInvoke(() => { if (!IsDisposed && !closing) Guard(() => ShowStage(stage)); });
        };
        // Below 1150 pixels of width the tree column and the drawer shrink: a 1000-pixel window
        // gets a 210-pixel tree and a 270-pixel drawer, a 1360-pixel one 255 and 320.
        Resize += (_, _) => { columns.ColumnStyles[0].Width = Width < 1150 ? 210 : 255; drawer.Width = Width < 1150 ? 270 : 320; };
        draftTimer.Tick += (_, _) =>
        {
            // A failed autosave is logged and shown in the status line instead of reaching the
            // user as an exception, because the timer keeps firing every 1.5 seconds.
            try { SavePageDraft(false); }
            catch (Exception ex) { s.Log.Write("ERROR", "Workspace草稿保存未完成", ex); status.Text="草稿未保存，请查看诊断或重试。"; }
        };
        // The draft is saved before closing is set, because the embedded page loops and the
        // FormClosed handlers check closing and would otherwise react to their pages being closed
        // here.
        draftTimer.Start(); FormClosing += (_, _) => { SavePageDraft(false); closing = true; draftTimer.Stop(); drawerPage?.Close(); page?.Close(); };
        // Pages kept on the back stack are hidden and detached, so they are disposed explicitly on
        // close together with the controls saved with them.
        FormClosed += (_, _) => { draftTimer.Dispose(); while (back.TryPop(out var entry)) { entry.Page.Dispose(); foreach (Control item in entry.Controls) item.Dispose(); } };
        Load += (_, _) => Guard(() =>
        {
            // The stored location is a JSON array of exactly two strings, order id then route, as
            // written by Remember.
            string? remembered = s.ReadState("workspace-location:" + s.Auth.CurrentUser!.Id);
            if (remembered is not null)
            {
                string[] p = OrderService.Decode<string[]>(remembered);
                // The order is restored only if it still appears in the empty-query search; the
                // route is then opened only if it is a known catalog route, so a stored "current"
                // or "home" leaves the order's current-task view in place.
                if (p.Length == 2 && s.Orders.Search("").Any(o => o.Id == p[0]))
                {
                    OpenOrder(p[0]); if (WorkspaceCatalog.Routes.Any(r => r.Key == p[1])) OpenRoute(p[1]); return;
                }
            }
            Home();
        });
    }

    /// <summary>
    /// Any exception from a navigation or action is logged and shown as an error panel in the
    /// center, so a failing step leaves the window usable.
    /// </summary>
    public void Guard(Action action) { try { action(); } catch (Exception ex) { ReportError(ex); } }

    public void ReportError(Exception e)
    {
        s.Log.Write("ERROR", "Workspace导航/操作未完成", e);
        // Only one error panel exists at a time: an earlier one with the same name is removed
        // before the new one is added.
        center.Controls.RemoveByKey("workspaceError");
        WorkspaceError errorView = new(e, () => center.Controls.RemoveByKey("workspaceError")) { Name = "workspaceError" };
        center.Controls.Add(errorView);
        errorView.BringToFront();
    }

    /// <summary>
    /// Nothing is stored while no order is open, so the home and inquiry screens never overwrite
    /// the last order location.
    /// </summary>
    private void Remember()
    { if (order is not null) s.SaveState("workspace-location:" + s.Auth.CurrentUser!.Id, OrderService.Json(new[]{order,route})); }

    private void SavePageDraft(bool announce)
    {
        // Drafts are kept per order, so without an order only the new-inquiry page is saved, under
        // the key "new-inquiry"; a disposed page or a pending re-login skips the save.
        if (LoginAgain || s.Auth.CurrentUser is null || page is null || (order is null && route!="inquiry") || page.IsDisposed) return;
        drafts.Save(order ?? "new-inquiry", WorkspaceDrafts.Scope(route, page), page);
        // The resume route is stored only when the page's inputs differ from the signature taken
        // when it opened (see OpenRoute), so just viewing a page does not change where ShowStage
        // offers to continue.
        if (order is not null && initialInputs.TryGetValue(page, out string? initial)
            && initial != WorkspaceDrafts.Signature(page)
            && WorkspaceCatalog.Routes.Any(r => r.Key == route))
            s.SaveState("workspace-resume:" + s.Auth.CurrentUser.Id + ":" + order, route);
        status.Text = announce ? "✓ 草稿已保存，尚未正式确认。" : "✓ 已自动保存（草稿）";
    }
    public void SaveDraft() => SavePageDraft(true);

    /// <summary>
    /// While embeddedDepth is above zero, RunEmbedded is inside its modal loop; the navigation is
    /// stored and the embedded page closed, and the loop's finally block runs the stored action
    /// after the nesting has unwound.
    /// </summary>
    private bool DeferNavigation(Action action)
    {
        if (embeddedDepth == 0) return false;
        SavePageDraft(false);
        pendingNavigation = action;
        page?.Close();
        return true;
    }

    /// <summary>
    /// Recovers the order kept by Home or ShowInquiry so that routes and stages can be opened again
    /// after leaving the order's views.
    /// </summary>
    private void RestoreBusinessContext()
    {
        if (order is null && navigationOrder is not null) order = navigationOrder;
    }

    /// <summary>
    /// Unlike ClearPage, this disposes the current page, every back-stack entry and the drawer
    /// page, and forgets the input signatures; it is used when the business context changes.
    /// </summary>
    private void ResetContext()
    {
        SavePageDraft(false);
        Form? previous = page;
        // page is cleared before disposal so that the FormClosed handlers, which check page
        // against their own form, ignore this close.
        page = null;
        previous?.Dispose();
        initialInputs.Clear();
        while (back.TryPop(out (Form Page, string Route, Control[] Controls) entry))
        {
            entry.Page.Dispose();
            foreach (Control item in entry.Controls) item.Dispose();
        }
        drawerPage?.Dispose();
        drawerPage = null;
        drawer.Controls.Clear();
        drawer.Visible = false;
    }

    /// <summary>
    /// The page is only hidden and the center controls detached, not disposed, so callers can push
    /// them onto the back stack and Back can show them again.
    /// </summary>
    private void ClearPage()
    {
        SavePageDraft(false);
        page?.Hide();
        center.Controls.Clear();
    }

    private FlowLayoutPanel Body()
    {
        FlowLayoutPanel p = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(14) };
        center.Controls.Add(p); return p;
    }

    /// <summary>
    /// Home keeps order set, so the tree and assistant still reflect the last order while the list
    /// of all orders is shown.
    /// </summary>
    public void Home()
    {
        if (DeferNavigation(Home)) return;
        // The order in use is remembered before the reset so that RestoreBusinessContext can bring
        // it back for OpenRoute or ShowStage.
        navigationOrder = order ?? navigationOrder;
        ResetContext();
        ClearPage();
        page = null;
        route = "home";
        if (order is not null) { Navigation(presenter.Current(order).Stage); TaskHelp(presenter.Current(order).Stage, "全部业务"); }
        else GlobalHelp();
        FlowLayoutPanel p = Body();
        p.Controls.Add(FlowUi.Label("今天需要你做什么", 22));
        p.Controls.Add(FlowUi.Label("从一条询盘开始；已有业务按当前需要处理、等待或提前准备分组。", 10));
        WorkspaceStyle.Primary(FlowUi.Button(p, "＋收到新询盘", "workspaceNew", ShowInquiry));
        ComboBox filter = new() { Name = "workspaceBusinessKind", DropDownStyle = ComboBoxStyle.DropDownList };
        filter.Items.AddRange(new object[] { "正式业务", "TEST 测试业务" }); filter.SelectedIndex = 0;
        p.Controls.Add(filter);
        TextBox query = new() { Name = "workspaceSearch", Width = 420, PlaceholderText = "搜索业务编号、客户或产品" }; p.Controls.Add(query);
        ListView list = new() { Name = "workspaceOrders", View = View.Details, FullRowSelect = true, Width = 700, Height = 380 };
        list.Columns.Add("业务", 180); list.Columns.Add("当前任务 / 等待", 500); p.Controls.Add(list);
        Label counts = FlowUi.Label("", 10); counts.Name = "guidedHomeCounts"; p.Controls.Add(counts);
        // Rebuilds the grouped list on every search or filter change; the second filter entry
        // passes true to Search to list test orders.
        void Refresh()
        {
            list.Items.Clear();
            list.Groups.Clear();
            foreach (string group in new[]{"今天需要你处理","正在等待回复","建议提前准备","最近业务"}) list.Groups.Add(new(group, group));
            foreach (BusinessOrder o in s.Orders.Search(query.Text, filter.SelectedIndex == 1))
            {
                WorkspaceChoice c = presenter.Current(o.Id);
                bool waiting = presenter.HasSentWaiting(o.Id);
                bool required = s.Readiness.Views(o.Id).Any(v => v.Category == "现在必须处理");
                bool current = (required || c.FutureId is not null || c.TodoId is not null)
                    | s.Orders.Recommend(o.Id).Node?.Status is NodeStatus.AVAILABLE or NodeStatus.IN_PROGRESS or NodeStatus.BLOCKED or NodeStatus.NEEDS_RECHECK;
                // Groups are chosen in priority order: an order that needs work and is also
                // waiting for a reply goes to the first group; one that is only waiting goes to
                // the second; one with items suggested for preparation goes to the third; all
                // others go to recent.
                string groupName = current ? "今天需要你处理" : waiting ? "正在等待回复" : s.Readiness.Views(o.Id).Any(v => v.Category == "建议现在准备") ? "建议提前准备" : "最近业务";
                list.Items.Add(new ListViewItem(new[] { s.Beta.Label(o.Id) + o.Number, c.Title }, list.Groups[groupName]) { Tag = o.Id });
            }
            // Shows each group's header with its item count joined by dots, empty groups included,
            // for example with counts 2, 1, 0 and 5.
            counts.Text = string.Join("  ·  ", list.Groups.Cast<ListViewGroup>().Select(g => g.Header + " " + g.Items.Count));
        }
        query.TextChanged += (_, _) => Refresh(); filter.SelectedIndexChanged += (_, _) => Refresh();
        list.DoubleClick += (_, _) => { if (list.SelectedItems.Count == 1) Guard(() => OpenOrder((string)list.SelectedItems[0].Tag!)); };
        FlowUi.Button(p, "继续所选业务", "workspaceOpen", () => { if (list.SelectedItems.Count == 1) OpenOrder((string)list.SelectedItems[0].Tag!); });
        Refresh();
    }

    /// <summary>
    /// Leaving the same order does not reset the context, so its back stack and drawer survive;
    /// replies are reconciled first so the current-task choice reflects received messages.
    /// </summary>
    public void OpenOrder(string id)
    {
        if (DeferNavigation(() => OpenOrder(id))) return;
        s.Orders.Get(id);
        s.Communication.ReconcileReplies(id);
        if (order!=id) ResetContext(); order = navigationOrder = id; route = "current"; ShowCurrent(); Remember();
    }

    /// <summary>
    /// Rebuilds the ten-stage tree for the open order and expands the active stage; the current
    /// stage comes from the presenter, not from active.
    /// </summary>
    private void Navigation(int active)
    {
        if (order is null) return;
        int current = presenter.Current(order).Stage;
        // rendering stays true until the finally block so that clearing nodes and setting
        // SelectedNode does not trigger navigation through the tree event handlers.
        rendering = true;
        try
        {
            navigation.Nodes.Clear();
            FutureView[] views = s.Readiness.Views(order);
            IReadOnlyList<FlowNode> flowNodes = s.Orders.Nodes(order);
            for (int stage = 1; stage <= 10; stage++)
        {
            // Follow-up items that are finished or not applicable are not counted against a stage.
            FutureView[] stageviews = views.Where(v => WorkspaceCatalog.FutureStage(v.Requirement) == stage
                && v.Category is not "已完成" and not "当前不适用").ToArray();
            FlowNode[] nodes = flowNodes.Where(n => WorkspaceCatalog.StageOf(n.Definition.NodeId) == stage).ToArray();
            int todos = s.Orders.Todos(order).Count(t => t.Status is not (TodoStatus.Complete or TodoStatus.Cancelled) && WorkspaceCatalog.StageOf(t.LatestNode) == stage);
            // A stage is marked done when the presenter has completed evidence for it or all of
            // its flow nodes are complete or skipped; any node needing a recheck overrides both.
            bool main = presenter.HasCompletedEvidence(order, stage) || nodes.Length > 0 && nodes.All(n => n.Status is NodeStatus.COMPLETE or NodeStatus.SKIPPED);
            if (nodes.Any(n => n.Status is NodeStatus.NEEDS_RECHECK)) main = false;
            string status = stage == current ? "● 当前" : (main ? "✓ 主流程完成" : "○ 未开始");
            TreeNode node = new($"{stage} {(stageviews.Length==0 ? "" : (stageviews.Any(v => v.Category=="现在必须处理") ? "🔴" : "🟡") + stageviews.Length + " ")}{(stage==current ? "●" : main ? "✓" : "○")} {WorkspaceCatalog.Stages[stage - 1]}{(todos > 0 ? " !" + todos : "")}")
            { ToolTipText = status + (stageviews.Length>0 ? $" · {stageviews.Length}项后续确认" : "") };
            navigation.ShowNodeToolTips = true;
            navigation.Nodes.Add(node); node.Tag = stage;
            foreach (WorkspaceRoute r in WorkspaceCatalog.Routes.Where(r => r.Stage == stage)) node.Nodes.Add(new TreeNode(r.Title) { Tag = r });
            // The follow-up entry uses the route key "future", which CreatePage maps to its
            // default page.
            if (stageviews.Length>0) node.Nodes.Add(new TreeNode("前置要求（" + stageviews.Length + "）") { Tag = new WorkspaceRoute(stage, "future", "前置要求") });
            // In the active stage the child whose key matches the current route is selected,
            // falling back to the stage node itself.
            if (stage == active) { node.Expand(); navigation.SelectedNode = node.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Tag is WorkspaceRoute r && r.Key == route) ?? node; }
        }
        }
        finally { rendering = false; }
    }

    /// <summary>
    /// Builds the current-task page from the presenter's choice; a saved pricing wizard step takes
    /// priority and shows the resume screen instead.
    /// </summary>
    public void ShowCurrent()
    {
        if (order is null) return;
        ClearPage();
        page = null; route = "current";
        WorkspaceChoice choice = presenter.Current(order);
        if (choice.RouteKey == "pricing" && PricingWizardForm.SavedStep(s, order) is { } savedStep)
        {
            ShowPricingResume(savedStep);
            return;
        }
        Navigation(choice.Stage);
        FlowLayoutPanel body = Body();
        body.Controls.Add(FlowUi.Label(s.Beta.Label(order) + s.Orders.Get(order).Number + " > " + WorkspaceCatalog.Stages[choice.Stage - 1], 10));
        body.Controls.Add(FlowUi.Label("现在建议做什么？", 12));
        body.Controls.Add(FlowUi.Label("当前任务：" + choice.Title, 20));
        BusinessOrder o = s.Orders.Get(order);
        body.Controls.Add(FlowUi.Label(string.Join("、", o.Items.Select(i => i.Name)) + " · " + o.Country, 10));
        FlowNode? last = s.Orders.Nodes(order).Where(n => n.CompletedUtc is not null && n.Status == NodeStatus.COMPLETE)
            .OrderByDescending(n => n.CompletedUtc).FirstOrDefault();
        if (last is not null) body.Controls.Add(FlowUi.Label("最近完成：" + last.Definition.Name, 10));
        body.Controls.Add(FlowUi.Label(choice.WaitingOnly ? "当前无需重复操作，收到回复后继续。" : choice.Why, 10));
        WaitingRecord[] waiting = s.Orders.Waiting(order).Where(w => w.EndedUtc is null).ToArray();
        if (waiting.Length != 0)
            body.Controls.Add(FlowUi.Label(presenter.HasSentWaiting(order)
                ? "已记录询问，正在等待回复；期间可以继续其他准备。"
                : "还有资料待确认；尚未记录发送的事项不会被当作已询问。", 10));
        FlowUi.Button(body, choice.WaitingOnly ? "查看等待事项"
            : waiting.Length != 0 ? "处理等待期间可继续的任务" : "继续当前任务", "workspacePrimary", () => Guard(() =>
        {
            if (choice.WaitingOnly)
            {
                if (choice.QuestionSetId is not null) ShowWaiting(s.SmartAssist.Questions(order).Single(x => x.Id == choice.QuestionSetId));
                else OpenTodos();
            }
            else if (choice.RouteKey == "reply" && choice.QuestionSetId is not null)
                OpenReply(s.SmartAssist.Questions(order).Single(q => q.Id == choice.QuestionSetId));
            else if (choice.FutureId is not null)
            {
                using FutureResolveForm f = new(s, s.Readiness.List(order).Single(x => x.Id == choice.FutureId));
                // RunEmbedded blocks until the form closes, so ShowCurrent then rebuilds the page
                // with the updated state.
                RunEmbedded(f); ShowCurrent();
            }
            else if (choice.TodoId is not null)
            {
                using TodoEditorForm f = new(s, s.Orders.Todos(order).Single(t => t.Id == choice.TodoId));
                RunEmbedded(f); ShowCurrent();
            }
            else OpenRoute(choice.RouteKey ?? WorkspaceCatalog.Routes.First(r => r.Stage == choice.Stage).Key);
        }));
        WorkspaceStyle.Primary(body.Controls.OfType<Button>().Single(b => b.Name=="workspacePrimary"));
        if (s.Documents.List(order).Length>0)
        {
            LinkLabel file = new() { Text = "打开本业务文件及历史版本", Name = "workspaceFiles", AutoSize = true };
            file.LinkClicked += (_, _) => { using QuotationFilesForm f = new(s, order!); RunEmbedded(f); };
            body.Controls.Add(file);
        }
        AddPreparation(body); Remember(); TaskHelp(choice.Stage, choice.Title);
    }

    /// <summary>
    /// Indexed by stage minus one for the ten stages and shown both on the stage page and in the
    /// assistant drawer.
    /// </summary>
    private static readonly string[] StagePurpose =
    {
        "弄清客户想买什么、卖到哪里、数量及必要规格。暂时不知道的资料可以先记录，再逐项询问。",
        "把客户需要的产品与厂家能提供的方案逐项核对；替代材料和标准包装需要客户确认。",
        "记录厂家价格和相关费用，明确币种、计价单位和费用范围，再检查能否正式报价。",
        "核对本版报价、预览报价单，明确生成正式文件后记录发送。",
        "记录客户反馈和新方案；每次报价保留独立版本，客户明确接受后才确认成交。",
        "根据已接受方案准备合同和付款资料，核对后生成正式文件。",
        "按成交条件安排采购或生产，核对样品、预付款及交付要求。",
        "记录验货依据、合格数量和实际包装；不把预估重量当实际称重。",
        "先确认包装、运费和装载方案，再按每批实际货物安排发运及报关；实际状态需明确确认。",
        "查看本单适用的文件及后续事项；现在不需要行动的项目由软件记住。"
    };

    /// <summary>
    /// Adds readiness items in three fixed categories; empty categories are skipped and the "later"
    /// group stays hidden until its checkbox is ticked.
    /// </summary>
    private void AddPreparation(Control p)
    {
        if (order is null) return;
        FutureView[] v = s.Readiness.Views(order);
        foreach (string category in new[]{"现在必须处理","建议现在准备","以后处理，软件已记住"})
        {
            FutureView[] items = v.Where(x => x.Category == category).ToArray(); if (items.Length==0) continue;
            FlowLayoutPanel group = new() { Name="workspaceFuture-"+category, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible=category!="以后处理，软件已记住"};
            if (category=="以后处理，软件已记住")
            {
                CheckBox toggle = new() { Text = "以后处理（" + items.Length + "）· 软件已记住", AutoSize = true };
                toggle.CheckedChanged += (_, _) => group.Visible = toggle.Checked;
                p.Controls.Add(toggle);
            }
            group.Controls.Add(FlowUi.Label(category + "（" + items.Length + "）", 10));
            foreach (FutureView item in items)
            {
                LinkLabel link = new() { Text = item.Status + " · " + item.Requirement.Definition.Title, AutoSize = true, MaximumSize = new(720,0) };
                link.LinkClicked += (_, _) => { using FutureResolveForm f = new(s,item.Requirement); RunEmbedded(f); ShowCurrent(); };
                group.Controls.Add(link);
            }
            p.Controls.Add(group);
        }
    }

    /// <summary>
    /// The order is restored from navigationOrder first, so a route can be opened from the home or
    /// inquiry views; without any order nothing happens.
    /// </summary>
    public void OpenRoute(string key)
    {
        if (DeferNavigation(() => OpenRoute(key))) return;
        RestoreBusinessContext();
        if (order is null) return;
        WorkspaceRoute r = WorkspaceCatalog.Routes.Single(x => x.Key == key);
        // The page is created before the current page is pushed and cleared, so a throwing
        // constructor, such as the documents page with no quote, leaves the current screen
        // untouched.
        Form next = CreatePage(key);
        // The previous page and its center controls are pushed together, so Back can restore the
        // whole screen.
        if (page is not null && !page.IsDisposed) back.Push((page, route, [.. center.Controls.Cast<Control>()]));
        ClearPage();
        page = next;
        route = key; Navigation(r.Stage);
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, RowCount = 3 };
        layout.RowStyles.Add(new(SizeType.AutoSize)); layout.RowStyles.Add(new(SizeType.Percent,100)); layout.RowStyles.Add(new(SizeType.AutoSize));
        center.Controls.Add(layout);
        FlowLayoutPanel banner = new() { AutoSize = true, Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        layout.Controls.Add(banner);
        banner.Controls.Add(FlowUi.Label(s.Beta.Label(order) + s.Orders.Get(order).Number + " > " + WorkspaceCatalog.Stages[r.Stage - 1] + " > " + r.Title, 10));
        banner.Controls.Add(FlowUi.Label("当前任务：" + r.Title, 16));
        FutureView[] early = s.Readiness.Views(order).Where(v => v.Category is "现在必须处理" or "建议现在准备").ToArray();
        if (early.Length>0)
        {
            LinkLabel requirement = new() { Name = "workspaceEarlyReminder", AutoSize = true, MaximumSize = new(750,0),
                Text = early[0].Category + "：" + early[0].Requirement.Definition.Title + (early.Length>1 ? $"（另有{early.Length-1}项）" : "") };
            // The early reminder always opens the first pending item; after it closes only the
            // tree is refreshed, not the page.
            requirement.LinkClicked += (_, _) => { using FutureResolveForm f = new(s, early[0].Requirement); RunEmbedded(f); Navigation(r.Stage); };
            banner.Controls.Add(requirement);
        }
        Panel contentHost = new() { Dock = DockStyle.Fill, AutoScroll = true };
        layout.Controls.Add(contentHost, 0, 1);
        WorkspaceAdapter.Embed(next, contentHost);
        // Drafts are restored after embedding and the input signature is taken afterwards, so a
        // restored draft is the baseline that SavePageDraft compares against.
        drafts.Restore(order, WorkspaceDrafts.Scope(key, next), next);
        initialInputs[next] = WorkspaceDrafts.Signature(next);
        FlowLayoutPanel actions = new() { AutoSize = true, Dock = DockStyle.Fill };
        layout.Controls.Add(actions, 0, 2);
        // The draft button is created hidden; saving is driven by the timer and by navigation.
        FlowUi.Button(actions, "保存草稿", "workspaceSaveDraft", SaveDraft).Visible = false;
        FlowUi.Button(actions, "返回原上下文", "workspaceBack", Back);
        if (next is EditorForm editor)
        {
            // The editor's own save button is hidden and mirrored by a continue button whose text
            // tracks it, with "保存" shown as "保存并继续"; pressing it goes through CompleteCurrent.
            editor.SaveButton.Visible = false;
            Button proceed = FlowUi.Button(actions, editor.SaveButton.Text=="保存" ? "保存并继续" : editor.SaveButton.Text, "workspaceContinue",
                () => Guard(CompleteCurrent));
            editor.SaveButton.TextChanged += (_, _) => proceed.Text = editor.SaveButton.Text=="保存" ? "保存并继续" : editor.SaveButton.Text;
            WorkspaceStyle.Primary(proceed);
        }
        // The close is ignored inside an embedded loop or after another page has replaced this
        // one; BeginInvoke lets the form finish closing before the next page is built.
        next.FormClosed += (_, _) => { if (!closing && embeddedDepth==0) BeginInvoke(() =>
        {
            if (closing || IsDisposed || Disposing || page != next) return;
            if (next.DialogResult == DialogResult.OK)
            {
                s.Readiness.Refresh(order);
                s.Orders.RefreshGuidance(order);
                drafts.Clear(order, WorkspaceDrafts.Scope(key, next));
                // A successful save clears the draft and blanks the resume route for this order.
                s.SaveState("workspace-resume:" + s.Auth.CurrentUser!.Id + ":" + order, "");
                status.Text = "✓ " + r.Title + "已保存。下一步将按当前业务状态检查。";
            }
            // After a successful save the flow moves on: needs to sourcing, matching or sourcing
            // to pricing, lines to pricing, and pricing to quotation only when the pricing page
            // was the wizard; any preparatory pricing form returns to pricing so PricingEntry can
            // pick the next step.
            if (next.DialogResult==DialogResult.OK && key=="needs") OpenRoute("sourcing");
            else if (next.DialogResult==DialogResult.OK && key is "matching" or "sourcing") OpenRoute("pricing");
            else if (next.DialogResult==DialogResult.OK && key=="pricing") OpenRoute(next is PricingWizardForm ? "quotation" : "pricing");
            else if (next.DialogResult==DialogResult.OK && key=="lines") OpenRoute("pricing");
            else ShowCurrent();
        }); };
        Remember(); TaskHelp(r.Stage, r.Title);
    }

    /// <summary>
    /// Maps a route key to its page; keys not listed, such as "future", open the follow-up center.
    /// </summary>
    private Form CreatePage(string key) => key switch
    {
        "lines" => new BusinessLinesForm(s, order!),
        "catalog" => new SupplierCatalogForm(s, order!),
        "customers" => new MasterListForm(s, "customer"),
        "products" => new MasterListForm(s, "product"),
        "suppliers" => new MasterListForm(s, "supplier"),
        "materials" => new MaterialHubForm(s, order!),
        "revisions" => new BaselineHubForm(s, order!),
        "needs" => new BeginnerRequirementForm(s, order!),
        "sourcing" => new BeginnerSourcingForm(s, order!),
        "matching" => new RequirementMatchingForm(s, order!, null, null, true),
        "order" => new OrderEditForm(s, s.Orders.Get(order!)),
        "specs" => new OrderSpecHubForm(s, order!),
        "quotation" => new GuidedQuotationForm(s, order!),
        "pricing" => PricingEntry(),
        "units" => new SimplePricingForm(s, order!),
        "negotiation" => new NegotiationForm(s, order!),
        "documents" => new DocumentHubForm(s, s.Baselines.Current(order!)?.Data.SourceQuoteId ?? s.Pricing.Quotes(order!).FirstOrDefault()?.Version.Id
            ?? throw new InvalidOperationException("先完成成交方案或报价，再准备合同。"), true),
        "purchase" => new CoreContractForm(s, order!),
        "payment" or "production" => new FulfillmentHubForm(s, order!),
        "inspection" => new InspectionHubForm(s, order!),
        "freight" => new FreightHubForm(s, order!),
        "loading" => new LoadingPlannerForm(s, order!),
        "shipment" => new ShipmentHubForm(s, order!),
        _ => new FutureCenterForm(s, order!)
    };

    /// <summary>
    /// An editor submits itself and its close then drives the next step through OpenRoute's
    /// FormClosed handler; other pages just refresh guidance and show the current task.
    /// </summary>
    public void CompleteCurrent()
    {
        if (order is null) return;
        SavePageDraft(false);
        if (page is EditorForm editor) editor.SubmitWorkspace();
        else { s.Readiness.Refresh(order); s.Orders.RefreshGuidance(order); ShowCurrent(); }
    }

    public void Back()
    {
        // Inside an embedded form, going back means closing it; RunEmbedded's finally block
        // restores the previous screen.
        if (embeddedDepth>0) { page?.Close(); return; }
        if (back.TryPop(out var entry))
        {
            ClearPage(); page = entry.Page; route = entry.Route;
            foreach (Control c in entry.Controls) { center.Controls.Add(c); c.Show(); }
            page.Show(); Navigation(RouteStage(route)); TaskHelp(RouteStage(route), page.Text); Remember();
        } else ShowCurrent();
    }

    /// <summary>
    /// Shows a form inside the center area and blocks by pumping messages until the form is closed
    /// or hidden, then restores the previous page, route, controls and drawer; nested calls raise
    /// embeddedDepth.
    /// </summary>
    public DialogResult RunEmbedded(Form form, Control? origin = null)
    {
        if (string.IsNullOrEmpty(form.Name)) form.Name = "context-" + WorkspaceAdapter.ContextKey(origin ?? page);
        if (form is GuidedReplyForm reply) reply.ProgressChanged += (_, _) => RefreshReplySurfaces(reply.Text);
        if (order is not null)
        {
                string snapshot = OrderService.Json(new
                {
                    Progress = SourcingProgress.Read(s, order), Todos = s.Orders.Todos(order),
                    Order = s.Orders.Get(order), Requirements = s.Matching.Requirements(order),
                    Prices = s.PricingExperience.SupplierPrices(order)
                });
                string from = page?.GetType().Name ?? route;
                string to = form.GetType().Name + ":" + form.Name;
                // Only guided resolution forms are stopped; other repeated moves are just logged.
                if (loopGuard.Repeated(from, to, snapshot) && form is GuidedResolutionForm)
                {
                    s.Log.Write("WARN", "Workspace无数据变化重复导航：" + order + " / " + from + " -> " + to);
                    throw new InvalidOperationException("这一步反复返回，但业务资料没有变化，已停止重复跳转。请从左侧“选择合适方案”核对已有厂家资料，或返回当前任务；无需重新发送原询价。诊断日志已记录。");
                }
                s.Log.Write("INFO", "Workspace导航：" + order + " / " + from + " -> " + to);
        }
        bool drawerVisible = drawer.Visible; Form? previousPage = page;
        string? previousRoute = route;
        Control[] previous = center.Controls.Cast<Control>().ToArray();
        foreach (Control c in previous) c.Hide();
        embeddedDepth++;
        navigation.Enabled=true;
        page = form;
        Panel owner = new() { Dock = DockStyle.Fill }; center.Controls.Add(owner); owner.BringToFront();
        FlowLayoutPanel banner = new() { Dock = DockStyle.Bottom, AutoSize = true }; owner.Controls.Add(banner);
        FlowUi.Button(banner, "保存草稿", "embeddedDraft", SaveDraft).Visible = false;
        FlowUi.Button(banner, "返回", "embeddedBack", form.Close);
        Panel content = new() { Dock = DockStyle.Fill }; owner.Controls.Add(content);
        Label bannerTitle = FlowUi.Label(form.Text, 16);
        bannerTitle.Dock = DockStyle.Top;
        bannerTitle.Padding = new(16, 10, 16, 4);
        owner.Controls.Add(bannerTitle);
        content.BringToFront();
        // A draft is kept when the form closes without OK, stored under the route active when it
        // opened.
        void KeepDraft(object? sender, FormClosingEventArgs e)
        {
            if (order is not null && form.DialogResult != DialogResult.OK)
                drafts.Save(order, WorkspaceDrafts.Scope(previousRoute, form), form);
        }
        form.FormClosing += KeepDraft;
        try
        {
            WorkspaceAdapter.Embed(form, content);
            if (order is not null)
            {
                drafts.Restore(order, WorkspaceDrafts.Scope(route, form), form);
                Navigation(presenter.Current(order).Stage);
            }
            // Sleeping 10 ms per pass keeps this loop from spinning at full CPU while it waits for
            // the form to close.
            while (!form.IsDisposed && form.Visible && !closing) { Application.DoEvents(); Thread.Sleep(10); }
            return form.DialogResult;
        }
        finally
        {
            if (order is not null && form.DialogResult == DialogResult.OK)
                drafts.Clear(order, WorkspaceDrafts.Scope(route, form));
            // The state restored here is the one saved before the form opened, even if navigation
            // changed it meanwhile; pending navigation is replayed below.
            owner.Controls.Remove(form); owner.Dispose(); page = previousPage; route = previousRoute!;
            foreach (Control c in previous) if (!c.IsDisposed) c.Show();
            embeddedDepth--;
            navigation.Enabled=true;
            drawer.Visible = drawerVisible;
            if (form is GuidedReplyForm && order is not null)
            {
                s.Communication.ReconcileReplies(order);
                Navigation(presenter.Current(order).Stage);
                TaskHelp(presenter.Current(order).Stage, previousPage?.Text ?? "继续当前任务");
            }
            // A saved supplier price queues the pricing route unless another navigation is already
            // waiting.
            if (form is SupplierPriceForm priceForm && priceForm.Saved is not null
                && form.DialogResult == DialogResult.OK && pendingNavigation is null)
            {
                status.Text = "✓ 厂家报价已保存。下一步：核算产品成本。";
                pendingNavigation = () => OpenRoute("pricing");
            }
            if (pendingNavigation is not null)
            {
                // With outer embedded forms still open, the next outer form is closed so each
                // level unwinds in turn; only the outermost level posts the stored action.
                if (embeddedDepth>0) page?.Close();
                else
                {
                    Action target=pendingNavigation; pendingNavigation=null;
                    BeginInvoke(() => { if (!closing && !IsDisposed && !Disposing) Guard(target); });
                }
            }
        }
    }
    private void Drawer(Form f)
    {
        // Replacing the drawer disposes the previous drawer page.
        drawerPage?.Dispose(); drawer.Controls.Clear(); drawerPage = f;
        Panel host = new() { Dock = DockStyle.Fill, AutoScroll = true };
        drawer.Controls.Add(host); WorkspaceAdapter.Embed(f, host);
        drawer.Width = Width < 1150 ? 270 : 320; drawer.Visible = true;
    }
    private void GlobalHelp()
    {
        Form f = new() { Text = "业务助手" }; UiAppearance.ApplyWindow(f);
        FlowLayoutPanel p = new() { Dock = DockStyle.Fill, AutoScroll=true, FlowDirection=FlowDirection.TopDown, WrapContents=false, Padding=new(12) }; f.Controls.Add(p);
        p.Controls.Add(FlowUi.Label("需要帮助？", 10));
        Label hint = FlowUi.Label("先打开一笔业务或记录新询盘，这里会显示对应的消息、等待和提醒。", 10);
        hint.MaximumSize = new(250, 0);
        p.Controls.Add(hint);
        FlowUi.Button(p, "帮助与已知限制", "assistantGlobalHelp", () => { using BetaHelpForm f = new(s); WorkspaceAdapter.ShowWorkspace(f, this); });
        Drawer(f);
    }
    /// <summary>
    /// Resolves a route's stage: catalog routes use their own stage, "stage-4" gives 4, and other
    /// keys fall back to the order's current stage or 1.
    /// </summary>
    private int RouteStage(string key)
    {
        WorkspaceRoute? r = WorkspaceCatalog.Routes.FirstOrDefault(r => r.Key == key);
        return r is not null ? r.Stage
            : key.StartsWith("stage-") && int.TryParse(key[6..], out int stage) ? stage
            : order is not null ? presenter.Current(order).Stage : 1;
    }

    /// <summary>
    /// Like OpenRoute but for a form built by the caller; the page and controls are pushed for
    /// Back, and a closed reply form moves on through the presenter's choice.
    /// </summary>
    private void OpenCentral(Form form, string key)
    {
        if (DeferNavigation(() => OpenCentral(form, key))) return;
        if (page is not null && !page.IsDisposed) back.Push((page, route, [.. center.Controls.Cast<Control>()]));
        if (form is GuidedReplyForm reply) reply.ProgressChanged += (_, _) => RefreshReplySurfaces(reply.Text);
        ClearPage();
        page = form;
        route = key;
        Panel host = new() { Dock = DockStyle.Fill };
        center.Controls.Add(host);
        WorkspaceAdapter.Embed(form, host);
        if (order is not null) drafts.Restore(order, WorkspaceDrafts.Scope(key, form), form);
        form.FormClosed += (_, _) => { if (!closing) BeginInvoke(() =>
        {
            if (!closing && !IsDisposed && !Disposing && page == form)
            {
                if (form is GuidedReplyForm && order is not null)
                {
                    s.Communication.ReconcileReplies(order);
                    WorkspaceChoice choice = presenter.Current(order);
                    if (choice.RouteKey is not null && choice.RouteKey!="reply" && !choice.WaitingOnly && choice.FutureId is null && choice.TodoId is null) OpenRoute(choice.RouteKey);
                    else ShowCurrent();
                } else Back();
            }
        }); };
        if (order is not null)
        {
            Navigation(RouteStage(key));
            TaskHelp(RouteStage(key), form.Text);
        }
    }
    /// <summary>
    /// Pricing always belongs to stage 3, so the tree and assistant are refreshed for that stage.
    /// </summary>
    internal void RefreshPricingSurfaces()
    {
        if (order is null || closing) return;
        Navigation(3);
        TaskHelp(3, "产品成本与报价");
    }
    /// <summary>
    /// step is zero-based: a saved step of 2 is shown as "第3/6步".
    /// </summary>
    private void ShowPricingResume(int step)
    {
        Navigation(3);
        // This local shadows the page field, which stays null as ShowCurrent set it.
        FlowLayoutPanel page = Body();
        page.Controls.Add(FlowUi.Label("继续上次的成本核算", 20));
        page.Controls.Add(FlowUi.Label($"已保存到第{step+1}/6步，费用的预估和待确认状态均已保留。", 10));
        WorkspaceStyle.Primary(FlowUi.Button(page, $"继续第{step+1}步", "resumeSavedPricing", () => OpenRoute("pricing")));
        AddPreparation(page);
        Remember(); TaskHelp(3, "继续成本核算");
    }
    private void RefreshReplySurfaces(string title)
    {
        if (order is null || closing) return;
        WorkspaceChoice choice = presenter.Current(order);
        Navigation(choice.Stage);
        TaskHelp(choice.Stage, title);
    }
    public void OpenAssist()
    {
        if (order is null) throw new InvalidOperationException("请先打开业务。");
        OpenCentral(new GuidedReplyForm(s, order), "message");
    }
    /// <summary>
    /// The question must belong to the open order so that a reply is never recorded against another
    /// order.
    /// </summary>
    public void OpenReply(QuestionSet question)
    {
        if (order is null || question.OrderId != order) throw new InvalidOperationException("请返回对应业务后再处理回复。");
        OpenCentral(new GuidedReplyForm(s, order, question.Role, question.Contact, question.Id), "reply");
    }
    public void OpenTodos() => OpenCentral(new GuidedTodosForm(s, order), "todos");

}
