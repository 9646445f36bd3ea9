/*
 * Builds an editor that carries confirmed packing, delivery and quality conditions into draft deal
 * terms. A condition is offered only when every selected supplier proposal and the current
 * customer requirement for its item hold one confirmed value, and those values match. The user
 * ticks which conditions to adopt. On commit the form checks that no proposal or requirement has
 * changed since it opened, then writes the ticked values into Result.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class ConfirmedDealConditionsForm : EditorForm
{
    /// <summary>
    /// Starts as the passed terms, so conditions that are not ticked keep their original values.
    /// </summary>
    public DealTerms Result { get; private set; }

    public ConfirmedDealConditionsForm(AppSession s, string order, DealTerms terms, SupplyProposal[] offers) : base("复用双方已经确认的条件", "只带入所选产品的双方一致条件供成交核对；不会自动确认成交或修改旧文件。生产周期不等于实际发运日期。")
    {
        Result = terms;
        // Proposals must be non-empty, hold exactly one per item, and all belong to this order.
        if (offers.Length == 0 || offers.Select(x => x.ItemId).Distinct().Count() != offers.Length || offers.Any(x => x.OrderId != order)) throw new ArgumentException("请先选择本轮各产品的厂家方案。");
        // This snapshot of each item's requirement is compared again at commit to detect changes
        // made meanwhile.
        var requirements = offers.ToDictionary(x => x.ItemId, x => s.Matching.Current(order, x.ItemId)!);
        var selected = new List<(string Key, string Value, CheckBox Checkbox)>();
        foreach (var item in new[] { ("Packing", "包装"), ("Delivery", "交付条件"), ("Quality", "质量依据") })
        {
            var key = item.Item1;
            var title = item.Item2;
            var values = new List<string>();
            var matched = true;
            // True only for at least one entry, all confirmed and non-blank, that reduce to one
            // trimmed value/unit pair; for example, " Carton " and "Carton" count as one.
            bool Clear(RequirementEvidence[] x) => x.Length > 0 && x.All(cf => cf.Confirmed && !string.IsNullOrWhiteSpace(cf.Value)) && x.Select(cn => (cn.Value.Trim(), cn.Unit.Trim())).Distinct().Count() == 1;
            foreach (var o in offers)
            {
                var proposed = o.Fields.GetValueOrDefault(key) ?? [];
                var approved = requirements[o.ItemId]?.Fields.GetValueOrDefault(key) ?? [];
                // A single item failing for this condition drops the condition for all items.
                if (!Clear(proposed) || !Clear(approved) || proposed[0].Value.Trim() != approved[0].Value.Trim() || proposed[0].Unit.Trim() != approved[0].Unit.Trim()) { matched = false; break; }
                values.Add((proposed[0].Value + " " + proposed[0].Unit).Trim());
            }
            if (!matched) { Field(title, FlowUi.Label("存在差异或尚未双方确认，请保留原条件并逐项核对。")); continue; }
            // Shows the value once if every item agrees; otherwise one "name：value" line per item,
            // with names looked up in terms.Lines by item id.
            var value = values.Distinct().Count() == 1 ? values[0] : string.Join("\r\n", offers.Select((o, i) => terms.Lines.Single(l => l.Id == o.ItemId).Name + "：" + values[i]));
            Input(title, "confirmedDealValue-" + key, value, true).ReadOnly = true;
            var box = new CheckBox { Name = "confirmedDeal-" + key, Text = "本次成交草稿采用以上已确认内容", AutoSize = true };
            Field("采用", box);
            selected.Add((key, value, box));
        }
        SaveButton.Text = "带入成交草稿";
        Commit = () =>
        {
            if (!selected.Any(x => x.Checkbox.Checked)) throw new ArgumentException("请选择需要带入的已确认条件。");
            // Fails if any proposal is no longer its latest version or the item's current
            // requirement id differs from the snapshot.
            foreach (var o in offers)
                if (s.Matching.Offers(order).Where(x => x.Id == o.Id).MaxBy(x => x.Version)?.Version != o.Version || s.Matching.Current(order, o.ItemId)?.Id != requirements[o.ItemId]?.Id) throw new ArgumentException("客户或厂家条件已变化，请返回重新核对。");
            // Result is replaced only after every check passes; an unknown key leaves it
            // unchanged.
            foreach (var f in selected.Where(x => x.Checkbox.Checked)) Result = f.Key switch { "Packing" => Result with { Packing = f.Value }, "Delivery" => Result with { Delivery = f.Value }, "Quality" => Result with { Quality = f.Value }, _ => Result };
        };
    }
}
