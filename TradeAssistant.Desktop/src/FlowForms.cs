/*
 * Shows the desktop forms for a guided trade workflow, all built on the shared EditorForm pattern:
 * each constructor lays out fields and sets SaveButton text and a Commit action that writes
 * through AppSession services. A files list opens finished PDFs as fresh exported copies, and a
 * follow-up form copies the unanswered questions before it records the follow-up. A material form
 * confirms materials found in existing specifications. SourcingProgress picks the sourcing route
 * and title from saved offers and supplier questions, and WorkspaceLoopGuard detects
 * back-and-forth navigation.
 */
using System.Diagnostics;
using TradeAssistant.Core;
using TradeAssistant.Documents;

namespace TradeAssistant.Desktop;

public sealed class QuotationFilesForm : EditorForm
{
    public QuotationFilesForm(AppSession s, string order) : base("当前业务文件", "打开文件前核对完整性；历史版本保持原来的产品、价格和条件。这里不会重新生成文件。")
    {
        var files = s.Documents.List(order);
        if (files.Length == 0) Field("当前业务", FlowUi.Label("尚未生成业务文件。返回当前任务继续准备。", 10));
        foreach (var d in files.OrderByDescending(d => d.CreatedUtc))
        {
            var state = d.State switch { DocumentState.FINAL => "正式版", DocumentState.SENT => "正式版 · 已记录发送", DocumentState.VOID => "已作废", DocumentState.REVIEWED => "草稿 · 已核对", _ => "草稿" };
            // A document is historical only when a higher version of the same type is FINAL or
            // SENT; for example, FINAL v1 with SENT v2 marks v1, but a later draft v2 would not.
            var superseded = files.Any(x => x.Type == d.Type && x.Version > d.Version && x.State is DocumentState.FINAL or DocumentState.SENT);
            var row = new FlowLayoutPanel { AutoSize = true };
            Field(d.Number + " · " + state + (superseded ? " · 历史版本" : ""), row);
            // Only FINAL and SENT documents get an open button; its name carries the document id
            // so each row's button is distinct.
            if (d.State is DocumentState.FINAL or DocumentState.SENT) FlowUi.Button(row, "打开PDF", "openQuotation_" + d.Id, () => OpenPdf(s, d.Id, ErrorLabel));
            else row.Controls.Add(FlowUi.Label(d.State == DocumentState.VOID ? "已作废文件不用于当前业务。" : "尚未发布正式文件；请返回对应文件准备页面预览、核对。", 10));
        }
        SaveButton.Text = "返回原任务";
        // Commit does nothing, so saving just returns to the task.
        Commit = () => { };
    }

    /// <summary>
    /// Each open writes the stored bytes to a new file with a random suffix, so earlier exports and
    /// the stored document are never overwritten.
    /// </summary>
    internal static void OpenPdf(AppSession s, string id, Label feedback)
    {
        try
        {
            var bytes = s.Documents.ReadFile(id, "pdf");
            var folder = Path.Combine(s.Paths.Store, "exports", "guided-quotation"); Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, id + "-" + Guid.NewGuid().ToString("N") + ".pdf"); File.WriteAllBytes(path, bytes);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            feedback.Text = "✓ 文件完整性已核对，已请求打开PDF。原始文件保持不变。";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Only the exception type name is logged, not its message.
            s.Log.Write("WARN", "打开业务文件失败：" + ex.GetType().Name, null);
            // InvalidDataException gets the missing-or-changed wording; other caught errors
            // suggest a retry.
            feedback.Text = ex is InvalidDataException ? "🔴 文件缺失或内容已变化，已停止打开。请保留现场并通过帮助生成诊断包。" : "⚠ 无法打开现有PDF。请检查文件是否可用、PDF阅读器是否已安装，再重试；不会重新生成或覆盖原文件。";
        }
    }
}

public sealed class ReplyFollowUpForm : EditorForm
{
    public ReplyFollowUpForm(AppSession s, string order, string request) : base("补问还没回答的问题", "原询问与回复保留；确认发送后才开始新一轮等待。")
    {
        var p = s.Communication.Progress(order, request);
        Field("发给", FlowUi.Label(p.Request.Contact, 10));
        var text = Input("可以这样问", "followUpText", "谢谢回复，还请确认：\r\n" + string.Join("\r\n", p.Request.Questions.Where(q => p.Unanswered.Any(t => t.Id == q.TodoId)).Select(q => q.Text)), true, false);
        text.ReadOnly = true; var copied = false;
        SaveButton.Text = "复制补问内容";
        // The first press copies the text and relabels the button; once copied, this returns false
        // on later presses.
        ContinueWithoutClosing = () => { if (copied) return false; Clipboard.SetText(text.Text); copied = true; SaveButton.Text = "我已经发给对方"; return true; };
        // Recording the follow-up is refused until the text has been copied.
        Commit = () => { if (!copied) throw new InvalidOperationException("请先准备补问内容。"); s.Communication.FollowUp(order, request, true); };
    }
}

