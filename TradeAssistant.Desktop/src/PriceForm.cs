/*
 * Builds a form for recording one supplier purchase quote for a product. Whichever of the two
 * kinds the given record is, the picker offers enabled records of the other kind. Commit validates
 * the inputs and then hands both ids to AddPrice.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;

/// <summary>报价采用追加写。每保存一次都新增记录并保留此前价格。</summary>
public sealed class PriceForm : EditorForm
{
    public PriceForm(AppSession s, MasterRecord r)
        : base("记录供应商采购报价", "每次保存都会新增一条报价历史，不覆盖过去的价格。")
    {
        // A product record searches suppliers, and any other kind searches products.
        var candidates = s.Masters.Search(r.Kind == "product" ? "supplier" : "product", "")
            .Where(x => x.Enabled).ToArray();
        var select = new ComboBox { Name = "linkedRecord", DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name" };
        select.Items.AddRange(candidates);
        Field(r.Kind == "product" ? "供应商" : "产品", select);
        // With no candidates nothing is selected, so Commit rejects the save before parsing
        // anything.
        if (candidates.Length > 0) select.SelectedIndex = 0;
        var price = Input("采购价", "price");
        var currency = Input("币种（三位代码）", "currency", "USD");
        var date = DateInput("报价日期", "quoteDate", DateOnly.FromDateTime(DateTime.Today));
        var moq = Input("最低起订量", "moq", "0");
        var lead = Input("交期", "leadTime");
        var notes = Input("备注", "notes", multiline: true);
        Commit = () =>
        {
            if (select.SelectedItem is not MasterRecord linked) throw new ArgumentException("请先建立可选择的资料。");
            if (!decimal.TryParse(price.Text, out var amount) || !decimal.TryParse(moq.Text, out var quantity))
                throw new ArgumentException("采购价和最低起订量请填写数字。");
            // The product id goes first and the supplier id second, each taken from r or linked
            // according to r's kind.
            s.Masters.AddPrice(r.Kind == "product" ? r.Id : linked.Id, r.Kind == "supplier" ? r.Id : linked.Id,
                amount, currency.Text, DateValue(date) ?? throw new ArgumentException("报价日期必填。"), quantity, lead.Text, notes.Text);
        };
    }
}
