/*
 * Builds a dialog for confirming one recognized item from a communication record and recording it
 * through GuidedWorkflowCoordinator.ConfirmAndLink. The constructor reads the candidate, the
 * message, the order items, the saved supplier offers and the negotiation quotes from the session.
 * It then lays out wide checks and captioned field rows, and picks a command set from the
 * candidate's Field. Value rows stay hidden until field mode is checked. Other commands open
 * specialized forms through WorkspaceAdapter.ShowWorkspace, and some close this dialog when those
 * report OK. Any command failure shows in ErrorLabel.
 */
using TradeAssistant.Core;
using System.Globalization;

namespace TradeAssistant.Desktop;

public sealed class GuidedCandidateForm : EditorForm
{
    public GuidedCandidateForm(
        AppSession session,
        CommunicationItem item,
        AssistCandidate? candidate = null,
        string? sourceText = null) : base("向导识别确认")
    {
        // The candidate falls back to item.Candidate and throws when both are null, so the rest of
        // the constructor can assume one is present.
        candidate ??= item.Candidate ?? throw new ArgumentException("这条沟通记录没有识别内容。");
        CommunicationMessage message = session.SmartAssist.Message(item.MessageId);
        TextBox source = Multiline(sourceText ?? candidate.Raw);
        CheckBox expand = AddCheck("显示原文");
        CheckBox fieldActions = AddCheck("确认要记入的内容、产品或厂家方案");
        // Field mode starts on only for a Product candidate that is not Pending and whose Value
        // finds at least one supplier in the master search.
        fieldActions.Checked = candidate.Field == "Product" && candidate.Certainty != CandidateCertainty.Pending &&
            session.Masters.Search("supplier", candidate.Value).Any();
        EventHandler focusFields = (_, _) => source.Visible = expand.Checked;
        expand.CheckedChanged += focusFields;
        // Called once so the initial state applies; the source text starts hidden because expand
        // starts unchecked.
        focusFields(null, EventArgs.Empty);
        OrderItem[] products = session.Orders.Get(item.OrderId).Items.ToArray();
        ComboBox product = AddCombo("产品", new[] { "暂不指定" }.Concat(products.Select(p => p.Name)).ToArray());
        // Index 0 is the placeholder, so products[i] sits at combo index i+1. If the candidate
        // item is products[2], the index is 3; a null or unknown ItemId gives 0.
        product.SelectedIndex = candidate.ItemId != null && products.Any(p => p.Id == candidate.ItemId) ? Array.FindIndex(products, p => p.Id == candidate.ItemId) + 1 : 0;
        // Offers are limited to this order's items, and to the candidate's item when it has one;
        // GroupBy keeps the last entry returned for each Id.
        SupplyProposal[] offers = session.Matching.Offers(item.OrderId).Where(o => products.Any(p => p.Id == o.ItemId) &&
            (candidate.ItemId == null || o.ItemId == candidate.ItemId)).GroupBy(o => o.Id).Select(g => g.Last()).ToArray();
        // With offers present, combo index i+1 maps to offers[i]; with none, the single
        // placeholder is index 0.
        ComboBox offer = AddCombo("厂家方案", offers.Length == 0 ? new[] { "未保存厂家方案" } : new[] { "请选择厂家方案" }
            .Concat(offers.Select(o => session.Masters.Get(o.SupplierId).Name + " / " +
                products.First(p => p.Id == o.ItemId).Name + " / V" + o.Version)).ToArray());
        // Prefers an offer for the candidate's item whose supplier name equals the message
        // contact; the default tuple has a null o when there is no match.
        var preferred = offers.Select((o, index) => (o, index)).FirstOrDefault(x => x.o.ItemId == candidate.ItemId &&
            session.Masters.Get(x.o.SupplierId)?.Name == message.Contact);
        // No offers gives 0, no preferred offer gives 1 (the first offer), and a preferred offer
        // at index 2 gives 3.
        offer.SelectedIndex = offers.Length == 0 ? 0 : preferred.o == null ? 1 : preferred.index + 1;
        TextBox value = AddText("值"), unit = AddText("单位");
        ComboBox currency = AddCombo("币种", new[] { "暂不指定" }
            .Concat(session.Pricing.Catalog().Currencies.Select(x => x.Code)).ToArray());
        TextBox note = AddText("备注");
        ComboBox feedback = AddCombo("沟通反馈", new[] { "暂不反馈" }.Concat(session.Negotiation.Quotes(item.OrderId)
            .Select(l => { var a = session.Negotiation.Get(item.OrderId, l.SolutionId, l.SolutionVersion); return a.Name + " V" + a.Version + " / 报价V" + session.Pricing.Get(l.QuoteId).Version.Version; })).ToArray());
        // Feedback index i+1 maps to links[i], so both Quotes calls must return the quotes in the
        // same order.
        SolutionQuote[] links = session.Negotiation.Quotes(item.OrderId);
        var ack = AddCheck("我确认这条识别可以记录到外贸工作台", true);
        Action refresh = () => new GuidedWorkflowCoordinator(session).RefreshPendingMessage(item.Id);
        // The label is chosen once from the initial mode.
        Button save = Command(fieldActions.Checked ? "保存识别" : "打开专用向导", () =>
        {
            // Outside full field mode the value rows are hidden, so the first click opens them.
            if (!fieldActions.Checked) { fieldActions.Checked = true; return; }
            if (!ack.Checked) throw new ArgumentException("尚未核实的内容请继续询问，或保存为临时方案。");
            var fieldProductId = product.SelectedIndex <= 0 ? null : products[product.SelectedIndex - 1].Id;
            // A chosen offer must belong to the chosen product, because each offer's ItemId
            // matched an order item.
            if (offer.SelectedIndex > 0 && offers[offer.SelectedIndex - 1].ItemId != fieldProductId)
                throw new ArgumentException("所选厂家方案与产品不一致，请重新选择。");
            // Currency index 0 is sent as an empty string, and the offer and feedback placeholders
            // are sent as null.
            new GuidedWorkflowCoordinator(session).ConfirmAndLink(item.Id, item.Version, new CandidateConfirmation(
                value.Text, unit.Text, currency.SelectedIndex == 0 ? "" : currency.Text,
                note.Text, fieldProductId, true), offer.SelectedIndex > 0 ? offers[offer.SelectedIndex - 1].Id : null,
                feedback.SelectedIndex > 0 ? links[feedback.SelectedIndex - 1].QuoteId : null);
            DialogResult = DialogResult.OK; Close();
        });
        Button specializedSave = Command("按厂家报价保存", () =>
        {
            if (product.SelectedIndex <= 0) throw new ArgumentException("请先选择对应产品。");
            var line = session.Orders.Get(item.OrderId).Items.Single(x => x.Id == products[product.SelectedIndex - 1].Id);
            // For a non-Price candidate whose line unit, once normalized, is not in the pricing
            // catalog, the quantity and unit form runs first and this click ends. An OK from that
            // form closes this dialog.
            if (candidate.Field != "Price" && !session.Pricing.Catalog().Units.Any(u =>
                u.Code == PricingService.NormalizeUnit(line.Unit)))
            {
                using var quantityUnit = new GuidedQuantityUnitForm(session, item.OrderId, line.Id);
                if (WorkspaceAdapter.ShowWorkspace(quantityUnit, this) == DialogResult.OK)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
                return;
            }
            // With no saved offer, the supply plan form opens; the supplier is prefilled only when
            // exactly one enabled supplier has the contact's name.
            if (offers.Length == 0)
            {
                var suppliers = session.Masters.Search("supplier", "").Where(x => x.Enabled && x.Name == message.Contact).ToArray();
                using var plan = new GuidedSupplyPlanForm(
                    session, item.OrderId, line.Id, suppliers.Length == 1 ? suppliers[0].Id : null, null, message.Id);
                if (WorkspaceAdapter.ShowWorkspace(plan, this) != DialogResult.OK) return;
                // The offers variable is replaced, and the focusMode lambda sees the new array
                // because it captures the variable. A single saved plan is selected; otherwise the
                // offer row is shown and the user picks before clicking again.
                offers = plan.Saved == null ? Array.Empty<SupplyProposal>() : new[] { plan.Saved };
                offer.Items.Clear(); offer.Items.Add("请选择厂家方案"); offer.Items.AddRange(offers.Select(o =>
                    session.Masters.Get(o.SupplierId).Name + " / " + line.Name + " / V" + o.Version).ToArray());
                offer.SelectedIndex = offers.Length == 1 ? 1 : 0;
                if (offer.SelectedIndex == 0) { SetFieldVisible(offer, true); ErrorLabel.Text = "厂家方案已保存，请选择对应方案后核对厂家价格。"; return; }
            }
            // For a non-Price candidate, the latest stored copy of the chosen proposal is read
            // again. If its Quantity field does not hold exactly one value, that field is matched
            // first and this click ends.
            if (candidate.Field != "Price" && offer.SelectedIndex > 0)
            {
                var proposal = session.Matching.Offers(item.OrderId).Last(
                    p => p.Id == offers[offer.SelectedIndex - 1].Id);
                if ((proposal.Fields.GetValueOrDefault("Quantity") ?? []).Length != 1)
                {
                    using var quantify = new GuidedMatchFieldForm(session, item.OrderId, proposal.ItemId, proposal, "Quantity");
                    WorkspaceAdapter.ShowWorkspace(quantify, this);
                    return;
                }
            }
            // A Price candidate passes its raw text; any other candidate passes the whole original
            // message.
            using var supplierPrice = new SupplierPriceForm(session, item.OrderId, products[product.SelectedIndex - 1].Id,
                candidate.Field == "Price" ? candidate.Raw : message.Original, message.Id,
                offer.SelectedIndex > 0 ? offers[offer.SelectedIndex - 1].Id : null, null);
            if (WorkspaceAdapter.ShowWorkspace(supplierPrice, this) != DialogResult.OK) return;
            // Only Price candidates are confirmed automatically after the supplier price is saved.
            if (candidate.Field != "Price") return;
            // Uses the last saved supplier price for this message and product, and only when its
            // trust is Confirmed.
            if (session.PricingExperience.SupplierPrices(item.OrderId).LastOrDefault(
                p => p.MessageId == message.Id && p.ItemId == products[product.SelectedIndex - 1].Id) is
                { Trust: UnitTrust.Confirmed } evidence)
            {
                // The price is written in invariant culture. The unit is the bare unit when Per is
                // 1; for example, Per 100 with unit kg becomes "100 kg".
                new GuidedWorkflowCoordinator(session).ConfirmAndLink(item.Id, item.Version, new CandidateConfirmation(
                    evidence.Price.ToString(CultureInfo.InvariantCulture),
                    evidence.Basis.Per == 1 ? evidence.Basis.Unit : evidence.Basis.Per + " " + evidence.Basis.Unit,
                    evidence.Currency, "已核对厂家报价证据 " + evidence.Id, evidence.ItemId, true), null, null);
                DialogResult = DialogResult.OK; Close();
            }
            else ErrorLabel.Text = "厂家报价已保存；含预估条件，仍有条件需要确认。";
        });
        Button freight = Command("保存运费证据", () =>
        {
            using var form = new FreightQuoteForm(session, item.OrderId, message.ShipmentId, null, message.Id);
            WorkspaceAdapter.ShowWorkspace(form, this);
        });
        Button resolution = Command("保存承接记录", () =>
        {
            using var form = new GuidedResolutionForm(session, item.OrderId, new ResolutionCard(
                candidate.Field, candidate.Label, candidate.Why, candidate.Value, candidate.Question,
                session.SmartAssist.Message(item.MessageId).Role, candidate.LatestNode, false, "needs", null, null), null, "");
            WorkspaceAdapter.ShowWorkspace(form, this);
        });
        Button temporary = Command("保存为临时方案", () =>
        {
            using var form = new CommunicationTemporaryForm(session, item);
            if (WorkspaceAdapter.ShowWorkspace(form, this) == DialogResult.OK) Close();
        });
        // Price and Freight candidates get their own commands; for NonConformity, the resolution
        // command replaces save.
        if (candidate.Field == "Price")
            AddCommands(save, Command("询问要补足的价格条件", () => ErrorLabel.Text = "请通过讨论询问币种、换算基准、数量或最低起订条件。"),
                specializedSave, temporary);
        else if (candidate.Field == "Freight") AddCommands(save, Command("询问要补足的起运与运费条件", () =>
            ErrorLabel.Text = "请通过讨论询问起运地、贸易条款、运费金额或免费条件。"), freight, temporary);
        else
        {
            AddCommands(
                candidate.Field == "NonConformity" ? resolution : save,
                Command("询问该风险产生原因与是否仍影响报价", () =>
                    ErrorLabel.Text = "请通过讨论询问风险是否一次性、是否影响报价，避免把异常直接写入条件。"),
                temporary);
        }
        // Adds only controls not already in Fields, so controls placed earlier are not added
        // twice.
        AddToFieldColumn(fieldActions, product, offer, value, unit, currency, note, feedback, ack);
        var rows = Fields.Controls.Cast<Control>().Where(c => Fields.GetColumn(c) == 1).ToArray();
        EventHandler focusMode = (_, _) =>
        {
            // In field mode every row shows. Otherwise the offer row shows only when offers exist,
            // and the product row shows only with more than one product and no candidate item.
            foreach (Control c in rows)
                SetFieldVisible(c, fieldActions.Checked || c == offer && offers.Length > 0 || c == product &&
                    products.Length > 1 && candidate.ItemId == null);
        };
        fieldActions.CheckedChanged += focusMode;
        // Applied once so the rows start in the correct state before any toggle.
        focusMode(null, EventArgs.Empty);
    }

