/*
 * Lets a user record which conditions of one supplier proposal the customer has accepted. For each
 * requirement field the proposal has one confirmed value, and the form shows it with a checkbox. A
 * text box records how the customer confirmed. On commit it requires at least one tick, a source
 * note and an unchanged proposal version. It then copies the current requirement, replaces the
 * ticked fields with manual confirmed evidence, and saves the result as a new requirement.
 */
using System.Drawing;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class CustomerOfferConfirmationForm : EditorForm
{
    public CustomerOfferConfirmationForm(AppSession s, string order, string item, SupplyProposal offer) : base("客户确认了哪些方案条件？", "只勾选客户已经明确接受的内容；没有勾选的保持原状。原始需求和旧版本继续保留。")
    {
        if (offer.OrderId != order || offer.ItemId != item) throw new ArgumentException("这个厂家方案不属于当前产品。");
        // The name carries the item, proposal id and version, so the form is tied to that exact
        // proposal version.
        Name = "CustomerOfferConfirmation:" + item + ":" + offer.Id + ":" + offer.Version;
        var current = s.Matching.Current(order, item) ?? throw new ArgumentException("请先记录客户需求。");
        var product = s.Orders.Get(order).Items.Single(x => x.Id == item);
        Field("本次产品", FlowUi.Label(product.Name));
        var selections = new List<(string Id, RequirementEvidence Evidence, CheckBox CheckBox)>();
        foreach (var field in s.Matching.Fields(order, item))
        {
            var values = offer.Fields.GetValueOrDefault(field.Id) ?? [];
            // Skips fields with no evidence, with unconfirmed or blank entries, or with differing
            // value/unit pairs; these are compared untrimmed here.
            if (values.Length == 0 || values.Any(x => !x.Confirmed || string.IsNullOrWhiteSpace(x.Value)) || values.Select(x => (x.Value, x.Unit)).Distinct().Count() != 1) continue;
            var value = values[0];
            var display = value.Value + " " + value.Unit;
            // For text over 45 characters the checkbox gets a generic label, and the full value
            // appears in a read-only, wrapping box 90 pixels high.
            var checkBox = new CheckBox { Name = "acceptOffer-" + field.Id, Text = display.Length > 45 ? "客户已明确确认这项内容" : display, AutoSize = true, Checked = false, MaximumSize = new Size(460, 0) };
            if (display.Length > 45)
            {
                var readable = Input(field.Chinese, "acceptOfferValue-" + field.Id, display, true);
                readable.ReadOnly = true;
                readable.WordWrap = true;
                readable.ScrollBars = ScrollBars.Vertical;
                readable.Height = 90;
                Field("确认这项", checkBox);
            }
            else Field(field.Chinese, checkBox);
            selections.Add((field.Id, value, checkBox));
        }
        // When nothing is selectable the form still opens, but commit then always fails at the
        // empty-selection check.
        if (selections.Count == 0) Field("下一步", FlowUi.Label("厂家尚无明确条件，请返回核对厂家回复。"));
        var source = Input("客户如何确认的？", "acceptOfferSource");
        source.PlaceholderText = "例如：客户邮件、电话确认，或本次人工记录说明";
        SaveButton.Text = "保存客户已确认的条件";
        Commit = () =>
        {
            var accepted = selections.Where(x => x.CheckBox.Checked).ToArray();
            if (accepted.Length == 0) throw new ArgumentException("请只勾选客户已经确认的条件；尚未确认可以返回继续其他工作。");
            if (string.IsNullOrWhiteSpace(source.Text)) throw new ArgumentException("请简要记录客户如何确认，方便以后追溯。");
            if (s.Matching.Offers(order).Where(x => x.Id == offer.Id).MaxBy(x => x.Version)?.Version != offer.Version) throw new ArgumentException("厂家方案已经变化，请返回重新核对后再确认。");
            // Copying the current fields keeps every field that was not ticked as it was.
            var fields = current.Fields.ToDictionary(x => x.Key, x => x.Value);
            // Each accepted field becomes one manual, confirmed entry whose source joins the
            // record text, the user's note, and the proposal id with its version, for example
            // "V3".
            foreach (var selected in accepted) fields[selected.Id] = [new(selected.Evidence.Value, selected.Evidence.Unit, ManualEntrySource.Record(s, "客户明确接受厂家方案") + "；" + source.Text.Trim() + "；厂家方案 " + offer.Id + " V" + offer.Version, RequirementSourceKind.Manual, true)];
            s.Matching.SaveRequirement(order, item, fields, "客户逐项确认厂家方案：" + source.Text.Trim(), current.Id);
        };
    }
}
