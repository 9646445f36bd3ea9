/*
 * Records a new inquiry as one business order. It captures the main product, destination, an
 * optional approximate quantity and unit, and optional customer text, with any number of extra
 * product lines. Extra lines live as a JSON array in a hidden field: each click on the add link
 * opens an InquiryExtraLineForm, appends its result and rewrites that field. The field's change
 * handler then rebuilds the in-memory list and the summary label. On save, the main item is placed
 * first, followed by the extras, and the order is created once through the workflow coordinator.
 */
namespace TradeAssistant.Desktop;
using TradeAssistant.Core;

/// <summary>询盘采用“先形成业务，再补全细节”的同一个向导。</summary>
public sealed class GuidedInquiryForm : EditorForm
{
    public TradeAssistant.Core.BusinessOrder? CreatedOrder { get; private set; }
    public GuidedInquiryForm(AppSession s) : base("收到新询盘", "先记下知道的内容。大约数量保持待确认，客户资料和完整规格稍后补。")
    {
        var kind = Choice("用于哪类业务", "businessKind", new[] { "正式业务", "测试业务 TEST" }, "正式业务"); var product = Input("客户想买什么？", "inquiryProduct"); var country = Input("目的国家 / 地区", "inquiryCountry");
        var quantity = Input("大约数量（可留空）", "inquiryQuantity"); var unit = new BusinessUnitChoice(s, "inquiryUnit"); Field("数量单位", unit);
        // The source box starts hidden and only appears while the checkbox is ticked, but its text
        // is passed on save either way.
        var source = Input("客户消息 / 产品链接", "inquirySource", "", true); SetFieldVisible(source, false); var expand = new CheckBox { Text = "补充客户消息或链接", AutoSize = true };
        Field("补充资料", expand); expand.CheckedChanged += (_, _) => SetFieldVisible(source, expand.Checked);
        var extra = new List<OrderItem>();
        var added = FlowUi.Label("");
        Field("其他产品", added);
        var extraDraft = Input("", "inquiryExtraDraft", "[]");
        SetFieldVisible(extraDraft, false);
        // This handler is the only place the extra list and its label are rebuilt, so every change
        // must go through the hidden field's text.
        extraDraft.TextChanged += (_, _) =>
        {
            var decoded = OrderService.Decode<OrderItem[]>(extraDraft.Text);
            // Capping extras at 99 keeps the order at 100 products once the main one is added; the
            // throw happens before the list is cleared, so the previous lines stay.
            if (decoded.Length > 99) throw new ArgumentException("每笔业务最多100个产品。");
            extra.Clear();
            // Quantity status is recomputed from the value rather than trusted from the JSON: a
            // null quantity becomes UNKNOWN and any number becomes CONFIRMED.
            extra.AddRange(decoded.Select(x => x with { QuantityStatus = x.Quantity is null ? InformationStatus.UNKNOWN : InformationStatus.CONFIRMED }));
            // For example, a line named A with quantity 50 and unit box shows as "A / 约50 box".
            added.Text = string.Join("\n", extra.Select(x => x.Name + " / " + (x.Quantity == null ? "数量待确认" : "约" + x.Quantity + " " + x.Unit)));
        };
        var addLine = new LinkLabel { Text = "＋ 添加另一个产品 / 型号", AutoSize = true, Name = "inquiryAddLine" };
        Field("还有其他产品吗？", addLine);
        IncludeQuestion(addLine);
        ShowWithQuestion(added, addLine);
        addLine.LinkClicked += (_, _) =>
        {
            using var form = new InquiryExtraLineForm(s);
            // A cancelled dialog or a null Value leaves the draft untouched.
            if (WorkspaceAdapter.ShowWorkspace(form, this) == DialogResult.OK && form.Value != null) extraDraft.Text = OrderService.Json(extra.Append(form.Value).ToArray());
        };
        SaveButton.Text = "保存询盘，看看下一步";
        Commit = () =>
        {
            // A blank quantity stays null. Zero, negatives or unparsable text are rejected.
            decimal? qv = null; if (!string.IsNullOrWhiteSpace(quantity.Text)) { if (!decimal.TryParse(quantity.Text, out decimal q) || q <= 0) throw new ArgumentException("请填正数；只是大约数量也可以，未知时留空。"); qv = q; }
            // 询盘仍是一条业务单（后续会增加更多产品或型号）；第二个型号不能变成被丢弃的空表单。
            if (CreatedOrder == null)
            {
                // Selecting index 1 marks the order as a test.
                var created = new GuidedWorkflowCoordinator(s).CreateInquiry(new OrderDraft { IsTest = kind.SelectedIndex == 1, Country = country.Text, Progress = FlowLabels.Progress[1], Items = new[] { new OrderItem { Name = product.Text, Quantity = qv, Unit = unit.Code, QuantityStatus = qv is null ? InformationStatus.UNKNOWN : InformationStatus.CONFIRMED } }.Concat(extra).ToArray() }, source.Text);
                // Keeping the created order makes a repeated Commit a no-op instead of creating a
                // second order.
                CreatedOrder = created;
            }
        };
    }
}

/// <summary>在一个业务里继续加独立型号；已加的行保留，取消只关闭这层输入框。</summary>
public sealed class InquiryExtraLineForm : EditorForm
{
    /// <summary>
    /// Stays null until Commit succeeds; the caller checks it together with the OK result.
    /// </summary>
    public TradeAssistant.Core.OrderItem? Value { get; private set; }
    public InquiryExtraLineForm(AppSession s) : base("添加一个产品或型号", "只需知道产品是什么，其他信息可稍后补充。")
    {
        var name = Input("产品 / 型号", "extraName");
        var qty = Input("大约数量", "extraQuantity");
        var unit = new BusinessUnitChoice(s, "extraUnit");
        Field("数量单位", unit);
        Commit = () =>
        {
            if (string.IsNullOrWhiteSpace(name.Text)) throw new ArgumentException("请填写产品名称。");
            // Parsed with the invariant culture, so the decimal separator is a period.
            decimal? qv = string.IsNullOrWhiteSpace(qty.Text) ? null : decimal.Parse(qty.Text, System.Globalization.CultureInfo.InvariantCulture);
            // The pattern is false for null, so only a supplied zero or negative value is
            // rejected.
            if (qv is <= 0) throw new ArgumentException("数量须大于零，未知可以留空。");
            Value = new OrderItem { Name = name.Text, Quantity = qv, Unit = unit.Code, QuantityStatus = qv is null ? InformationStatus.UNKNOWN : InformationStatus.CONFIRMED };
        };
    }
}