public sealed record SourcingProgress(SupplyProposal[] Offers, QuestionSet? Reply, QuestionSet? Waiting)
{
    public string Route => Offers.Length == 0 ? "sourcing" : "matching";
    public string Title => Offers.Length == 0 ? (Reply == null ? "选择厂家并准备询价" : "整理厂家回复中的方案") : "核对已保存的厂家方案";
    public static SourcingProgress Read(AppSession s, string order, string? item = null)
    {
        var items = s.Orders.Get(order).Items;
        // Offers sharing an Id keep only the last occurrence, so a repeated Id A yields its later
        // entry.
        var offers = s.Matching.Offers(order).Where(x => item == null || x.ItemId == item).GroupBy(x => x.Id).Select(g => g.Last()).ToArray();
        // With an item given, a supplier question matches if its ItemIds contain it, or if it has
        // no ItemIds and the order has exactly one item.
        var questions = s.SmartAssist.Questions(order).Where(q => q.Role == MessageRole.Supplier && (item == null || (q.ItemIds?.Contains(item) is true || (q.ItemIds == null && items.Length == 1)))).ToArray();
        var waiting = questions.FirstOrDefault(q => s.Communication.Progress(order, q.Id).Waiting);
        var reply = questions.FirstOrDefault(q => s.Communication.Progress(order, q.Id).Received);
        return new(offers, reply, waiting);
    }
}

/// <summary>
/// Keeps the last 8 transitions seen under one state; any change of state clears them. For example,
/// A→B, B→A, A→B, B→A, A→B under one state returns true at the third A→B.
/// </summary>
public sealed class WorkspaceLoopGuard
{
    readonly Queue<(string Edge, string State)> recent = new();
    public bool Repeated(string from, string to, string state)
    {
        var edge = from + " -> " + to;
        if (recent.Any(x => x.State != state)) recent.Clear();
        recent.Enqueue((edge, state)); while (recent.Count > 8) recent.Dequeue();
        return recent.Count(x => x.Edge == edge) >= 3;
    }
}

public sealed class SpecificationMaterialForm : EditorForm
{
    /// <summary>
    /// True only when neither side has a Material field and each side's specifications yield
    /// exactly one material candidate.
    /// </summary>
    public static bool CanReview(RequirementSnapshot requirement, SupplyProposal offer) => (requirement.Fields.GetValueOrDefault("Material") ?? []).Length == 0 && (offer.Fields.GetValueOrDefault("Material") ?? []).Length == 0 && SpecificationMaterialRules.Candidates(requirement.Fields.GetValueOrDefault("Specifications") ?? []).Length == 1 && SpecificationMaterialRules.Candidates(offer.Fields.GetValueOrDefault("Specifications") ?? []).Length == 1;
    public SpecificationMaterialForm(AppSession s, string order, SupplyProposal offer) : base("核对已有规格中的材质", "已有规格可以复用。请分别确认两方含义；不会自动当成客户或厂家确认，也不更改原文。")
    {
        KeepSingleQuestion();
        // The customer specifications come from the current requirement for the offer's item.
        var request = s.Matching.Current(order, offer.ItemId).Fields.GetValueOrDefault("Specifications") ?? [];
        var supplier = offer.Fields.GetValueOrDefault("Specifications") ?? [];
        var requestMaterials = SpecificationMaterialRules.Candidates(request); var supplierMaterials = SpecificationMaterialRules.Candidates(supplier);
        Field("客户已有规格", FlowUi.Label(string.Join(" / ", request.Select(x => x.Value)), 10)); Field("厂家已有规格", FlowUi.Label(string.Join(" / ", supplier.Select(x => x.Value)), 10));
        var buyer = new CheckBox { Name = "materialCustomerConfirmed", AutoSize = true, Text = "客户要求的材质是：" + string.Join(" / ", requestMaterials) };
        var vendor = new CheckBox { Name = "materialSupplierConfirmed", AutoSize = true, Text = "厂家明确提供的材质是：" + string.Join(" / ", supplierMaterials) };
        Field("请核对", buyer); Field("请核对", vendor);
        // Both checkbox states and the offer version are passed as they are; this form does not
        // block unchecked boxes.
        SaveButton.Text = "确认这两项材质，继续"; Commit = () => s.Matching.ConfirmMaterialFromSpecifications(order, offer.Id, offer.Version, buyer.Checked, vendor.Checked);
    }
}