    // Field rows sit in column 1 with their caption; checks and the source text span both columns,
    // so the focus toggle over column 1 never hides them.
    void Wide(Control control)
    {
        // Appends an auto-sized row; spanning both columns keeps the control out of the column-1
        // visibility toggle.
        var row = Fields.RowCount++;
        Fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        control.Dock = DockStyle.Top;
        Fields.Controls.Add(control, 0, row);
        Fields.SetColumnSpan(control, 2);
    }
    TextBox Multiline(string text)
    {
        // Read-only with a vertical scroll bar, so long source text is shown but cannot be edited.
        var box = new TextBox { Text = text, Multiline = true, ReadOnly = true, Height = 86, ScrollBars = ScrollBars.Vertical };
        Wide(box);
        return box;
    }
    CheckBox AddCheck(string text, bool value = false)
    {
        var box = new CheckBox { Text = text, Checked = value, AutoSize = true };
        Wide(box);
        return box;
    }
    ComboBox AddCombo(string label, string[] options)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        box.Items.AddRange(options);
        // The first option becomes the default; an empty list leaves SelectedIndex at -1.
        if (options.Length > 0) box.SelectedIndex = 0;
        Field(label, box);
        return box;
    }
    TextBox AddText(string label)
    {
        var box = new TextBox();
        Field(label, box);
        return box;
    }
    void AddToFieldColumn(params Control[] controls)
    {
        foreach (var control in controls.Where(c => !Fields.Controls.Contains(c))) Field("", control);
    }
    /// <summary>A command button; a failure shows in the error line and keeps the dialog open.</summary>
    Button Command(string text, Action action)
    {
        var button = new Button { Text = text, AutoSize = true, MinimumSize = new Size(115, 38) };
        button.Click += (_, _) =>
        {
            // Clears the error line first, so a message from an earlier click does not linger
            // after a success.
            try { ErrorLabel.Text = ""; action(); }
            catch (Exception ex) { ErrorLabel.Text = ex.Message; }
        };
        return button;
    }
    /// <summary>The commands take the place of the plain save button.</summary>
    void AddCommands(params Button[] buttons)
    {
        SaveButton.Visible = false;
        // Each button is moved just before the control that was last, so that control stays at the
        // end and the new buttons keep the given order ahead of it.
        foreach (var button in buttons) { Actions.Controls.Add(button); Actions.Controls.SetChildIndex(button, Actions.Controls.Count - 2); }
    }
}
