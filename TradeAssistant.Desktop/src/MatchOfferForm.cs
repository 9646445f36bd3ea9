/*
 * Defines a form for recording a manufacturer offer against an order item. The offer links to the
 * item's current customer requirement and stores only the supplier, an optional MOQ and its unit,
 * and the source text; every other offer field starts empty.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class MatchOfferForm : EditorForm
{
    public MatchOfferForm(AppSession s, string order, string item) : base("厂家方案", "先建立厂家方案，再逐项确认型号、材料、包装等；不自动复制客户需求冒充厂家承诺。")
    {
        var suppliers = s.Masters.Search("supplier").Where(x => x.Enabled).ToArray(); var supplier = Choice("厂家", "matchSupplier", suppliers.Select(x => x.Name).ToArray(), suppliers.FirstOrDefault()?.Name ?? "");
        // The MOQ unit defaults to the order item's own unit. Single throws unless exactly one
        // item in the order has this id.
        var source = Input("厂家依据", "matchOfferSource"); var moq = Input("最低起订量（可空）", "matchMoq"); var unit = Input("MOQ单位", "matchMoqUnit", s.Orders.Get(order).Items.Single(i => i.Id == item).Unit);
        SaveButton.Text = "保存方案";
        // A customer requirement and a selected supplier must both exist first. A blank MOQ is
        // stored as null; otherwise PricingUi.Number parses it, for example "500" gives 500. The
        // offer is saved with version 0.
        Commit = () => { var r = s.Matching.Current(order, item) ?? throw new ArgumentException("请先建立客户需求。"); if (supplier.SelectedIndex < 0) throw new ArgumentException("请先建立厂家资料。"); s.Matching.SaveOffer(new("", 0, order, item, suppliers[supplier.SelectedIndex].Id, r.Id, new(), null, string.IsNullOrWhiteSpace(moq.Text) ? null : PricingUi.Number(moq.Text, "MOQ"), unit.Text, Array.Empty<string>(), new(), Array.Empty<string>(), source.Text, "", "", "MATCH-1.0", null, null, null, null, null), 0); };
    }
}
