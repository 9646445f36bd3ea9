/*
 * Declares the workspace window's shared state and the pages that pick the pricing step, fill the
 * assistant drawer, record a new inquiry, show a stage and show a wait. The fields hold the open
 * order, route and page, the back stack, draft baselines and the nesting and closing flags that
 * the navigation methods read and update. PricingEntry chooses which pricing form OpenRoute embeds
 * for the "pricing" key. ShowInquiry works without an order and saves its draft under the
 * "new-inquiry" key.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed partial class MainWorkspace : Form
{
    private readonly AppSession s;
    private readonly WorkspacePresenter presenter;
    private readonly WorkspaceDrafts drafts;
    private readonly WorkspaceLoopGuard loopGuard = new();
    private readonly TreeView navigation = new() { Name = "workspaceNavigation", Dock = DockStyle.Fill, HideSelection = false, FullRowSelect = true };
    private readonly Panel center = new() { Dock = DockStyle.Fill, AutoScroll = true, Name = "workspaceCenter" };
    private readonly Panel drawer = new() { Dock = DockStyle.Right, Width = 510, Visible = false, AutoScroll = true, Name = "workspaceDrawer" };
    private readonly Label location = FlowUi.Label("今天该做什么", 10);
    private readonly Label status = FlowUi.Label("", 10);
    private readonly Label title = FlowUi.Label("当前任务", 18);
    private readonly TableLayoutPanel columns = new() { Dock = DockStyle.Fill, ColumnCount = 2 };
    /// <summary>
    /// The input signature of each route page when it opened, used by SavePageDraft to tell whether
    /// the user changed anything.
    /// </summary>
    private readonly Dictionary<Form, string> initialInputs = new();
    /// <summary>
    /// Each entry holds a hidden page, its route and the center controls detached with it, restored
    /// together by Back.
    /// </summary>
    private readonly Stack<(Form Page, string Route, Control[] Controls)> back = new();
    /// <summary>
    /// Autosaves the open page every 1.5 seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer draftTimer = new() { Interval = 1500 };
    private Form? page;
    private Form? drawerPage;
    private string? order;
    /// <summary>
    /// The last order used, kept when Home or ShowInquiry leave it, so routes can be reopened.
    /// </summary>
    private string? navigationOrder;
    private string route = "home";
    /// <summary>
    /// Number of RunEmbedded loops now running; above zero, navigation is deferred.
    /// </summary>
    private int embeddedDepth;
    private bool closing, rendering;
    private Action? pendingNavigation;

    private void ShowWaiting(QuestionSet question)
    {
        if (order is null || question.OrderId != order) throw new InvalidOperationException("请返回对应业务查看询问记录。");
        // A question that already has its reply goes straight to the current task instead of the
        // waiting page.
        if (s.Communication.Progress(order, question.Id).Received) { ShowCurrent(); return; }
        if (page is not null && !page.IsDisposed) back.Push((page, route, [.. center.Controls.Cast<Control>()]));
        ClearPage();
        page = null;
        route = "waiting";
        Control b = Body();
        b.Controls.Add(FlowUi.Label("正在等待" + question.Contact + "回复", 20));
        b.Controls.Add(FlowUi.Label("已询问：" + string.Join("、", question.Questions.Select(x => x.Text)), 10));
        b.Controls.Add(FlowUi.Label("当前无需重复发送。收到这次询问的回复后再继续。", 10));
        WorkspaceStyle.Primary(FlowUi.Button(b, question.Contact + "回复了", "waitingReply", () => OpenReply(question)));
        TaskHelp(WorkspaceCatalog.StageOf(question.NodeId), "等待回复");
    }

    /// <summary>
    /// Checks run in order and the first missing piece decides the form: a multi-item order with no
    /// line selection, then a selected item with neither a product nor a scoped supplier price,
    /// then a unit missing from the catalog after normalization, then an order changed since the
    /// last pricing sync; only then the wizard opens. A three-item order with no selection always
    /// gets the selection form first.
    /// </summary>
    private Form PricingEntry()
    {
        BusinessOrder o = s.Orders.Get(order!);
        string[]? selected = s.Pricing.Workspace(o.Id).Input.SelectedItemIds;
        if (o.Items.Length > 1 && selected is null) return new QuotationLineSelectionForm(s, o.Id);
        OrderItem[] selectedItems = o.Items.Where(i => selected is null || selected.Contains(i.Id)).ToArray();
        var recorded = s.PricingExperience.SupplierPrices(o.Id);
        OrderItem? needsSource = selectedItems.FirstOrDefault(i => i.ProductId is null
            && !recorded.Any(p => p.ItemId == i.Id && p.Scope is not null));
        if (needsSource is not null) return new GuidedProductForm(s, o.Id, needsSource.Id);
        OrderItem? needsUnit = selectedItems.FirstOrDefault(i =>
            !s.Pricing.Catalog().Units.Any(u => u.Code == PricingService.NormalizeUnit(i.Unit)));
        if (needsUnit is not null) return new GuidedQuantityUnitForm(s, o.Id, needsUnit.Id);
        if (s.Pricing.Workspace(o.Id).OrderFingerprint != PricingService.Fingerprint(o))
            return new GuidedPricingSyncForm(s, o.Id);
        return new PricingWizardForm(s, o.Id);
    }

    /// <summary>
    /// Replaces the drawer with an assistant for this task and stage, wiring its actions back to
    /// the workspace; without an order nothing changes.
    /// </summary>
    private void TaskHelp(int stage, string task)
    {
        if (order is null) return;
        Drawer(new WorkspaceAssistantForm(s, order, task, StagePurpose[stage - 1],
            OpenAssist, OpenReply, OpenTodos,
            () => { using BetaHelpForm f = new(s); WorkspaceAdapter.ShowWorkspace(f, this); }));
        drawer.Width = Width < 1150 ? 270 : 320;
    }

    /// <summary>
    /// Starts a new inquiry without an order: the tree is emptied, the general helper shown, and
    /// the draft stored under "new-inquiry".
    /// </summary>
    public void ShowInquiry()
    {
        if (DeferNavigation(ShowInquiry)) return;
        navigationOrder = order ?? navigationOrder;
        ResetContext();
        ClearPage();
        order = null; route = "inquiry";
        navigation.Nodes.Clear(); GlobalHelp();
        Panel layout = new() { Dock = DockStyle.Fill };
        center.Controls.Add(layout);
        FlowLayoutPanel actions = new() { Dock = DockStyle.Bottom, AutoSize = true };
        layout.Controls.Add(actions);
        FlowUi.Button(actions, "保存草稿", "workspaceSaveDraft", SaveDraft).Visible = false;
        FlowUi.Button(actions, "返回首页", "inquiryHome", Home);
        Panel contentHost = new() { Dock = DockStyle.Fill };
        layout.Controls.Add(contentHost);
        contentHost.BringToFront();
        GuidedInquiryForm form = new(s);
        page = form;
        WorkspaceAdapter.Embed(form, contentHost);
        drafts.Restore("new-inquiry", WorkspaceDrafts.Scope(route, form), form);
        form.FormClosed += (_, _) => { if (!closing) BeginInvoke(() =>
        {
            if (page != form) return;
            BusinessOrder? created = form.CreatedOrder;
            // A created order clears the inquiry draft and opens the new order at the needs route;
            // closing without one returns home.
            if (created is not null) { drafts.Clear("new-inquiry", WorkspaceDrafts.Scope("inquiry", form)); OpenOrder(created.Id); OpenRoute("needs"); }
            else Home();
        }); };
    }
    public void ShowStage(int stage)
    {
        if (DeferNavigation(() => ShowStage(stage))) return;
        RestoreBusinessContext();
        if (order is null) return;
        // Checked after the order test, so with no order an out-of-range stage is ignored rather
        // than rejected.
        if (stage is < 1 or > 10) throw new ArgumentOutOfRangeException(nameof(stage));
        if (page is not null && !page.IsDisposed) back.Push((page, route, [.. center.Controls.Cast<Control>()]));
        ClearPage();
        page = null; route = "stage-" + stage; Navigation(stage);
        FlowLayoutPanel b = Body();
        b.Controls.Add(FlowUi.Label((s.Beta.IsTest(order) ? "TEST · " : "") + s.Orders.Get(order).Number + " > " + WorkspaceCatalog.Stages[stage - 1], 10));
        b.Controls.Add(FlowUi.Label(WorkspaceCatalog.Stages[stage - 1], 20));
        b.Controls.Add(FlowUi.Label(StagePurpose[stage - 1], 10));
        BusinessOrder current = s.Orders.Get(order);
        b.Controls.Add(FlowUi.Label("当前已有：" + string.Join("、", current.Items.Select(i => i.Name)) + " / " + current.Country, 10));
        WorkspaceChoice c = presenter.Current(order);
        WorkspaceRoute[] stageRoutes = WorkspaceCatalog.Routes.Where(r => r.Stage == stage).ToArray();
        b.Controls.Add(FlowUi.Label(stage > c.Stage ? "你可以提前查看和准备。本页不会自动完成任何任务，正式操作仍需满足业务条件。" : "请先处理本阶段最重要的一步，其余资料按需查看。", 10));
        string? remembered = s.ReadState("workspace-resume:" + s.Auth.CurrentUser!.Id + ":" + order);
        // For the current stage the recommended route is offered; for other stages the remembered
        // resume route, falling back to the stage's first route.
        WorkspaceRoute target = stageRoutes.FirstOrDefault(r => r.Key == (c.Stage == stage ? c.RouteKey : remembered))
            ?? stageRoutes[0];
        WorkspaceStyle.Primary(FlowUi.Button(b, "继续：" + target.Title, "guidedStageContinue", () => OpenRoute(target.Key)));
        FlowLayoutPanel more = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false };
        // Every other route of the stage is listed behind a checkbox, and the checkbox appears
        // only when there is at least one.
        foreach (WorkspaceRoute r in stageRoutes.Where(r => r.Key != target.Key))
        {
            LinkLabel l = new() { Text = r.Title, AutoSize = true };
            Action open = () => Guard(() => OpenRoute(r.Key));
            l.LinkClicked += (_, _) => open(); more.Controls.Add(l);
        }
        if (more.Controls.Count > 0)
        {
            CheckBox toggle = new() { Text = "查看本阶段其他资料", AutoSize = true };
            toggle.CheckedChanged += (_, _) => more.Visible = toggle.Checked;
            b.Controls.Add(toggle); b.Controls.Add(more);
        }
        AddPreparation(b);
        LinkLabel returnLink = new() { AutoSize = true, Text = "返回当前任务", Name = "guidedReturnCurrent" };
        returnLink.LinkClicked += (_, _) => Back();
        b.Controls.Add(returnLink);
        TaskHelp(stage, WorkspaceCatalog.Stages[stage - 1]); Remember();
    }
}
