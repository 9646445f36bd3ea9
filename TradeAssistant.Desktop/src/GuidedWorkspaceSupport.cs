/*
 * Builds the guided-workflow UI for one order: a panel that explains a workflow step, a form that
 * records missing information as a pending item, editors for existing and new to-dos, and a router
 * that opens a node's task or the order overview. Each form reads guide text, the responsibility
 * list and the nodes from s.Orders. Each editor form saves through one s.Orders call in its Commit
 * delegate. Selections are mapped back to ids by index, so each id array must stay in the same
 * order as the names shown in its list. The unknown-information form reuses GuidancePanel.AddCopy.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

/// <summary>
/// The step's explanation and reason are always visible. Everything else sits in a hidden details
/// panel that the user opens with a toggle button.
/// </summary>
public sealed class GuidancePanel : FlowLayoutPanel
{
    public GuidancePanel(AppSession s, string orderId, string nodeId)
    {
        Name = "guidancePanel";
        AutoSize = true;
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        // A height of 0 means no height limit, so the panel grows with its content while the width
        // is capped at 690.
        MaximumSize = new System.Drawing.Size(690, 0);
        var guide = s.Orders.Guide(orderId, nodeId);
        var pack = s.Orders.Guidance(orderId);
        Controls.Add(FlowUi.Label("这一步做什么：" + guide.Explanation));
        Controls.Add(FlowUi.Label("为什么：" + guide.Why));
        var details = new FlowLayoutPanel { Name = "guideDetails", AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false, MaximumSize = new System.Drawing.Size(675, 0) };
        // The button is added before details, so it shows above the panel it toggles. The lambda
        // flips the captured panel's visibility on each click.
        FlowUi.Button(this, "查看详细说明", "toggleGuide", () => details.Visible = !details.Visible);
        Controls.Add(details);
        // When the guide's responsibility or latest node is not found in the pack or the order, a
        // fixed fallback text is shown instead of failing. guide.Details is appended last with no
        // prefix.
        foreach (var text in new[] { "需要准备：" + guide.Prepare, "怎么操作：" + guide.How, "不知道怎么办：" + guide.UnknownHelp, "通常找谁：" + (pack.Responsibilities.FirstOrDefault(r => r.Id == guide.ResponsibilityId)?.Name ?? "公司内部"), "最晚确认：" + (s.Orders.Nodes(orderId).FirstOrDefault(n => n.Definition.NodeId == guide.LatestNode)?.Definition.Name ?? "向公司内部确认"), "常见错误：" + guide.CommonMistakes, "完成以后：" + guide.Impact, guide.Details })
            details.Controls.Add(FlowUi.Label(text));
        AddCopy(details, "中文询问参考", guide.ChineseQuestion, "copyChinese");
        AddCopy(details, "英文询问参考", guide.EnglishQuestion, "copyEnglish");
        // Only terms whose Id appears in guide.TermIds are shown, in the order they appear in the
        // pack.
        foreach (var term in pack.Terms.Where(t => guide.TermIds.Contains(t.Id))) details.Controls.Add(FlowUi.Label(term.Display + "\n" + term.Explanation));
        details.Controls.Add(FlowUi.Label($"内容版本 {guide.Source.ContentVersion} · {guide.Source.SourceReference}"));
    }
    internal static void AddCopy(Control parent, string title, string text, string name)
    {
        // An empty text adds neither the label nor its copy button, so guides with no question
        // simply omit that block.
        if (text.Length == 0) return;
        parent.Controls.Add(FlowUi.Label(title + "\n" + text));
        FlowUi.Button(parent, "复制" + title, name, () => Clipboard.SetText(text));
    }

}

public sealed class UnknownInformationForm : EditorForm
{
    public UnknownInformationForm(AppSession s, string orderId, string nodeId) : base("我暂时不知道", "不知道不是错误。选择要确认的资料，软件会保留待办；没有日期就不填写日期。")
    {
        var guide = s.Orders.Guide(orderId, nodeId);
        var pack = s.Orders.Guidance(orderId);
        var node = s.Orders.Nodes(orderId).Single(n => n.Definition.NodeId == nodeId);
        Field("为什么需要", FlowUi.Label(guide.Why));
        Field("怎么问 / 找谁", FlowUi.Label(guide.UnknownHelp));
        // Merges the guide's fields with the node's required data and drops duplicates. An empty
        // result falls back to PendingNotes, so keys[0] and every field index stay valid.
        var keys = guide.Fields.Concat(node.Definition.RequiredData).Distinct().ToArray(); if (keys.Length == 0) keys = ["PendingNotes"];
        var field = Choice("不知道哪项", "unknownField", keys.Select(FlowLabels.Field).ToArray(), FlowLabels.Field(keys[0]));
        var who = Choice("通常向谁确认", "responsibility", pack.Responsibilities.Select(r => r.Name).ToArray(), pack.Responsibilities.First(r => r.Id == guide.ResponsibilityId).Name);
        var status = Choice("现在的情况", "unknownStatus", ["暂时不知道，先记待办", "等客户确认", "等供应商确认", "等官方核实", "等公司内部确认"], "暂时不知道，先记待办");
        // Index 0 ("don't know yet") leaves the chosen person alone. Any other status moves the
        // person to the matching responsibility id by position. For example, index 2 (waiting for
        // supplier) selects the name of "supplier".
        status.SelectedIndexChanged += (_, _) => { if (status.SelectedIndex > 0) who.SelectedItem = pack.Responsibilities.First(r => r.Id == new[] { "other", "customer", "supplier", "official", "internal" }[status.SelectedIndex]).Name; };
        // Nodes are sorted by stage so the latest-node list reads in workflow order. Commit
        // indexes this same sorted array. The default is the guide's latest node, or the current
        // node if that one is not found.
        var nodes = s.Orders.Nodes(orderId).OrderBy(n => n.Definition.Stage).ToArray();
        var latest = Choice("最晚到哪一步要知道", "latestNode", nodes.Select(n => n.Definition.Name).ToArray(), nodes.FirstOrDefault(n => n.Definition.NodeId == guide.LatestNode)?.Definition.Name ?? node.Definition.Name);
        var block = new CheckBox { Name = "blockAtDeadline", Text = "到这一步仍未确认时，阻止继续", AutoSize = true }; Field("到时怎么办", block);
        var examples = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false }; Field("询问参考", examples);
        GuidancePanel.AddCopy(examples, "中文参考", guide.ChineseQuestion, "copyChinese"); GuidancePanel.AddCopy(examples, "英文参考", guide.EnglishQuestion, "copyEnglish");
        SaveButton.Text = "标记为待确认";
        // Each index is mapped back through an array in list order: the field to keys, the status
        // to the InformationStatus array matching the five labels, the person to
        // pack.Responsibilities, and the node to the sorted nodes. The to-do title is "确认" plus
        // the field's label.
        Commit = () => s.Orders.MarkUnknown(orderId, nodeId, keys[field.SelectedIndex], "确认" + FlowLabels.Field(keys[field.SelectedIndex]), new[] { InformationStatus.UNKNOWN, InformationStatus.CUSTOMER_PENDING, InformationStatus.SUPPLIER_PENDING, InformationStatus.OFFICIAL_CHECK, InformationStatus.INTERNAL_PENDING }[status.SelectedIndex], pack.Responsibilities[who.SelectedIndex].Id, nodes[latest.SelectedIndex].Definition.NodeId, block.Checked, false);
    }
}

public sealed class TodoEditorForm : EditorForm
{
    public TodoEditorForm(AppSession s, GuidedTodo t) : base("待办详情", t.Title + "：" + t.Description)
    {
        var order = s.Orders.Get(t.OrderId); var nodes = s.Orders.Nodes(t.OrderId); var pack = s.Orders.Guidance(t.OrderId);
        Field("确认对象", FlowUi.Label(pack.Responsibilities.FirstOrDefault(r => r.Id == t.ResponsibilityId)?.Name ?? t.ResponsibilityId));
        Field("当前情况", FlowUi.Label(GuidedUi.Status(t) + (t.NeedsRecheck ? " · 需要重新检查" : "")));
        Field("最晚流程节点", FlowUi.Label(nodes.FirstOrDefault(n => n.Definition.NodeId == t.LatestNode)?.Definition.Name ?? "未指定"));
        // WaitingSinceUtc is stored as text. It is parsed and converted to local time for display.
        Field("开始等待", FlowUi.Label(t.WaitingSinceUtc == null ? "没有等待" : DateTime.Parse(t.WaitingSinceUtc).ToLocalTime().ToString("yyyy-MM-dd HH:mm")));
        var suggested = DateInput("建议处理日期", "suggestedDate", t.SuggestedDate);
        var deadline = DateInput("最晚日期", "deadline", t.Deadline);
        var follow = DateInput("计划跟进日期", "followUpDate", t.FollowUpDate);
        var advance = Input("提前提醒天数", "advanceDays", t.AdvanceDays.ToString(), false, false);
        Field("负责人", FlowUi.Label(t.OwnerId == s.Auth.CurrentUser?.Id ? "我（" + s.Auth.CurrentUser.Username + "）" : "其他本地用户"));
        var help = new FlowLayoutPanel { AutoSize = true }; Field("处理资料", help);
        // Keys covered by the main order editor open OrderEditForm, and any other key opens a
        // single-field editor. The order is fetched again so the editor gets current data. An OK
        // result closes this form with OK as well.
        if (t.FieldKey != null) FlowUi.Button(help, "填写 / 确认原资料", "confirmInformation", () => { using Form f = t.FieldKey is "Products" or "Quantity" or "Country" or "Unit" or "Customer" or "Progress" ? new OrderEditForm(s, s.Orders.Get(order.Id)) : new OrderFieldForm(s, s.Orders.Get(order.Id), t.FieldKey); if (WorkspaceAdapter.ShowWorkspace(f, this) == DialogResult.OK) { DialogResult = DialogResult.OK; Close(); } });
        // The SourceKey prefix decides which workspace to resume. The text after the prefix is
        // passed on as that workspace's id.
        if (t.SourceKey.StartsWith("communication:")) FlowUi.Button(help, "继续处理沟通事项", "continueCommunication", () => { using Form f = new CommunicationCockpitForm(s, order.Id, t.SourceKey.Substring("communication:".Length)); WorkspaceAdapter.ShowWorkspace(f, this); Close(); });
        if (t.SourceKey.StartsWith("assist:")) FlowUi.Button(help, "继续沟通核对", "continueAssist", () => { using Form f = new SmartAssistForm(s, order.Id, s.SmartAssist.FindAnalysisForTodo(t)); WorkspaceAdapter.ShowWorkspace(f, this); Close(); });
        if (t.SourceKey.StartsWith("customs:"))
        {
            // The customs record id is the segment right after the first colon.
            string customsId = t.SourceKey.Split(':')[1];
            FlowUi.Button(help, "继续本批报关资料", "continueCustoms", () => { using Form f = new CustomsHubForm(s, s.Customs.Get(customsId).ShipmentId); WorkspaceAdapter.ShowWorkspace(f, this); Close(); });
        }
        var state = Choice("待办安排", "todoStatus", ["现在处理", "稍后处理", "等待", "已完成", "不适用 / 取消"], new[] { "现在处理", "稍后处理", "等待", "已完成", "不适用 / 取消" }[(int)t.Status]);
        var reason = Input("处理说明 / 不适用原因", "reason", t.Reason, multiline: true);
        // Saving is off for finished or cancelled to-dos and for closed orders. The status cannot
        // be changed for to-dos that come from a node or have a linked wait.
        SaveButton.Enabled = t.Status is not (TodoStatus.Complete or TodoStatus.Cancelled) && order.Status is not (OrderStatus.Archived or OrderStatus.Cancelled or OrderStatus.Completed); state.Enabled = !t.SourceKey.StartsWith("node:") && t.WaitingId == null;
        // The reminder days must be an integer, otherwise an ArgumentException is thrown. The
        // revision read when the form opened is passed to EditTodo along with the edits.
        Commit = () => { if (!int.TryParse(advance.Text, out var n)) throw new ArgumentException("提醒天数请填整数。"); s.Orders.EditTodo(t.Id, t.Revision, DateValue(suggested), DateValue(deadline), DateValue(follow), n, (TodoStatus)state.SelectedIndex, reason.Text); };
    }
}

public sealed class NewTodoForm : EditorForm
{
    public NewTodoForm(AppSession s, string id) : base("记录一项待办", "只记录需要确认的事情，不要求一次补齐所有资料。")
    {
        // Nodes are sorted by stage and the first one is the default. The selected index maps back
        // into this same array.
        var nodes = s.Orders.Nodes(id).OrderBy(n => n.Definition.Stage).ToArray(); var chosen = Choice("相关步骤", "node", nodes.Select(n => n.Definition.Name).ToArray(), nodes[0].Definition.Name);
        var title = Input("要做什么", "title"); var description = Input("简单说明", "description", multiline: true);
        // The person defaults to the responsibility with id "internal".
        var people = s.Orders.Guidance(id).Responsibilities; var who = Choice("找谁确认", "responsibility", people.Select(r => r.Name).ToArray(), people.First(r => r.Id == "internal").Name);
        Commit = () => s.Orders.CreateTodo(id, nodes[chosen.SelectedIndex].Definition.NodeId, title.Text, description.Text, people[who.SelectedIndex].Id);
    }
}

internal static class GuidedUi
{
    internal static string Status(GuidedTodo t) => new[]{"现在处理","稍后处理","正在等待","已完成","已取消 / 不适用"}[(int)t.Status];
    internal static void OpenTask(Form owner, AppSession s, string id, string key)
    {
        // A node is ready when its status is available, in progress, waiting or needs recheck, and
        // every prerequisite node is complete or skipped.
        var node=s.Orders.Nodes(id).Single(n=>n.Definition.NodeId==key); var nodes=s.Orders.Nodes(id); bool editable=s.Orders.Get(id).Status is not (OrderStatus.Archived or OrderStatus.Cancelled or OrderStatus.Completed); bool ready=node.Status is NodeStatus.AVAILABLE or NodeStatus.IN_PROGRESS or NodeStatus.WAITING or NodeStatus.NEEDS_RECHECK && node.Definition.Prerequisites.All(p=>nodes.Any(n=>n.Definition.NodeId==p&&n.Status is NodeStatus.COMPLETE or NodeStatus.SKIPPED));
        // Closed orders and nodes that are not ready open the order overview instead of the task
        // form.
        if(editable&&ready){using Form f=new CurrentTaskForm(s,id,key);WorkspaceAdapter.ShowWorkspace(f,owner);} else {using Form f=new OrderOverviewForm(s,id);WorkspaceAdapter.ShowWorkspace(f,owner);}
    }
}
