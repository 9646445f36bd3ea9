/*
 * Lets the user pick one quote of an order and a supplier proposal for each product in that quote,
 * gather deal terms for that quote, and save them as a new or revised solution version. The
 * constructor builds every field and wires the handlers. The locals terms and forQuote hold the
 * working deal terms and the quote id they belong to. Terms come from the negotiation service's
 * prepared continuation, from a draft kept per user, order and quote through ReadState/SaveState,
 * or from the term dialogs, and each dialog rewrites that draft. Commit refuses to save until
 * terms exist for the selected quote, then builds a SolutionVersion and hands it to
 * SaveForQuotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class SolutionCaptureForm : EditorForm
{
    /// <summary>
    /// A non-null quoteId locks the form to that one quote, and proposedQuotation preselects the
    /// second origin option, which Commit maps to SolutionOrigin.Alternative.
    /// </summary>
    public SolutionCaptureForm(
        AppSession s,
        string order,
        string? quoteId = null,
        bool proposedQuotation = false)
        : base("brilaria · 保存独立方案", "选择本方案已经核算的报价和厂家方案。不会用目标价覆盖报价，也不会更改原始需求。")
    {
        KeepSingleQuestion();
        if (quoteId != null) Name = "SolutionCapture:" + quoteId;

        // With quoteId null, every quote of the order is offered; otherwise only the matching one
        // is.
        QuoteView[] quotes = [.. s.Pricing.Quotes(order).Where(x => quoteId == null || x.Version.Id == quoteId)];
        // A locked form needs exactly one match, so zero or several matches throw instead of
        // opening on an unexpected quote.
        if (quoteId != null && quotes.Length != 1) throw new ArgumentException("当前报价不存在，请返回报价页面重新打开。");
        ComboBox q = Choice("对应报价", "solutionQuote", [.. quotes.Select(x => $"报价 V{x.Version.Version} / {x.Version.Customer.Total} {x.Version.Customer.Currency}")], "");
        if (quoteId != null) { q.SelectedIndex = 0; q.Enabled = false; }
        TextBox name = Input("方案名称", "solutionName", "方案 A");
        ComboBox origin = Choice("本次报价依据", "solutionOrigin", ["按客户已明确要求", "我方 / 厂家推荐，尚未获客户接受", "其他明确方案"], "按客户已明确要求");
        TextBox evidence = Input("建立方案的依据", "solutionEvidence", multiline: true);
        TextBox logistics = Input("物流方案 / 报价依据", "solutionLogistics");
        // Grouping by Id and keeping each group's last entry lists each solution once. Entry 0 of
        // prev is the new-solution option, so existing[prev.SelectedIndex - 1] lines up with it.
        SolutionVersion[] existing = [.. s.Negotiation.Solutions(order).GroupBy(x => x.Id).Select(g => g.Last())];
        ComboBox prev = Choice("新方案还是修订", "solutionPrevious", [.. new[] { "建立独立新方案" }.Concat(existing.Select(x => x.Name + " V" + x.Version))], "建立独立新方案");
        CheckBox advanced = new() { Name = "solutionCaptureAll", Text = "查看本步骤全部内容 ▾", AutoSize = true };
        Field("", advanced);
        // All four fields follow the checkbox together; the first call hides them because the
        // checkbox starts unchecked.
        void ShowAdvanced() { foreach (Control c in new Control[] { name, evidence, logistics, prev }) SetFieldVisible(c, advanced.Checked); }
        advanced.CheckedChanged += (_, _) => ShowAdvanced();
        ShowAdvanced();
        if (proposedQuotation) origin.SelectedIndex = 1;
        // Each Offers array is in the same order as its box's items, so Box.SelectedIndex indexes
        // Offers directly; both must be replaced together.
        Dictionary<string, (ComboBox Box, SupplyProposal[] Offers)> choices = [];
        foreach (OrderItem item in s.Orders.Get(order).Items)
        {
            SupplyProposal[] offers = [.. s.Matching.Offers(order).Where(o => o.ItemId == item.Id).GroupBy(o => o.Id).Select(g => g.Last())];
            ComboBox box = Choice(item.Name + " · 厂家方案", "solutionOffer_" + item.Id, [.. offers.Select((o, index) => $"{s.Masters.Get(o.SupplierId).Name} / 方案{index + 1} · V{o.Version} / {(o.PriceId == null ? "⚠ 价格待确认" : "✓ 已绑定厂家报价")}")], "");
            choices[item.Id] = (box, offers);
        }
        // Shared by every handler and by Commit, which only accepts terms whose forQuote equals
        // the selected quote id.
        DealTerms? terms = null;
        string? forQuote = null;
        FlowLayoutPanel board = new() { AutoSize = true };
        Field("按小组核对", board);
        TextBox inherited = Input("已从本版报价带入", "solutionInherited", multiline: true);
        inherited.ReadOnly = true;
        QuoteView SelectedQuote() => quotes.ElementAtOrDefault(q.SelectedIndex) ?? throw new ArgumentException("请选择报价。");
        void ShowInherited()
        {
            QuoteView? quote = quotes.ElementAtOrDefault(q.SelectedIndex);
            // With no quote selected the set is empty, so every product box is hidden before the
            // early return.
            HashSet<string> products = quote?.Version.Internal.Input.Products.Select(p => p.ItemId).ToHashSet() ?? [];
            foreach (var (id, pair) in choices) SetFieldVisible(pair.Box, products.Contains(id));
            if (quote == null) return;
            QuotationContinuation source = s.Negotiation.PrepareQuotation(order, quote.Version.Id);
            string? draft = s.ReadState("solution-terms-draft:" + s.Auth.CurrentUser.Id + ":" + order + ":" + quote.Version.Id);
            // A non-blank saved draft takes precedence over the terms prepared from the quote.
            terms = string.IsNullOrWhiteSpace(draft) ? source.Terms : OrderService.Decode<DealTerms>(draft);
            forQuote = quote.Version.Id;
            foreach (var (id, pair) in choices)
            {
                SolutionOffer? suggested = source.SuggestedOffers.SingleOrDefault(x => x.ItemId == id);
                // A suggestion must match both offer id and version; no suggestion or no match
                // gives -1, which clears the box.
                pair.Box.SelectedIndex = suggested == null ? -1 : Array.FindIndex(pair.Offers, o => o.Id == suggested.OfferId && o.Version == suggested.Version);
            }
            inherited.Text = string.Join("\r\n", terms.Lines.Select(l => $"{l.Name} / {l.Specification} · {l.Quantity} {l.Unit} · {l.Amount} {terms.Currency}")) + "\r\n包装：" + terms.Packing + "\r\n交付：" + terms.Delivery + "\r\n付款：" + terms.Payment + "\r\n" + string.Join("\r\n", source.Warnings);
            // Name and evidence are rewritten on every quote change, replacing any text typed
            // earlier.
            name.Text = "报价 V" + quote.Version.Version + " 的成交核对";
            evidence.Text = "依据报价 V" + quote.Version.Version + " 整理交易条件，尚未确认客户接受。";
        }
        q.SelectedIndexChanged += (_, _) => ShowInherited();
        // Runs once at construction, so a locked form already has terms and forQuote set.
        ShowInherited();
        foreach (var row in choices)
        {
            FlowLayoutPanel repair = new() { AutoSize = true };
            Field("", repair);
            FlowUi.Button(repair, "核对这项厂家价格", "solutionRepairPrice_" + row.Key, () =>
            {
                (ComboBox Box, SupplyProposal[] Offers) pair = choices[row.Key];
                SupplyProposal offer = pair.Offers.ElementAtOrDefault(pair.Box.SelectedIndex) ?? throw new ArgumentException("请先在本页选择这项产品的厂家。");
                using SupplierPriceForm form = new(s, order, row.Key, "", null, offer.Id, SelectedQuote().Version.Id);
                if (WorkspaceAdapter.ShowWorkspace(form, this) != DialogResult.OK) return;
                // After the price dialog returns OK, offers are reloaded and the items rebuilt,
                // then the same offer is reselected by id alone. If it is gone the index is -1.
                SupplyProposal[] offers = [.. s.Matching.Offers(order).Where(o => o.ItemId == row.Key).GroupBy(o => o.Id).Select(g => g.Last())];
                pair.Box.Items.Clear();
                pair.Box.Items.AddRange([.. offers.Select((o, index) => $"{s.Masters.Get(o.SupplierId).Name} / 方案{index + 1} · V{o.Version} / {(o.PriceId == null ? "⚠ 价格待确认" : "✓ 已绑定厂家报价")}")]);
                choices[row.Key] = (pair.Box, offers);
                pair.Box.SelectedIndex = Array.FindIndex(offers, o => o.Id == offer.Id);
                QuotationContinuation source = s.Negotiation.PrepareQuotation(order, SelectedQuote().Version.Id);
                // The message depends on whether the freshly prepared quotation already suggests
                // this offer for the item.
                ErrorLabel.Text = source.SuggestedOffers.Any(o => o.ItemId == row.Key && o.OfferId == offer.Id) ? "厂家报价已记录，请继续核对成交条件。" : "厂家条件与这版报价成本尚未一致。请重新核算并建立新报价；旧报价保持不变。";
            });
            // Repair buttons are shown only for items that the selected quote prices; with nothing
            // selected at construction they start hidden.
            q.SelectedIndexChanged += (_, _) => SetFieldVisible(repair, SelectedQuote().Version.Internal.Input.Products.Any(p => p.ItemId == row.Key));
            if (q.SelectedIndex >= 0) SetFieldVisible(repair, SelectedQuote().Version.Internal.Input.Products.Any(p => p.ItemId == row.Key));
            else SetFieldVisible(repair, false);
        }
        // The pricing hub's result is not checked, and nothing on this form is reloaded
        // afterwards.
        FlowUi.Button(board, "按厂家最新条件重新核价", "solutionRepairCosts", () => { using PricingHubForm form = new(s, order); WorkspaceAdapter.ShowWorkspace(form, this); });
        SaveButton.Text = "保存本版成交核对";
        Button reuse = FlowUi.Button(board, "引用原方案条件供核对", "solutionReuseTerms", () =>
        {
            // Index 0 means no earlier solution, so there is nothing to copy.
            if (prev.SelectedIndex <= 0) throw new ArgumentException("请先选择要修订的原方案。");
            SolutionVersion source = existing[prev.SelectedIndex - 1];
            QuoteView quote = quotes.ElementAtOrDefault(q.SelectedIndex) ?? throw new ArgumentException("请选择报价。");
            DealTerms basis = s.Baselines.FromQuote(quote.Version.Id);
            // Lines and amounts come from the quote's own baseline. Packing, delivery, payment,
            // bank, quality, inspection, samples and other terms are copied from the earlier
            // solution, and the merged terms are normalized.
            terms = s.Baselines.Normalize(basis with { Packing = source.Terms.Packing, Delivery = source.Terms.Delivery, DeliveryDate = source.Terms.DeliveryDate, Payment = source.Terms.Payment, PaymentSchedule = source.Terms.PaymentSchedule, BankId = source.Terms.BankId, BankVersion = source.Terms.BankVersion, Quality = source.Terms.Quality, Inspection = source.Terms.Inspection, Samples = source.Terms.Samples, Other = source.Terms.Other });
            // Inverse of the origin mapping used in Commit: Original is 0, Alternative is 1, and
            // anything else is 2.
            forQuote = quote.Version.Id; name.Text = source.Name; origin.SelectedIndex = source.Origin == SolutionOrigin.Original ? 0 : source.Origin == SolutionOrigin.Alternative ? 1 : 2;
            // Saved as the draft so a later ShowInherited for this quote picks these terms up.
            s.SaveState("solution-terms-draft:" + s.Auth.CurrentUser.Id + ":" + order + ":" + quote.Version.Id, OrderService.Json(terms));
        });
        reuse.Visible = prev.SelectedIndex > 0;
        prev.SelectedIndexChanged += (_, _) => reuse.Visible = prev.SelectedIndex > 0;
        FlowUi.Button(board, "复用双方已确认条件", "solutionConfirmedTerms", () =>
        {
            QuoteView quote = quotes.ElementAtOrDefault(q.SelectedIndex) ?? throw new ArgumentException("请选择报价。");
            string key = "solution-terms-draft:" + s.Auth.CurrentUser.Id + ":" + order + ":" + quote.Version.Id;
            // When terms belong to another quote, they are reloaded from the draft or, failing
            // that, from FromQuote's baseline rather than from the prepared continuation.
            if (forQuote != quote.Version.Id) { string? draft = s.ReadState(key); terms = string.IsNullOrWhiteSpace(draft) ? s.Baselines.FromQuote(quote.Version.Id) : OrderService.Decode<DealTerms>(draft); forQuote = quote.Version.Id; }
            // Every product in the quote needs a selected offer before the confirmed-conditions
            // dialog can open.
            SupplyProposal[] offers = [.. quote.Version.Internal.Input.Products.Select(p => { var pair = choices[p.ItemId]; return pair.Offers.ElementAtOrDefault(pair.Box.SelectedIndex) ?? throw new ArgumentException("请先选择本轮各产品的厂家方案。"); })];
            using ConfirmedDealConditionsForm form = new(s, order, terms, offers);
            if (WorkspaceAdapter.ShowWorkspace(form, this) != DialogResult.OK) return;
            // On OK, the dialog's result replaces both the working terms and the stored draft.
            terms = form.Result; s.SaveState(key, OrderService.Json(terms));
        });
        // Makes two buttons, for sections 1 and 2. Copying section into option gives each lambda
        // its own value instead of the loop variable's final 3.
        for (int section = 1; section < 3; section++) { int option = section; FlowUi.Button(board, option == 1 ? "包装和交付" : "付款和质量", "solutionTerms" + option, () =>
        {
            QuoteView quote = quotes.ElementAtOrDefault(q.SelectedIndex) ?? throw new ArgumentException("请选择报价。");
            string key = "solution-terms-draft:" + s.Auth.CurrentUser.Id + ":" + order + ":" + quote.Version.Id;
            if (forQuote != quote.Version.Id) { string? draft = s.ReadState(key); terms = string.IsNullOrWhiteSpace(draft) ? s.Baselines.FromQuote(quote.Version.Id) : OrderService.Decode<DealTerms>(draft); forQuote = quote.Version.Id; }
            using DealTermsForm form = new(s, terms, option);
            if (WorkspaceAdapter.ShowWorkspace(form, this) != DialogResult.OK) return;
            terms = form.Result; s.SaveState(key, OrderService.Json(terms));
        }); }
        Commit = () =>
        {
            QuoteView quote = quotes.ElementAtOrDefault(q.SelectedIndex) ?? throw new ArgumentException("请选择报价。");
            // Rejects a save when terms were never loaded or were loaded for a different quote
            // than the one now selected.
            if (terms == null || forQuote != quote.Version.Id) throw new ArgumentException("请先核对本报价的包装、交付、付款和质量条件。");
            SolutionVersion? previous = prev.SelectedIndex > 0 ? existing[prev.SelectedIndex - 1] : null;
            // Only items priced by the chosen quote become SolutionOffers, and each must have a
            // selected proposal.
            SolutionOffer[] offers = [.. choices.Where(k => quote.Version.Internal.Input.Products.Any(p => p.ItemId == k.Key)).Select(k => { SupplyProposal proposal = k.Value.Offers.ElementAtOrDefault(k.Value.Box.SelectedIndex) ?? throw new ArgumentException("请选择各产品的厂家方案。"); return new SolutionOffer(k.Key, proposal.Id, proposal.Version, proposal.RequirementId); })];
            // A new solution gets an empty id and version 0. Only the Alternative origin adds a
            // Proposal requirement, which carries the evidence text.
            SolutionVersion captured = new(previous?.Id ?? "", 0, order, name.Text, origin.SelectedIndex == 0 ? SolutionOrigin.Original : origin.SelectedIndex == 1 ? SolutionOrigin.Alternative : SolutionOrigin.Other, offers, quote.Version.Internal.Input, terms, logistics.Text, origin.SelectedIndex == 1 ? [new("Proposal", "本报价为推荐方案，具体型号及条件仍须客户确认", true, SpecStage.BeforeProduction, evidence.Text)] : [], evidence.Text, "", "", "SOL-1.0");
            // The earlier solution's version, or 0 for a new one, goes along with the quote id.
            s.Negotiation.SaveForQuotation(captured, quote.Version.Id, previous?.Version ?? 0);
        };
    }
}
