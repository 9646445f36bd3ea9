namespace TradeAssistant.Desktop;
using System.Windows.Forms;
using TradeAssistant.Core;

/// <summary>把各项功能整理成业务人员的“当前阶段 → 当前事项”。</summary>
public sealed record WorkspaceChoice(int Stage, string Title, string Why, string? NodeId = null, string? FutureId = null, string? TodoId = null, bool WaitingOnly = false, string? RouteKey = null, string? QuestionSetId = null);
public static class WorkspaceCatalog
{
    /// <summary>
    /// Stage numbers are 1-based, so stage n is named by Stages[n - 1], as done when building the
    /// fallback reason.
    /// </summary>
    public static readonly string[] Stages = { "客户要什么", "找厂家", "算清价格", "给客户报价", "客户谈价与成交", "合同与收款", "采购与生产", "验货与包装", "物流、发货与报关", "后续业务" };
    /// <summary>
    /// The first field is the stage. Every stage from 1 to 10 has at least one route, and the first
    /// route listed for a stage is its default.
    /// </summary>
    public static readonly WorkspaceRoute[] Routes =
    {
        new(1, "needs", "款式或要求"), new(1, "lines", "本次产品 / 型号"),
        new(1, "customers", "选择客户"), new(1, "order", "数量与国家"), new(2, "sourcing", "选择厂家并询价"), new(2, "catalog", "厂家产品资料库"), new(2, "matching", "选择合适方案"),
        new(2, "specs", "确认产品规格"), new(2, "products", "选择已有产品"),
        new(2, "suppliers", "联系厂家"), new(2, "materials", "准备询问资料"), new(3, "pricing", "产品成本与报价"), new(3, "units", "确认怎样计价"),
        new(4, "quotation", "确认并预览报价单"), new(5, "negotiation", "处理客户反馈"),
        new(5, "revisions", "确认成交条件变更"), new(6, "documents", "准备销售合同 / PI"),
        new(6, "purchase", "准备采购合同"), new(6, "payment", "确认样品与款项"),
        new(7, "production", "安排采购与生产"), new(8, "inspection", "验货并确认包装"),
        new(9, "freight", "询运费"), new(9, "loading", "确认装柜方案"),
        new(9, "shipment", "安排本批发货与报关"), new(10, "future", "准备后续文件")
    };
    /// <summary>
    /// Any node id not listed maps to 10; for example "requirements" gives 2 and "goods_ready"
    /// gives 7.
    /// </summary>
    public static int StageOf(string node) => node switch
    {
        "needs" or "contact" => 1,
        "requirements" => 2,
        "pricing_ready" => 3,
        "confirmation_ready" => 6,
        "goods_ready" => 7,
        "shipping_ready" => 9,
        _ => 10
    };
    /// <summary>
    /// Ids starting with "TAX" (any case) always give 10. Otherwise the result is never below 5;
    /// for example, LatestNode "needs" gives Max(5, 1) = 5.
    /// </summary>
    public static int FutureStage(FutureRequirement r) =>
        r.Definition.Id.StartsWith("TAX", StringComparison.OrdinalIgnoreCase) ? 10 : Math.Max(5, StageOf(r.Definition.LatestNode));
}
public sealed class WorkspacePresenter(AppSession s)
{
    /// <summary>
    /// Returns true as soon as any question set for the order has progress marked Waiting.
    /// </summary>
    public bool HasSentWaiting(string id)
    {
        s.Orders.Todos(id);
        return s.SmartAssist.Questions(id).Any(q => s.Communication.Progress(id, q.Id).Waiting);
    }
    public WorkspaceChoice Current(string id)
    {
        // Only the first readiness view in the "must handle now" category is used, and it wins
        // over everything else.
        var current = s.Readiness.Views(id).FirstOrDefault(v => v.Category == "现在必须处理");
        if (current != null) return new WorkspaceChoice(WorkspaceCatalog.FutureStage(current.Requirement), current.Requirement.Definition.Title, current.Requirement.Definition.Why, FutureId: current.Requirement.Id);
        var blocking = s.Orders.Todos(id).Where(t => t.Status is not TodoStatus.Complete and not TodoStatus.Cancelled && s.Orders.TodoCategory(t) == "有问题").OrderByDescending(t => t.Blocking).ThenBy(t => t.Deadline).FirstOrDefault();
        if (blocking != null) return new WorkspaceChoice(WorkspaceCatalog.StageOf(blocking.NodeId), blocking.Title, blocking.Description, TodoId: blocking.Id);
        // The saved step is zero-based, so a saved step of 2 is shown as 3/6.
        if (PricingWizardForm.SavedStep(s, id) is int pricingStep) return new WorkspaceChoice(3, $"继续成本核算第{pricingStep + 1}/6步", "草稿和待确认费用均已保留；继续核算不代表正式报价已通过检查。", RouteKey: "pricing");
        var recommended = s.Orders.Recommend(id);
        // The pattern only matches a non-null Node, so the dereferences on this line are safe to
        // read.
        if (recommended.Node?.Status is NodeStatus.BLOCKED or NodeStatus.WAITING) return new WorkspaceChoice(WorkspaceCatalog.StageOf(recommended.Node.Definition.NodeId), recommended.Node.Definition.Name, recommended.Message, recommended.Node.Definition.NodeId);
        // With no recommended node the stage starts at 10; the chain below can only raise it,
        // never lower it.
        int stage = recommended.Node == null ? 10 : WorkspaceCatalog.StageOf(recommended.Node.Definition.NodeId);
        // 后续动作是强约束：业务已成交后，不能因为 NodeId 没同步就退回报价界面。
        if (s.Shipments.List(id).Count() > 0) stage = Math.Max(stage, 9);
        else if (s.Inspection.Cargo(id).Length > 0) stage = Math.Max(stage, HasCompletedEvidence(id, 8) ? 9 : 8);
        else if (s.Inspection.Inspections(id).Length > 0) stage = Math.Max(stage, 8);
        else if (s.Fulfillment.Tasks(id).Length > 0) stage = Math.Max(stage, 7);
        else if (s.Baselines.Current(id) != null) stage = Math.Max(stage, 6);
        else if (s.Pricing.Quotes(id).Any(q => q.Status is QuoteStatus.ACCEPTED)) stage = Math.Max(stage, 5);
        else if (s.Pricing.Quotes(id).Any()) stage = Math.Max(stage, 4);
        else if (s.Matching.Offers(id).Length > 0) stage = Math.Max(stage, s.Matching.Offers(id).Any(o => o.PriceId != null) ? 3 : 2);
        // This only lifts stage 1 to 2, when saved state marks needs complete or when requirements
        // exist.
        if (stage == 1 && (s.ReadState("beginner-needs-complete:" + id) == "yes" || s.Matching.Requirements(id).Length > 0)) stage = 2; // 客户要求/样图和选客户不因打开界面而□标或漏进度
        if (stage == 1 && s.SmartAssist.Questions(id).Any(q => q.Role == MessageRole.Customer && s.Communication.Progress(id, q.Id).Received))
            stage = 2; // 客户补充的回复也属于客户要求；不能因为没有厂家而退呼“材料必须先向你询问”
        var waiting = s.SmartAssist.Questions(id).FirstOrDefault(q => s.Communication.Progress(id, q.Id).Waiting);
        // Replies waiting for review are surfaced only while the stage is 1 or 2.
        if (stage <= 2)
        {
            // Takes the first reply to review across all question sets.
            var replyReady = s.SmartAssist.Questions(id).Select(q => s.Communication.Progress(id, q.Id)).SelectMany(p => p.ToReview).FirstOrDefault();
            if (replyReady != null)
            {
                var reviewQuestion = s.SmartAssist.Analysis(replyReady.AnalysisId).Context.PreviousQuestions;
                // A customer reply always puts the user in stage 2; any other reply keeps the
                // current stage.
                return new WorkspaceChoice(reviewQuestion.Role == MessageRole.Customer ? 2 : stage, "核对" + reviewQuestion.Contact + "的回复", "对方已回复，请核对可以采用的资料；尚未回答的问题继续保留。", RouteKey: "reply", QuestionSetId: reviewQuestion.Id);
            }
        }
        // 只有最近一次询问仍在等待时才优先要求等待；回复后必须继续进入打包/采购动作。
        if (waiting != null && stage <= 2)
        {
            // This is the union of item ids from every waiting set; sets with null ItemIds add
            // nothing.
            var waitingItems = s.SmartAssist.Questions(id).Where(q => s.Communication.Progress(id, q.Id).Waiting).SelectMany(q => q.ItemIds ?? []).ToHashSet();
            // If the waiting set is item-scoped and some order item is outside every waiting set,
            // the user is sent to the product lines instead of a pure wait.
            if (waiting.ItemIds != null && s.Orders.Get(id).Items.Any(i => !waitingItems.Contains(i.Id))) return new WorkspaceChoice(2, "等待期间，继续准备其他产品", "部分产品正在等待回复；其他型号仍可以选择厂家、整理方案或准备报价。", RouteKey: "lines");
            return new WorkspaceChoice(waiting.Role == MessageRole.Customer ? 2 : stage, "正在等待" + waiting.Contact + "回复", "已发送：" + string.Join("、", waiting.Questions.Select(q => q.Text)), WaitingOnly: true, QuestionSetId: waiting.Id);
        }
        // 收到厂家报价且未催问时，下一步明确进入对比已询问过的材料；已有资料不能被卡片迷宫替代。
        if (stage == 2) { var p = SourcingProgress.Read(s, id); if (p.Offers.Length > 0 || p.Reply != null) return new WorkspaceChoice(2, p.Title, "已收到的询价不再重复发送；请核对厂家方案，缺少的报价条件在对应项目中补齐。", RouteKey: p.Route); }
        // A waiting record with no EndedUtc counts as still open.
        var openWaiting = s.Orders.Waiting(id).FirstOrDefault(w => w.EndedUtc == null);
        // This applies only when there is no recommended node, so a recommended node always takes
        // precedence over an open waiting record.
        if (recommended.Node == null && openWaiting != null) return new WorkspaceChoice(stage, HasSentWaiting(id) ? "正在等待对方回复" : "还有资料待确认", openWaiting.Reason + (HasSentWaiting(id) ? "\n已记录询问，等待期间可以继续其他准备。" : "\n请先查看已有资料；需要询问时，确认已发送后才开始等待回复。"), WaitingOnly: true);
        // The node's message is used only when its stage equals the derived stage; otherwise a
        // generic text naming the stage is built.
        string reason = recommended.Node is { } n && WorkspaceCatalog.StageOf(n.Definition.NodeId) == stage ? recommended.Message : $"这笔业务已有相关确认记录，请继续核对{WorkspaceCatalog.Stages[stage - 1]}；历史记录保留。";
        // The resume key is stored per user and per order.
        string userKey = s.Auth.CurrentUser.Id, resume = s.ReadState($"workspace-resume:{userKey}:{id}");
        // The remembered route is used only if it belongs to this stage; otherwise the stage's
        // first route is used.
        var route = WorkspaceCatalog.Routes.FirstOrDefault(r => r.Stage == stage && r.Key == resume) ?? WorkspaceCatalog.Routes.First(r => r.Stage == stage);
        return new WorkspaceChoice(stage, route.Title, reason, recommended.Node?.Definition.NodeId, RouteKey: route.Key);
    }
    /// <summary>保存的供货或验货清单并不等于当前阶段已完成；只有证据齐备才跳到发货。</summary>
    public bool HasCompletedEvidence(string id, int stage) => stage switch
    {
        >= 1 and <= 5 => s.Baselines.Current(id) != null,
        7 => s.Fulfillment.Tasks(id).Any(t => t.Status == SupplyStatus.Complete) && s.Fulfillment.Tasks(id).All(t => t.Status is SupplyStatus.Complete or SupplyStatus.Superseded),
        8 => s.Inspection.Cargo(id).Length > 0 && s.Inspection.ShippingBlock(id) == null,
        _ => false
    };
}
