/*
 * Windows Forms dialogs for an order's samples, bank transfer confirmation and the documents the
 * order will need later. Each EditorForm subclass builds labelled inputs in its constructor and
 * assigns Commit a closure that reads those controls and makes one AppSession service call.
 * FutureCenterForm instead rebuilds its panel from readiness views and opens child dialogs,
 * redrawing itself after each one closes.
 */
namespace TradeAssistant.Desktop;

using System.Windows.Forms;
using TradeAssistant.Core;

public sealed class SampleEditForm : EditorForm
{
    public SampleEditForm(AppSession s, string order, SampleRecord? prior = null) : base("记录样品新版本", "修改会保存Sample新版本。客户确认后的旧样品不会覆盖。")
    {
        var products = s.Orders.Get(order).Items;
        // The product whose id matches the prior sample is preselected; with no prior the
        // comparison is against null, so the order's first item is used, and First() throws if the
        // order has no items.
        var first = products.FirstOrDefault(p => p.Id == prior?.Product.Id) ?? products.First();
        // The combo lists products in the same order as the products list, which Commit relies on
        // when it reads SelectedIndex.
        var product = Choice("是哪件产品", "sampleProduct", products.Select(p => p.Name + " / " + p.Id[..6]).ToArray(),
            first.Name + " / " + first.Id[..6]);
        var spec = Input("样品规格", "sampleSpec", prior?.Specification ?? "", true);
        var qty = Input("样品数量", "sampleQty", (prior?.Quantity ?? 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        // A blank fee means unknown, and Commit turns blank text back into null instead of parsing
        // it.
        var fee = Input("样品费用（未知留空）", "sampleFee", prior?.Fee?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
        // USD is the default when there is no prior sample or its currency is empty.
        var currency = Choice("币种", "sampleCurrency", s.Pricing.Catalog().Currencies.Select(c => c.Code).ToArray(), string.IsNullOrEmpty(prior?.Currency) ? "USD" : prior.Currency);
        // The prior attachments are copied into a new list, so files added here extend the copy
        // and not the prior record's array.
        var files = new List<string>(prior?.Attachments ?? []);
        var attach = new Button { Text = "添加样品图片 / 快递附件", AutoSize = true, Name = "sampleAttach" };
        Field("附件", attach);
        // The value returned by ImportAttachment is stored, not the picked path, and the count
        // includes attachments carried over from the prior version.
        attach.Click += (_, _) => { using var d = new OpenFileDialog(); if (WorkspaceAdapter.ShowWorkspace(d, this) == DialogResult.OK) { files.Add(s.Masters.ImportAttachment(d.FileName)); attach.Text = "已选择 " + files.Count + " 个附件"; } };
        var note = Input("备注", "sampleNote", prior?.Note ?? "", true);
        // Passing prior?.Id saves the edit against the existing sample; null records a new one.
        Commit = () => s.Fulfillment.SaveSample(new SampleRecord
        {
            OrderId = order, Product = products[product.SelectedIndex], Specification = spec.Text,
            Quantity = FulfillmentText.Number(qty.Text), Fee = string.IsNullOrWhiteSpace(fee.Text) ? null : FulfillmentText.Number(fee.Text),
            Currency = currency.Text, Attachments = files.ToArray(), Note = note.Text
        }, prior?.Id);
    }
}

public sealed class SampleStatusForm : EditorForm
{
    public SampleStatusForm(AppSession s, SampleRecord sample) : base("记录客户样品反馈", sample.Number + "；确认通过后，可复制固定版本引用到成交变更的样品依据。")
    {
        // The enum value is used as an index into FulfillmentText.Samples and Commit casts the
        // index back, so that array must follow SampleStatus order.
        var status = Choice("样品状态", "sampleStatus", FulfillmentText.Samples, FulfillmentText.Samples[(int)sample.Status]);
        var date = DateInput("实际寄出 / 确认日期", "sampleDate");
        var courier = Input("快递公司", "sampleCourier", sample.Courier);
        var tracking = Input("运单号", "sampleTracking", sample.Tracking);
        // Feedback starts empty on every change, so each status change needs its own reason.
        var reason = Input("客户反馈 / 确认依据", "sampleFeedback", "", true);
        Commit = () => s.Fulfillment.ChangeSample(sample.Id, (SampleStatus)status.SelectedIndex, reason.Text, DateValue(date), courier.Text, tracking.Text);
    }
}

public sealed class BankConfirmationForm : EditorForm
{
    public BankConfirmationForm(AppSession s, Transfer transfer) : base("银行确认到账 / 实际支付", "仅管理员可确认。必须核对银行流水和实际到账证明。")
    {
        var reference = Input("银行流水号", "bankReference");
        var reason = Input("确认依据", "bankReason", "", true);
        // If no file is chosen, proof stays an empty string and is sent that way; choosing again
        // replaces the earlier proof.
        var proof = "";
        var attach = new Button { Text = "选择银行到账 / 实付证明", AutoSize = true };
        Field("证明", attach);
        attach.Click += (_, _) => { using var d = new OpenFileDialog(); if (WorkspaceAdapter.ShowWorkspace(d, this) == DialogResult.OK) { proof = s.Masters.ImportAttachment(d.FileName); attach.Text = Path.GetFileName(d.FileName); } };
        Commit = () => s.Fulfillment.ConfirmTransfer(transfer.Id, reference.Text, proof, reason.Text);
    }
}

public sealed class FutureCenterForm : Form
{
    private readonly FlowLayoutPanel body;
    public FutureCenterForm(AppSession s, string order)
    {
        body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        Text = "上拓外贸业务助手 · 这笔业务预计需要的文件";
        Size = new(930, 720);
        UiAppearance.ApplyWindow(this);
        Controls.Add(body);
        // Render clears and rebuilds everything, and calls Refresh before Views so the counts
        // reflect any change made in the dialog that just closed.
        void Render()
        {
            body.Controls.Clear();
            s.Readiness.Refresh(order);
            var views = s.Readiness.Views(order);
            // Each count filters on a category string, and "待确认" counts statuses that start with
            // ⚠. For example, two "现在必须处理" items and one "建议现在准备" item show as 需要现在准备 3.
            body.Controls.Add(FlowUi.Label($"已完成 {views.Count(v => v.Category == "已完成")} · 需要现在准备 {views.Count(v => v.Category is "现在必须处理" or "建议现在准备")} · 后面准备 {views.Count(v => v.Category == "以后处理，软件已记住")} · 待确认 {views.Count(v => v.Status.StartsWith("⚠"))}", 10));
            // An item to handle now comes first; a remembered later item is used only when none is
            // due now.
            var next = views.FirstOrDefault(v => v.Category is "现在必须处理" or "建议现在准备") ?? views.FirstOrDefault(v => v.Category == "以后处理，软件已记住");
            if (next is not null)
            {
                body.Controls.Add(FlowUi.Label($"现在先处理：{next.Requirement.Definition.Title}", 10));
                FlowUi.Button(body, "先处理最重要的一项", "futureNext", () => { using var f = new FutureResolveForm(s, next.Requirement); WorkspaceAdapter.ShowWorkspace(f, this); Render(); });
            }
            else body.Controls.Add(FlowUi.Label("当前没有需要立即处理的文件事项。", 10));
            var buttons = new FlowLayoutPanel { AutoSize = true };
            body.Controls.Add(buttons);
            FlowUi.Button(buttons, "准备范围 / 后续退税计划", "futureScope", () => { using var f = new FutureScopeForm(s, order); WorkspaceAdapter.ShowWorkspace(f, this); Render(); });
            FlowUi.Button(buttons, "登记采购票据", "futureInvoice", () => { using var f = new FutureInvoiceListForm(s, order); WorkspaceAdapter.ShowWorkspace(f, this); Render(); });
            FlowUi.Button(buttons, "从客户消息确认文件要求", "futureMessage", () => { using var f = new FutureMessageForm(s, order); WorkspaceAdapter.ShowWorkspace(f, this); Render(); });
            // The full list starts hidden, and because Render recreates it, it collapses again
            // after any dialog closes.
            var details = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false };
            FlowUi.Button(body, "查看全部适用事项", "futureDetails", () => details.Visible = !details.Visible);
            body.Controls.Add(details);
            foreach (var v in views)
            {
                var row = new FlowLayoutPanel { AutoSize = true };
                row.Controls.Add(FlowUi.Label($"{v.Status} · {v.Requirement.Definition.Title} · {v.Category}", 10));
                // The control name is unique per requirement, and each button captures its own
                // loop item.
                FlowUi.Button(row, "查看 / 处理", "future-" + v.Requirement.Id, () => { using var f = new FutureResolveForm(s, v.Requirement); WorkspaceAdapter.ShowWorkspace(f, this); Render(); });
                details.Controls.Add(row);
            }
        }
        Render();
    }
}

public sealed class FutureScopeForm : EditorForm
{
    public FutureScopeForm(AppSession s, string order) : base("上拓外贸业务助手 · 提前准备范围", "只选择当前适用的范围，不确定的专业要求仅记录待核验。")
    {
        var c = s.Readiness.Context(order);
        // Index 1 of each yes/no choice is the true value, which Commit tests with SelectedIndex
        // == 1.
        var tax = Choice("计划后续办理退（免）税", "tax", ["暂不计划", "计划，适用性待专业确认"], c.TaxPlanned ? "计划，适用性待专业确认" : "暂不计划");
        var agency = Choice("采用委托报关", "agency", ["否/未知", "是"], c.Agency ? "是" : "否/未知");
        var regulatory = Choice("产品/目的国要求需核验", "regulatory", ["暂不登记", "需要核验"], c.Regulatory ? "需要核验" : "暂不登记");
        var logistics = Choice("物流包装需提前准备", "logistics", ["暂不登记", "需要"], c.Logistics ? "需要" : "暂不登记");
        var mode = Choice("计划运输方式", "mode", ["暂未知", "海运", "空运", "快递", "铁路", "公路", "多式联运"], "暂未知");
        // Index 0 means no planned transport, and an enum value n maps to index n+1, so the list
        // order must follow TransportMode.
        mode.SelectedIndex = c.PlannedTransport is null ? 0 : (int)c.PlannedTransport + 1;
        // Only requested-trigger definitions are listed, and checked indices map back to this
        // array in Commit.
        var definitions = s.Readiness.Definitions().Where(d => d.Trigger == "requested").ToArray();
        var requests = new CheckedListBox { Height = 160 };
        // With no Requested set, every item starts unchecked.
        foreach (var d in definitions) requests.Items.Add(d.Title, c.Requested?.Contains(d.Id) == true);
        Field("客户明确要求 / 适用事项", requests);
        var reason = Input("依据/原因", "reason", c.Reason);
        // Index 0 of the transport choice becomes null; otherwise subtracting one undoes the
        // offset used when the choice was prefilled.
        Commit = () => s.Readiness.Configure(order, new(tax.SelectedIndex == 1, agency.SelectedIndex == 1, regulatory.SelectedIndex == 1, logistics.SelectedIndex == 1, [.. requests.CheckedIndices.Cast<int>().Select(i => definitions[i].Id)], mode.SelectedIndex == 0 ? null : (TransportMode)(mode.SelectedIndex - 1), reason.Text));
    }
}
