/*
 * Lets the user allocate one shipment's settlement to a contract line of its baseline, passing
 * weight, amount, source and confirmation to the session's pricing service on save.
 */
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class ShipmentPricingForm : EditorForm
{
    public ShipmentPricingForm(AppSession s, ShipmentRecord shipment) : base("确认本批结算分配", "按实际重量的混装货物需逐项分配净重，合计等于本批实际净重；固定总金额需确认每批金额，不能重复整单收费。")
    {
        var b = s.Baselines.Get(shipment.BaselineId).Data; var items = b.Terms.Lines;
        // Choices follow the order of the term lines, with the first line preselected.
        var pick = Choice("本批产品", "settlementShipmentItem", items.Select(l => l.Name).ToArray(), items[0].Name);
        var weight = Input("本产品实际净重KG（重量结算）", "shipmentSettlementKg"); var money = Input("本批分配金额（固定金额）", "shipmentSettlementAmount"); var source = Input("双方确认 / 称重依据", "shipmentSettlementSource");
        var confirm = new CheckBox { Name = "shipmentSettlementConfirm", Text = "已核对本批实际资料与合同规则", AutoSize = true }; Field("确认", confirm);
        // The selected index maps back to the same term line; a blank weight or amount is sent as
        // null rather than parsed.
        SaveButton.Text = "保存本批结算依据"; Commit = () => s.PricingExperience.ConfirmAllocation(shipment.Id, items[pick.SelectedIndex].Id, string.IsNullOrWhiteSpace(weight.Text) ? null : PricingUi.Number(weight.Text, "净重"), string.IsNullOrWhiteSpace(money.Text) ? null : PricingUi.Number(money.Text, "分配金额"), source.Text, confirm.Checked);
    }
}
