/*
 * Lets the user state which catalog unit an item's quantity really uses. It loads the order and
 * the single item with the given id, then shows the recorded quantity and unit. It offers a
 * placeholder followed by the catalog units. On commit it sends an update carrying the revision
 * read at construction. Only that item's unit code is replaced, and the old unit plus the user's
 * note is stored in a confirmed field keyed "OriginalUnit:" and the item id.
 */
namespace TradeAssistant.Desktop;
using TradeAssistant.Core;

/// <summary>
/// 为无法自动判断方向的数量补充人工确认的单位标准。
/// 原始记录保持不变；提交后会成为报价转为物流时的可用标准，不触发自动转换。
/// </summary>
public sealed class GuidedQuantityUnitForm : EditorForm
{
    public GuidedQuantityUnitForm(AppSession s, string order, string item): base("确认数量单位的含义","原始单位会保留。只有你确认后才采用标准计数方式，不自动把箱、套或重量当成件数。")
    {
        Name = "guided-unit:" + item;
        var o = s.Orders.Get(order); var product = o.Items.Single(i => i.Id == item);
        Field("客户原始记录", FlowUi.Label(product.Quantity + " " + product.Unit));
        var units = s.Pricing.Catalog().Units;
        // The placeholder sits at index 0, so index n maps to units[n - 1].
        var unit = Choice("这次数量对应哪种单位", "guidedQuantityUnit", new[] { "请选择，不自动猜测" }.Concat(units.Select(u => u.Display)).ToArray(), "请选择，不自动猜测");
        var source = Input("补充说明（可空）", "guidedUnitSource", ManualEntrySource.Record(s, "用户选择数量单位"));
        UseExistingValue(source);
        Commit = () =>
        {
            // Both a real unit choice and a nonblank note are required before anything is written.
            if (unit.SelectedIndex <= 0 || string.IsNullOrWhiteSpace(source.Text)) throw new ArgumentException("请选择单位并说明依据。");
            s.Orders.Update(order, o.Revision, OrderService.DraftOf(o) with
            {
                Items = o.Items.Select(i => i.Id == item ? i with { Unit = units[unit.SelectedIndex - 1].Code } : i).ToArray(),
                Fields = new Dictionary<string, OrderField>(o.Fields)
                {
                    ["OriginalUnit:" + item] = new OrderField(product.Unit + "；" + source.Text, InformationStatus.CONFIRMED)
                }
            });
        };
    }
}
