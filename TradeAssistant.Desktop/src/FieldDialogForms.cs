/*
 * Dialogs that collect field input and commit it through the session's services. FieldDialogForm
 * adds control factories on top of EditorForm. Each sealed dialog builds its controls in its
 * constructor, places them with Add or the Fields table, and passes a commit closure to Save. The
 * closures capture the controls and local lists, so a commit reads the UI state at the moment of
 * saving. Several combo boxes start with a placeholder item, which shifts every index by one when
 * it is mapped back to the arrays built during construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

/// <summary>
/// Control helpers the dialogs below were written against. They only create controls; each dialog
/// places its own controls with Add or Fields.
/// </summary>
public abstract class FieldDialogForm(string title, string hint) : EditorForm(title, hint)
{
    /// <summary>
    /// Builds a DropDownList combo whose accessible name is the label. Each item's text comes from
    /// the projection or from ToString, and a null becomes empty. The first item is preselected, so
    /// SelectedIndex is -1 only when there are no items.
    /// </summary>
    protected ComboBox ComboValues<T>(string label, IEnumerable<T> items, Func<T, string>? text = null) { ComboBox box = new() { AccessibleName = label, DropDownStyle = ComboBoxStyle.DropDownList }; box.Items.AddRange(items.Select(x => (object)(text is null ? x?.ToString() ?? "" : text(x))).ToArray()); if (box.Items.Count > 0) box.SelectedIndex = 0; return box; }
    /// <summary>
    /// The box is empty when the item is null or the projected value is null.
    /// </summary>
    protected TextBox Text<T>(T? item, Func<T, object?> value) where T : class => new() { Text = item is null ? "" : value(item)?.ToString() ?? "" };
    protected TextBox Text(object? item, Func<object, object?> value) => new() { Text = item is null ? "" : value(item)?.ToString() ?? "" };
    /// <summary>
    /// Height grows by 26 per line plus 8 of padding, so 3 lines give 86 and 2 lines give 60.
    /// </summary>
    protected TextBox Multi(int lines) => new() { Multiline = true, Height = 26 * lines + 8, ScrollBars = ScrollBars.Vertical };
    /// <summary>
    /// The picker's checkbox stands for "known": it is checked only when a date is given. An
    /// unknown date still shows today's date, unchecked.
    /// </summary>
    protected DateTimePicker Date(DateOnly? value) => new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", ShowCheckBox = true, Value = (value ?? DateOnly.FromDateTime(DateTime.Today)).ToDateTime(TimeOnly.MinValue), Checked = value is not null };
    /// <summary>
    /// A full-width colon and the help text are appended only when the help is non-empty.
    /// </summary>
    protected static Label TextLabel(SpecField field) => new() { AutoSize = true, Text = field.English + (field.Help.Length > 0 ? "：" + field.Help : "") };
    protected void Save(Action commit) => Complete(commit);
}

public sealed class TransferEditForm : FieldDialogForm
{
    /// <summary>
    /// A null correction means a new transfer is being registered; otherwise the dialog records a
    /// correction of that transfer, with its values prefilled.
    /// </summary>
    public TransferEditForm(AppSession s, PaymentPlan plan, Transfer? correction) : base(correction is null ? "登记实际付款" : "实际付款更正", correction is null ? "实际付款" : "更正") {
        // A plan without an Id is rejected before any control is built.
        if (plan.Id.Length == 0) throw new ArgumentException("请先创建付款方案。");
        ComboBox bank = ComboValues("收款银行", s.Banks.ListApproved().ToArray(), x => x.BankName + " / " + x.Currency + " / " + x.AccountNumber);
        ComboBox part = ComboValues("付款批次", plan.Parts, p => p.Name), currency = new(); currency.DropDownStyle = ComboBoxStyle.DropDownList;
        // The currency defaults to the corrected transfer's currency, or to the plan currency for
        // a new transfer.
        currency.Items.AddRange(s.Pricing.Catalog().Currencies.Select(c => c.Code).ToArray()); currency.Text = correction?.Currency ?? plan.Currency;
        TextBox amount = Text(correction, x => x.Amount), fee = Text(correction, x => x.BankFee), rate = Text(correction, x => x.Rate?.Rate), source = Text(correction, x => x.Rate?.Source);
        DateTimePicker date = Date(correction?.Date), rateDate = Date(correction?.Rate?.Date);
        // Each chosen file is imported right away, and its id is added to proof. The button text
        // shows how many files are attached.
        TextBox note = Multi(3); List<string> proof = []; Button attach = new() { AutoSize = true, Text = "选择凭证" }; attach.Click += (_, _) => { using OpenFileDialog dialog = new(); if (WorkspaceAdapter.ShowWorkspace(dialog, this) == DialogResult.OK) { proof.Add(s.Masters.ImportAttachment(dialog.FileName)); attach.Text = $"已选择 {proof.Count} 个凭证"; } };
        // The save step resolves the bank by its combo index in this array, so it relies on this
        // list having the same order as the one that filled the bank combo.
        TradeAssistant.Core.BankAccount[] banks = [.. s.Banks.ListApproved()];
        Add("收款银行", bank); Add("付款批次", part); Add("币种", currency); Add("金额", amount); Add("银行手续费", fee); Add("实际日期（未勾选=未知）", date); Add("汇率（币种不同时）", rate); Add("汇率日期（未勾选=未知）", rateDate); Add("汇率来源", source); Add("付款凭证", attach); Add("备注", note);
        // The id is created once per dialog, so every save attempt from this dialog passes the
        // same value.
        string submission = Guid.NewGuid().ToString("N");
        // A rate is built only when the chosen currency differs from the plan currency, and then
        // both the rate and its date are required. The status follows the attachments: with no
        // proof the transfer is CustomerReported; with one or more it is EvidenceReceived.
        Save(() => { if (bank.SelectedIndex < 0) throw new ArgumentException("请先由管理员维护银行账户。"); s.Fulfillment.RegisterTransfer(new TradeAssistant.Core.Transfer { CorrectsId = correction?.Id, PlanId = plan.Id, PartId = plan.Parts[part.SelectedIndex].Id, Amount = FulfillmentText.Number(amount.Text), Currency = currency.Text, Date = DateValue(date) ?? throw new ArgumentException("请填写实际日期。"), BankId = banks[bank.SelectedIndex].Id, BankFee = FulfillmentText.Number(fee.Text), Rate = currency.Text == plan.Currency ? null : new ExchangeRate(currency.Text, plan.Currency, FulfillmentText.Number(rate.Text), DateValue(rateDate) ?? throw new ArgumentException("请填写汇率日期。"), source.Text, true), Attachments = [.. proof], Status = proof.Count == 0 ? TransferStatus.CustomerReported : TransferStatus.EvidenceReceived, Note = note.Text }, submission); });
    }
}
public sealed class MatchFieldForm : FieldDialogForm
{
    /// <summary>
    /// A null offer edits the customer's requirement facts for the item; otherwise it edits a
    /// supplier offer's fields.
    /// </summary>
    public MatchFieldForm(AppSession s, string? order, string item, SupplyProposal? offer) : base(offer is null ? "需求事实" : "报价可成交字段", offer is null ? "需求" : "报价") {
        if (string.IsNullOrWhiteSpace(order)) throw new ArgumentException("缺少客户订单引用。");
        MatchField[] fields = s.Matching.Fields(order!, item);
        ComboBox field = ComboValues("字段", fields, f => f.Chinese), message = new(); message.DropDownStyle = ComboBoxStyle.DropDownList;
        // Requirements draw on customer messages only, and offers on supplier messages only.
        CommunicationMessage[] messages = [.. s.SmartAssist.Messages(order!).Where(m => m.Role == (offer is null ? MessageRole.Customer : MessageRole.Supplier))];
        // The placeholder sits at index 0, so combo index i maps to messages[i - 1]. Previews are
        // cut to 60 characters.
        message.Items.Add("无原始沟通"); message.Items.AddRange(messages.Select(m => m.Contact + " / " + m.Original[..Math.Min(60, m.Original.Length)]).ToArray()); message.SelectedIndex = 0;
        TextBox value = Text(null, _ => ""), unit = Text(null, _ => ""), source = Text(null, _ => ""), same = Text(null, _ => ""), different = Multi(2);
        ComboBox kind = ComboValues("来源类型", ["客户或供应商原始信息", "上传证明", "人工确认", "智能辅助结果"]), sample = new() { Enabled = offer is not null, DropDownStyle = ComboBoxStyle.DropDownList }; CheckBox confirmed = new() { AutoSize = true, Text = "客户或相关人员已明确", Checked = true }, standard = new() { AutoSize = true, Text = "该字段属于标准范围内，门幅/克重差异不影响价格包含项" };
        // Only approved samples of this item are listed. For an offer, the combo preselects the
        // first one the offer already links to; if none is found, FindIndex returns -1, and -1 + 1
        // selects "无".
        SampleRecord[] samples = [.. s.Fulfillment.Samples(order!).Where(x => x.Product.Id == item && x.Status == SampleStatus.Approved)]; sample.Items.Add("无"); sample.Items.AddRange(samples.Select(x => x.Number).ToArray()); sample.SelectedIndex = offer is null ? 0 : Array.FindIndex(samples, x => offer.SampleIds.Contains(x.Id)) + 1;
        Button attach = new() { AutoSize = true, Text = "选择证明文件" }, suggest = new() { AutoSize = true, Text = "智能辅助建议" }; string? attachmentId = null;
        // Suggestions come for the selected field, with an empty supplier id when there is no
        // offer. They are only displayed as warned, to-be-confirmed text and are not written into
        // the inputs.
        attach.Click += (_, _) => { using OpenFileDialog dialog = new(); if (WorkspaceAdapter.ShowWorkspace(dialog, this) == DialogResult.OK) { attachmentId = s.Masters.ImportAttachment(dialog.FileName); attach.Text = Path.GetFileName(dialog.FileName); } }; suggest.Click += (_, _) => { RequirementEvidence[] candidates = s.Matching.Suggestions(order!, item, offer?.SupplierId ?? "", fields[field.SelectedIndex].Id);
            using FreightTextForm form = new("内部候选资料，核对适用性后再填写", candidates.Length == 0 ? "暂无适用候选，请向客户或厂家确认。" : "INTERNAL / 内部工作参考\r\n" + string.Join("\r\n", candidates.Select(e => $"⚠ 待确认：{e.Value} {e.Unit}；来源：{e.Source}"))); WorkspaceAdapter.ShowWorkspace(form, this); };
        // Cancelled revisions are left out. "无" takes index 0, so index i maps to revisions[i -
        // 1].
        OrderRevision[] revisions = [.. s.Baselines.Revisions(order!).Where(r => r.Status != RevisionStatus.CANCELLED)]; ComboBox revision = ComboValues("影响修订", ["无", .. revisions.Select(r => $"{r.Reason} / {r.RequestedAt}")]);
        Button map = new() { AutoSize = true, Text = "映射选中建议" };
        // Single throws when the analysis has zero or several candidates for the field. That
        // error, and any other, is shown on ErrorLabel instead of closing the dialog. A successful
        // mapping fills the inputs, sets the source type to index 3, and selects the revision the
        // mapping returned.
        map.Click += (_, _) => { try { if (message.SelectedIndex <= 0) throw new ArgumentException("请先选择原始沟通。"); AssistAnalysis analysis = s.SmartAssist.ForMessage(messages[message.SelectedIndex - 1].Id); AssistCandidate candidate = analysis.Candidates.Single(x => x.Field.Equals(fields[field.SelectedIndex].Id, StringComparison.OrdinalIgnoreCase)); var mapped = s.Matching.CommunicationCandidate(order!, item, analysis.Id, candidate.Id, offer is not null); value.Text = mapped.Item2.Value; unit.Text = mapped.Item2.Unit; source.Text = mapped.Item2.Source; kind.SelectedIndex = 3; confirmed.Checked = true; if (mapped.Item3 is not null) revision.SelectedIndex = Array.FindIndex(revisions, r => r.Id == mapped.Item3) + 1; ErrorLabel.Text = ""; } catch (Exception problem) { ErrorLabel.Text = problem.Message; } };
        ComboBox mode = ComboValues("保存方式", ["覆盖当前版本", "追加为多份证据"]);
        Add("字段", field); Add("原始沟通", message); Add("映射建议", map); Add("值", value); Add("单位", unit); Add("来源", source); Add("来源类型", kind); Add("", confirmed); Add("证明文件", attach); Add("智能辅助", suggest); Add("影响修订", revision); Add("保存方式", mode);
        if (offer is not null) { Add("关联样品", sample); Add("", standard); Add("同价依据", same); Add("差价依据", different); }
        // The base fields come from the offer, or else the current requirement snapshot, or else
        // an empty map. They are copied so the record passed in is not changed.
        Save(() => { RequirementSnapshot? current = s.Matching.Current(order!, item); Dictionary<string, RequirementEvidence[]> requirement = (offer?.Fields ?? current?.Fields ?? new Dictionary<string, RequirementEvidence[]>()).ToDictionary(x => x.Key, x => x.Value); string key = fields[field.SelectedIndex].Id;
            // Source type index 0 maps to CustomerMessage, 1 to Attachment and 3 to SmartAssist;
            // index 2 falls through to Manual.
            RequirementEvidence evidence = new(value.Text, unit.Text, source.Text, kind.SelectedIndex == 0 ? RequirementSourceKind.CustomerMessage : kind.SelectedIndex == 1 ? RequirementSourceKind.Attachment : kind.SelectedIndex == 3 ? RequirementSourceKind.SmartAssist : RequirementSourceKind.Manual, confirmed.Checked, message.SelectedIndex > 0 ? messages[message.SelectedIndex - 1].Id : null, attachmentId);
            // Mode index 1 appends to the field's existing evidence; mode index 0 replaces it with
            // the single new entry.
            RequirementEvidence[] existing = requirement.GetValueOrDefault(key) ?? []; requirement[key] = mode.SelectedIndex == 1 ? [.. existing, evidence] : [evidence];
            // A requirement is saved against the current snapshot's id and the chosen revision,
            // and the offer path is skipped.
            if (offer is null) { s.Matching.SaveRequirement(order!, item, requirement, source.Text, current?.Id, revision.SelectedIndex > 0 ? revisions[revision.SelectedIndex - 1].Id : null); return; }
            // The key is removed first and added back only when the standard-scope box is checked,
            // so it appears at most once.
            var included = offer.StandardIncludedFields.Where(f => f != key).ToList(); if (standard.Checked) included.Add(key);
            var evidenceByField = offer.SamePriceEvidence.ToDictionary(x => x.Key, x => x.Value); if (!string.IsNullOrWhiteSpace(same.Text)) evidenceByField[key] = same.Text;
            // PriceId is kept only when the serialized fields equal the offer's original fields;
            // any real change clears it. A selected sample replaces the linked samples, while "无"
            // keeps them. Blank same-price and different-price texts leave the stored evidence as
            // it was.
            var updated = offer with { Fields = requirement, PriceId = OrderService.Json(requirement) == OrderService.Json(offer.Fields) ? offer.PriceId : null, SampleIds = sample.SelectedIndex > 0 ? [samples[sample.SelectedIndex - 1].Id] : offer.SampleIds, StandardIncludedFields = included.ToArray(), SamePriceEvidence = evidenceByField, DifferentPriceEvidence = string.IsNullOrWhiteSpace(different.Text) ? offer.DifferentPriceEvidence : new(offer.DifferentPriceEvidence ?? new()) { [key] = different.Text } };
            // The offer's loaded Version is passed along with the updated record.
            s.Matching.SaveOffer(updated, offer.Version); });
    }
}
public sealed class SpecFieldForm : FieldDialogForm
{
    public SpecFieldForm(AppSession s, OrderSpecification b, string field) : base("规格字段", "字段") {
        SpecField definition = s.ProductSpecs.Schema(b.SchemaId, b.SchemaVersion).Fields.SingleOrDefault(f => f.Id == field) ?? s.ProductSpecs.Schema(b.SchemaId, b.SchemaVersion).Fields.Single(f => f.Id == field);
        SpecCandidate[] candidates = s.ProductSpecs.Candidates(b.Id, field);
        ComboBox candidate = ComboValues("同类候选", ["不使用候选", .. candidates.Select(c => c.Source + "：" + c.Value)]);
        // The unit combo is preselected with the stored unit when the field already has a value.
        TextBox value = Text(b.Values.GetValueOrDefault(field), v => v.Value); ComboBox unit = ComboValues("单位", definition.Units); unit.SelectedItem = b.Values.GetValueOrDefault(field)?.Unit;
        // A missing value or Unknown maps to index 0 and Confirmed to 1; any other confidence
        // shows as 2.
        TextBox source = Text(b.Values.GetValueOrDefault(field), v => v.Source); ComboBox state = ComboValues("确认状态", ["不知道", "已确认", "已知道，未确认"]); state.SelectedIndex = b.Values.GetValueOrDefault(field)?.Confidence switch { SpecConfidence.Unknown or null => 0, SpecConfidence.Confirmed => 1, _ => 2 };
        // The stage index is shifted by one for the "暂时不知道" entry, so a stored stage of 0 selects
        // index 1. With no stored value, index 0 is selected.
        ComboBox latest = ComboValues("已知最晚阶段", ["暂时不知道", .. SpecUi.Stages]); latest.SelectedIndex = b.Values.GetValueOrDefault(field) is { } known ? (int)known.Latest + 1 : 0;
        string? message = null; TextBox note = Text(b.Values.GetValueOrDefault(field), v => v.Note);
        Add("字段", new Label { AutoSize = true, Text = SpecUi.Name(definition) }); Add("同类候选", candidate); Add("值", value); Add("单位", unit); Add("来源", source); Add("确认状态", state); Add("已知最晚阶段", latest); Add("备注", note);
        // Choosing a candidate overwrites value, source and note and marks the state as confirmed.
        // Its unit is kept only if the schema allows it, and its message id is carried into the
        // save.
        if (candidate.Items.Count > 0) candidate.SelectedIndexChanged += (_, _) => { if (candidate.SelectedIndex > 0) { SpecCandidate c = candidates[candidate.SelectedIndex - 1]; value.Text = c.Value; unit.SelectedItem = definition.Units.Contains(c.Unit) ? c.Unit : ""; source.Text = c.Source; state.SelectedIndex = 1; message = c.MessageId; note.Text = c.Note; } };
        // Only this field's entry is replaced in a copy of the binding's values. When the latest
        // stage is left unknown, the field's Due stage is stored.
        Save(() => { Dictionary<string, SpecValue> values = new(b.Values) { [field] = new SpecValue(value.Text, unit.Text, state.SelectedIndex switch { 1 => SpecConfidence.Confirmed, 2 => SpecConfidence.Candidate, _ => SpecConfidence.Unknown }, source.Text, latest.SelectedIndex == 0 ? definition.Due : (SpecStage)(latest.SelectedIndex - 1), message, note.Text) };
            // The reason text is the source, else the note; if both are empty and the state is
            // unknown, it is a prompt to verify with the field's Who; otherwise it is empty.
            s.ProductSpecs.SaveBinding(b.Id, b.Version, values, b.Scenario, source.Text.Length > 0 ? source.Text : note.Text.Length > 0 ? note.Text : state.SelectedIndex == 0 ? $"暂时不知道，待向{definition.Who}核实" : "", true); });
    }
}
public sealed class VariantFieldsForm : FieldDialogForm
{
    public VariantFieldsForm(AppSession s, ProductVariant variant, ProductSchema schema) : base("补充规格字段", "规格") {
        // The newest existing version supplies the defaults; when there is none, the new version
        // is saved against 0.
        SpecificationVersion? old = s.ProductSpecs.Versions(variant.Id).LastOrDefault(); List<(SpecField Field, TextBox Value, ComboBox Unit, int Row)> inputs = [];
        // Primary fields come first, then fields in order of their Due stage.
        foreach (var field in schema.Fields.OrderByDescending(f => f.Primary).ThenBy(f => f.Due)) {
            // Each field takes two grid rows: its label with the unit combo, then the help label
            // with the value box. Row records the first of the two.
            ComboBox unit = ComboValues("单位", field.Units); int row = Fields.RowCount; Fields.RowCount += 2; unit.SelectedItem = old?.Values.GetValueOrDefault(field.Id)?.Unit;
            Fields.RowStyles.Add(new RowStyle(SizeType.AutoSize)); Fields.Controls.Add(new Label { Text = (field.Primary ? "重要字段" : "") + field.Chinese + $"（最晚阶段：{SpecUi.Stage(field)}）" + "：" }, 0, row); Fields.Controls.Add(unit, 1, row);
            Fields.RowStyles.Add(new RowStyle(SizeType.AutoSize)); Fields.Controls.Add(TextLabel(field), 0, row + 1); TextBox value = Text(old?.Values.GetValueOrDefault(field.Id), v => v.Value); Fields.Controls.Add(value, 1, row + 1);
            inputs.Add((field, value, unit, row));
        }
        CheckBox more = new() { AutoSize = true, Text = "显示可选稳定规格" };
        // The first six fields in input order are always shown; the rest appear only while the
        // checkbox is checked. Both rows of each field are toggled together.
        void ShowRows() { for (int i = 0; i < inputs.Count; i++) for (int row = inputs[i].Row; row <= inputs[i].Row + 1; row++) { Fields.GetControlFromPosition(0, row).Visible = more.Checked || i < 6; Fields.GetControlFromPosition(1, row).Visible = more.Checked || i < 6; } }
        // Calling it once here applies the initial hidden state before the dialog is shown.
        more.CheckedChanged += (_, _) => ShowRows(); ShowRows(); Fields.Controls.Add(more, 0, Fields.RowCount++);
        // The state defaults to confirmed when a previous version exists, and to unknown
        // otherwise.
        ComboBox state = ComboValues("确认状态", ["不知道", "已确认", "已知道，未确认"]); state.SelectedIndex = old is null ? 0 : 1; TextBox source = Text(null, _ => ""); Add("确认状态", state); Add("来源", source);
        Dictionary<string, SpecValue> values = [];
        // Only fields with non-empty text are stored. All of them share the one state and source,
        // and each uses its field's Due stage.
        Save(() => { foreach (var row in inputs) if (row.Value.Text.Length > 0) values[row.Field.Id] = new SpecValue(row.Value.Text, row.Unit.Text, state.SelectedIndex switch { 1 => SpecConfidence.Confirmed, 2 => SpecConfidence.Candidate, _ => SpecConfidence.Unknown }, source.Text, row.Field.Due, null, ""); s.ProductSpecs.SaveVersion(variant.Id, old?.Version ?? 0, schema.Id, schema.Version, values); });
    }
}
public sealed class ShipmentEventForm : FieldDialogForm
{
    /// <summary>
    /// The title is the status label found by the record's current status value.
    /// </summary>
    public ShipmentEventForm(AppSession s, ShipmentRecord old, string action) : base(ShipmentHubForm.Labels[(int)old.Status], "记录") {
        List<string> files = []; Button attach = new() { AutoSize = true, Text = "选择物流或证明文件" }; attach.Click += (_, _) => ShipmentFormFiles.Add(this, s, files, attach);
        // Saving is allowed only when index 1, the explicit confirmation, is selected.
        ComboBox confirm = ComboValues("数据来源确认", ["未确认不保存", "用户线下已核实，准确无误"]); if (action != "refresh") confirm.AccessibleDescription = "此操作改变执行事实；应先更新并核实发运记录。";
        DateTimePicker date = Date(null); TextBox reason = Multi(2);
        // The date and the evidence picker are shown only for a departure.
        Add("数据来源确认", confirm); if (action == "depart") { Add("实际发运日期（未勾选=未知）", date); Add("运输证据", attach); } Add("原因 / 说明", reason);
        Save(() => { if (confirm.SelectedIndex != 1) throw new ArgumentException("请先核实并明确确认。");
            // A departure needs a checked date. Any action other than depart, cancel or reconcile
            // advances the status: to Arrived when the record has departed and has not yet
            // arrived, and otherwise to Completed.
            if (action == "depart") s.Shipments.Depart(old.Id, old.Version, DateValue(date) ?? throw new ArgumentException("实际日期未知，不能标记已发运。"), files.ToArray(), true, reason.Text);
            else if (action == "cancel") s.Shipments.Cancel(old.Id, old.Version, reason.Text);
            else if (action == "reconcile") s.Shipments.ReconcileBaseline(old.Id, old.Version, reason.Text);
            else s.Shipments.Advance(old.Id, old.Version, old.DepartedDate is not null && old.Status != ShipmentStatus.Arrived ? ShipmentStatus.Arrived : ShipmentStatus.Completed, reason.Text); });
    }
}
