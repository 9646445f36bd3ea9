/*
 * Four editor dialogs for confirming a deal, plus one help panel, all built in their constructors.
 * The three forms derived from EditorForm add their inputs through Field/Input/Choice and set
 * Commit to a delegate. Commit throws ArgumentException to refuse a save, or writes the result
 * through the session services (Negotiation or Orders). Two of them reach further dialogs through
 * WorkspaceAdapter.ShowWorkspace: the supplier check opens a revision form, and the product picker
 * opens the supplier catalog. GuidedContextForm is a plain Form whose buttons show or hide help
 * text and forward to a reply callback.
 */
using System.ComponentModel;
using System.Text.Json;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

/// <summary>
/// Shows the customer requirement beside the supplier promise for one item of a solution version
/// and records a confirmed supplier price for it.
/// </summary>
public sealed class DealSupplierReviewForm : EditorForm
{
    public DealSupplierReviewForm(AppSession s, SolutionVersion v,
        string quote, string item) : base("核对这个产品的厂家条件",
        "左右内容分别代表客户要求和厂家承诺。未确认可返回；真实差异不能仅勾选为一致。")
    {
        // Each Single call throws unless exactly one match exists, so the version must hold
        // exactly one offer link for the item, and that offer must exist at the linked id and
        // version.
        var link = v.Offers.Single(x => x.ItemId == item);
        var offer = s.Matching.Offers(v.OrderId).Single(x => x.Id == link.OfferId &&
            x.Version == link.Version);
        var price = s.PricingExperience.SupplierPrices(v.OrderId).Single(
            x => x.Id == offer.PriceId);
        var product = v.Pricing.Products.Single(x => x.ItemId == item);
        Input("厂家原报价与来源", "dealSupplierOriginal",
            $"{product.Name}\r\n{s.Masters.Get(offer.SupplierId)?.Name}\r\n" +
            $"{price.Price} {price.Currency} / {price.Basis.Per} {price.Basis.Unit}\r\n" +
            $"适用数量：{price.Quantity} {price.Scope?.QuantityUnit ?? product.InputUnit}\r\n" +
            $"{NegotiationService.SupplierValidity(price)}\r\n{price.Source}", true,
            false).ReadOnly = true;
        // Keeps only the blocking rows of this offer. MOQ, Quantity and PriceConditions are left
        // out because quantity and price are confirmed through the rebuilt price record in Commit.
        var rows = s.Negotiation.Match(v, SpecStage.BeforeDeal, false).Single(
            x => x.ProposalId == offer.Id).Rows
            .Where(x => x.Blocking && x.Field is not ("MOQ" or "Quantity" or "PriceConditions"))
            .ToArray();
        var editors = new List<(MatchRow Row, TextBox Customer, TextBox Supplier)>();
        foreach (var row in rows)
        {
            var customer = Input(row.Name + " · 客户要求", "dealCustomer_" +
                row.Field, row.Customer, false, false);
            var offered = Input(row.Name + " · 厂家提供", "dealSupplier_" +
                row.Field, row.Supplier, false, false);
            // Only Quality, Delivery and TradeTerm have recorded terms to compare; any other field
            // yields an empty string, which adds no label. TradeTerm joins the term and the named
            // place with a space.
            var existing = row.Field switch
            {
                "Quality" => v.Terms.Quality,
                "Delivery" => v.Terms.Delivery,
                "TradeTerm" => $"{v.Terms.TradeTerm} {v.Terms.NamedPlace}",
                _ => "",
            };
            if (existing.Length > 0)
                Field("已有成交记录供核对", FlowUi.Label(existing));
            editors.Add((row, customer, offered));
        }
        // Index 0 means still pending, 1 an explicit valid-until date, and 2 a confirmation given
        // today. The default is index 1 when the price already carries ValidUntil, otherwise index
        // 0.
        var validity = Choice("厂家现在怎样确认价格有效？", "dealPriceValidity",
            ["尚未说明，继续待确认", "厂家给了明确有效日期", "厂家今天明确确认本次数量和条件适用"],
            price.ValidUntil is not null ? "厂家给了明确有效日期" : "尚未说明，继续待确认");
        var until = DateInput("厂家提供的有效日期", "dealSupplierUntil",
            price.ValidUntil);
        validity.SelectedIndexChanged += (_, _) => SetFieldVisible(until,
            validity.SelectedIndex == 1);
        // The handler only runs on later changes, so this call applies the visibility for the
        // default choice.
        SetFieldVisible(until, validity.SelectedIndex == 1);
        // The stored tax status is preselected only when it is exactly one of the two listed
        // values; anything else starts as unstated.
        var tax = Choice("此采购价格的税费约定", "dealSupplierTax",
            ["厂家未说明", "含税", "未税", "按厂家明确书面约定"],
            new[] { "含税", "未税" }.Contains(price.TaxStatus) ? price.TaxStatus :
            "厂家未说明");
        var evidence = Input("本次双方确认记录（电话可手工记录）", "dealSupplierEvidence",
            "", true, false);
        var buyer = new CheckBox { Text = "客户已明确确认以上客户要求",
            Name = "dealBuyerChecked", AutoSize = true }; Field("客户确认", buyer);
        var supplier = new CheckBox { Text = "厂家已按以上条件确认价格、数量及供应方案",
            Name = "dealSupplierChecked", AutoSize = true }; Field("厂家确认", supplier);
        var panel = new FlowLayoutPanel { AutoSize = true }; Field("尚未明确时", panel);
        // The request text is built once, from values at construction time, and lists every
        // remaining difference row's question on its own line.
        GuidancePanel.AddCopy(panel, "复制给厂家的补问", $"请确认{product.Name}，数量{product.InputQuantity} {product.InputUnit}，" +
            $"价格{price.Price} {price.Currency}/{price.Basis.Per} {price.Basis.Unit}现在是否适用，" +
            "并说明有效期、税费及以下差异：\n" + string.Join("\n", rows.Select(x => x.Question)),
            "dealSupplierAsk"); FlowUi.Button(panel, "产品或价格改变，另建修订方案",
            "dealSupplierRevision", () =>
            {
                using var revision = new SolutionRevisionForm(s, v);
                WorkspaceAdapter.ShowWorkspace(revision, this);
            });
        SaveButton.Text = "保存确认，返回成交核对";
        Commit = () =>
        {
            // Throwing blocks the save. A pending validity choice, a missing confirmation tick or
            // empty evidence all refuse, so a waiting user returns without saving.
            if (validity.SelectedIndex == 0 || !buyer.Checked || !supplier.Checked ||
                string.IsNullOrWhiteSpace(evidence.Text)) throw new ArgumentException(
                    "尚未确认时可返回继续等待；保存确认需要双方条件和本次厂家价格依据。");
            var date = DateValue(until);
            // A date equal to today passes; only a missing date or an earlier one is rejected, and
            // nothing is extended automatically.
            if (validity.SelectedIndex == 1 && (date is null ||
                date < DateOnly.FromDateTime(DateTime.Today)))
                throw new ArgumentException("厂家有效期未填写或已过期，请记录最新确认；不会自动续期。");
            var source = $"{ManualEntrySource.Record(s, "成交前双方核对")}；{evidence.Text}";
            // ValidUntil is kept only for choice 1 and TransactionConfirmation only for choice 2,
            // so the two never coexist. The scope and quantity are reset to the product's input
            // unit and quantity, and MessageId is cleared.
            var next = price with
            {
                ValidUntil = validity.SelectedIndex == 1 ? date : null,
                TransactionConfirmation = validity.SelectedIndex == 2
                    ? new(DateOnly.FromDateTime(DateTime.Today), source) : null,
                Trust = UnitTrust.Confirmed, TaxStatus = tax.Text, Source = source,
                MessageId = null, Date = DateOnly.FromDateTime(DateTime.Today),
                Scope = new(product.InputUnit, UnitTrust.Confirmed, null, "SP-1.0"),
                Quantity = product.InputQuantity,
            };
            // Every difference row is sent with the edited customer and supplier texts and both
            // flags set to true.
            s.Negotiation.ConfirmDealSupplier(v.OrderId, quote, v.Version, item,
                editors.Select(x => new DealFieldConfirmation(x.Row.Field,
                    x.Customer.Text, x.Supplier.Text, true, true)).ToArray(), next, source, true);
        };
    }
}
/// <summary>
/// Replaces one cost's estimate with an amount confirmed by its provider, for a given quote and
/// version.
/// </summary>
public sealed class DealCostReviewForm : EditorForm
{
    public DealCostReviewForm(AppSession s, SolutionVersion v, string quote,
        CostItem cost) : base("核对这项费用", "预估不会自动成为确认费用。请记录费用提供方的新确认；" +
        "未知金额不能用零代替。")
    {
        var category = s.Pricing.Catalog().Categories.Single(x => x.Code == cost.Category)
            .Name;
        // A cost with no ItemId belongs to the whole order; otherwise the item must map to exactly
        // one product.
        var target = cost.ItemId is null ? "整笔业务共同费用" : v.Pricing.Products.Single(
            x => x.ItemId == cost.ItemId).Name;
        // A null amount is shown as unknown rather than zero; the basis line only names a unit
        // basis for per-input-unit costs.
        Input("原记录", "dealCostOriginal", $"{category} · {target}\r\n" +
            $"{cost.Amount?.ToString() ?? "未知"} {cost.Currency} / " +
            $"{(cost.Basis is CostBasis.PerInputUnit ? cost.PricingBasis?.ToString() ?? "每原始单位" : "整项费用")}\r\n" +
            $"{PricingUi.Certainty(cost.Certainty)}\r\n{cost.Source}\r\n影响采购成本、报价及预计利润。",
            true, false).ReadOnly = true;
        var amount = Input("费用提供方确认的金额", "dealCostAmount", cost.Amount?.ToString() ?? "",
            false, false);
        var source = Input("谁确认、确认了什么（含费用范围）", "dealCostEvidence", "",
            true, false);
        var yes = new CheckBox { Text = "已取得明确金额和费用范围；不是仍在估算",
            Name = "dealCostConfirmed", AutoSize = true }; Field("明确确认", yes);
        SaveButton.Text = "保存费用确认，返回成交核对";
        Commit = () =>
        {
            // An empty amount is refused, so an unknown amount can never be saved as zero;
            // PricingUi.Number parses the text.
            if (string.IsNullOrWhiteSpace(amount.Text)) throw new ArgumentException(
                "金额尚未明确，可返回保留待确认。");
            var record = ManualEntrySource.Record(s, "费用核对") + "；" + source.Text;
            if (string.IsNullOrWhiteSpace(source.Text)) throw new ArgumentException(
                "请记录本次费用确认来源。");
            // Certainty becomes Actual and the date becomes today whatever the tick box says; the
            // tick box state is passed separately as the last argument.
            s.Negotiation.ConfirmDealCost(v.OrderId, quote, v.Version,
                cost with { Amount = PricingUi.Number(amount.Text, "金额"),
                    Certainty = CostCertainty.Actual,
                    Source = record, Date = DateOnly.FromDateTime(DateTime.Today) },
                record, yes.Checked);
        };
    }
}
/// <summary>
/// Points one order item at an existing enabled product, or opens the supplier catalog instead.
/// </summary>
public sealed class ExistingProductSelectionForm : EditorForm
{
    public ExistingProductSelectionForm(AppSession s, string order, string item) :
        base("选择一款已有产品", "这是一款准备向客户介绍的产品；客户原始要求和历史版本继续保留。")
    {
        var products = s.Masters.Search("product", "").Where(p => p.Enabled).ToArray();
        // This form closes with OK only when the catalog dialog reports that a selection was made;
        // otherwise it stays open.
        void OpenCatalog()
        {
            using var d = new SupplierCatalogForm(s, order, item);
            WorkspaceAdapter.ShowWorkspace(d, this);
            if (!d.SelectionMade) return;
            DialogResult = DialogResult.OK; Close();
        }
        var pick = new ComboBox { Name = "existingProduct", DropDownStyle =
            ComboBoxStyle.DropDownList, DisplayMember = "Name" };
        pick.Items.AddRange(products); Field("准备介绍哪款产品？", pick);
        var detail = FlowUi.Label(""); Field("已有资料", detail);
        // With an empty product library the save button opens the catalog instead of committing,
        // and returning true keeps this form open.
        if (products.Length == 0)
        {
            SetFieldVisible(pick, false); detail.Text = "企业产品库还没有产品。可以先从厂家提供的产品资料中选择，不会自动变成客户确认的要求。";
            SaveButton.Text = "从厂家产品资料库选择";
            ContinueWithoutClosing = () => { OpenCatalog(); return true; };
        }
        else
        {
            var supplier = new LinkLabel{Text="从厂家产品资料库选择",Name="existingSupplierCatalog",AutoSize=true};
            Field("也可以",supplier); supplier.LinkClicked += (_,_)=>OpenCatalog();
        }
        pick.SelectedIndexChanged += (_, _) => { if (pick.SelectedItem is MasterRecord p)
            detail.Text = p.Value("Model") + "\n" + p.Value("Specifications"); };
        if(products.Length!=0) SaveButton.Text="采用这款产品，继续";
        // Only the matching item is replaced. ProductVersionId is cleared, and the update passes
        // the order revision that was just read.
        Commit=()=>{
        if (pick.SelectedItem is not MasterRecord product) throw new ArgumentException(
                "请选择一款已有产品；也可以返回让厂家推荐。");
        var current=s.Orders.Get(order);
        s.Orders.Update(order, current.Revision, OrderService.DraftOf(current) with
        {Items=current.Items.Select(i=>i.Id==item?i with{ProductId=product.Id,
            ProductVersionId=null,Name=product.Name}:i).ToArray()});};
    }
}
/// <summary>
/// Side help for one task: toggled explanation text, a reply callback, and the order's newest
/// message.
/// </summary>
public sealed class GuidedContextForm : Form
{
    public GuidedContextForm(AppSession s, string order, string task,
        string explanation, Action reply)
    {
        this.Text = "这一步的帮助"; MinimumSize = new(260,300); Size = new(300,620);
        UiAppearance.ApplyWindow(this);
        var body = new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,
            FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new(10)};
        Controls.Add(body);
        // Appends a label capped at 265 pixels wide so text wraps inside the narrow window.
        Label Text(string? text, int size=10)
        {
            var l=FlowUi.Label(text,size); l.MaximumSize=new(265,0); body.Controls.Add(l); return l;
        }
        Text("",16);
        Text(task,12);
        var help=Text(explanation,10); help.Visible=false;
        FlowUi.Button(body,"看不懂这一项","guidedContextExplain",()=>help.Visible=!help.Visible);
        var choosing=Text("",10); choosing.Visible=false;
        FlowUi.Button(body,"不知道怎么选","guidedContextChoose",()=>choosing.Visible=!choosing.Visible);
        var alternatives=s.Orders.Todos(order).Where(t=>t.Status==TodoStatus.Waiting).ToArray();

        FlowUi.Button(body,"粘贴客户 / 厂家 / 货代消息","guidedContextReply",reply);
        // Only the first message returned is shown, hidden until the check box is ticked.
        var latest=s.SmartAssist.Messages(order).FirstOrDefault();
        if(latest is not null) {
            var text=Text(latest.Original,10); text.Visible=false;
            var toggle=new CheckBox{Text="查看消息来源",AutoSize=true};
            toggle.CheckedChanged += (_,_)=>text.Visible=toggle.Checked;
            body.Controls.Add(toggle);
        }
    }
}
