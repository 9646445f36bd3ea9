/*
 * Two editor dialogs built on EditorForm drive order-level steps through AppSession services.
 * MaterialAttachmentForm lets the user pick one existing attachment of an order or product and
 * choose an audience. On commit it records a manually reviewed authorization through s.Materials.
 * NegotiationForm lists the order's solution versions and its READY or SENT quotes that no
 * negotiation link uses yet. A shared refresh closure keeps the save caption and a read-only
 * summary in sync, and the save button and tool buttons route the user into other workspace
 * dialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop
{
    public sealed class MaterialAttachmentForm : EditorForm
    {
        public MaterialAttachmentForm(AppSession s, string order, string product)
            : base("审核附件适用对象", "附件正文不自动识别。请先查看原文件，确认没有内部成本、他方信息或银行敏感资料后，记录明确授权。")
        {
            // With no product, candidates come from every item snapshot of the order, and
            // duplicates are removed; a null snapshot or null attachment list counts as none. With
            // a product, its master attachment list is used as is.
            var ids = product == null ? s.Orders.Get(order).Items.SelectMany(i => i.ProductSnapshot?.Attachments ?? Array.Empty<string>()).Distinct().ToArray() : s.Masters.Get(product).Attachments;
            // Each attachment is read once to get its display name; files keeps the same order as
            // the choice entries after the placeholder.
            var files = ids.Select(id => new { id, name = s.Masters.ReadAttachment(id).Name }).ToArray();
            // Index 0 is the placeholder, so choice index n refers to files[n - 1].
            var file = Choice("产品已有附件", "materialAttachment", new[] { "请选择" }.Concat(files.Select(f => f.name)).ToArray(), "请选择");
            // The audience is stored by position: Commit casts SelectedIndex to MaterialAudience,
            // so the order of MaterialUi.Audiences has to match the enum values.
            var audience = Choice("允许对象", "materialAttachmentAudience", MaterialUi.Audiences, MaterialUi.Audiences[0]);
            var reason = Input("审核依据", "materialAttachmentReason", "", true);
            var checkedFile = new CheckBox { Name = "materialAttachmentChecked", Text = "我已查看原附件并确认适合此对象", AutoSize = true };
            Field("人工审核", checkedFile);
            SaveButton.Text = "保存对象授权";
            Commit = () =>
            {
                // Both the placeholder check and the manual confirmation box must pass; the thrown
                // ArgumentException stops the commit.
                if (file.SelectedIndex == 0 || !checkedFile.Checked) { throw new ArgumentException("请先选附件并核实内容。"); }
                // Example: choosing the third entry (index 2) authorizes files[1].id.
                s.Materials.AllowAttachment(files[file.SelectedIndex - 1].id, (MaterialAudience)audience.SelectedIndex, reason.Text);
            };
        }
    }

    public sealed class NegotiationForm : EditorForm
    {
        public NegotiationForm(AppSession s, string order)
            : base("上拓外贸业务助手 · 方案与客户反馈", "方案和历史报价分别保留。客户目标价只是测算，不会直接改变销售报价。")
        {
            Text = "上拓外贸业务助手 · 方案与客户反馈";
            // versions is reassigned by the reload paths below, and closures such as current and
            // refresh read the captured variable, so they see the new array.
            var versions = s.Negotiation.Solutions(order);
            var items = versions.Select(x => $"{x.Name} V{x.Version}").ToArray();
            // The last listed version is preselected. With no versions, one placeholder item is
            // shown, and current() still rejects it because index 0 of an empty array yields null.
            var pick = Choice("当前正在谈", "solutionPick", items.Length == 0 ? new[] { "尚未建立方案" } : items, items.LastOrDefault() ?? "尚未建立方案");
            var summary = Input("当前情况", "solutionSummary", "", true); summary.ReadOnly = true;
            // Existing quotations can become the answer to a new customer feedback round.
            // The quotation itself is not the agreement until the normal confirmation path has run.
            var unbound = s.Pricing.Quotes(order).Where(q => (q.Status == QuoteStatus.READY || q.Status == QuoteStatus.SENT) && !s.Negotiation.Quotes(order).Any(l => l.QuoteId == q.Version.Id)).ToArray();
            // The quotes offered here were collected once when the form opened and are not rebuilt
            // after the continue action.
            var unboundPick = Choice("客户这次回复哪份报价", "solutionUnboundQuote", unbound.Select(q => $"报价 V{q.Version.Version} · {q.Version.Customer.Total} {q.Version.Customer.Currency}").ToArray(), "");
            SetFieldVisible(unboundPick, unbound.Length > 0);
            // Preselecting the first entry keeps unboundPick.SelectedIndex valid for the save
            // path, which indexes unbound directly.
            if (unbound.Length > 0) { unboundPick.SelectedIndex = 0; }
            var quotationActions = new FlowLayoutPanel { AutoSize = true }; Field("继续已有报价", quotationActions); quotationActions.Visible = unbound.Length > 0;
            Func<SolutionVersion> current = () => versions.ElementAtOrDefault(pick.SelectedIndex) ?? throw new ArgumentException("请先建立独立方案。");
            // refresh recomputes visibility, the save caption and the summary; it runs at start,
            // on every picker change and after child dialogs.
            Action refresh = () =>
            {
                SetFieldVisible(pick, versions.Length > 0);
                SetFieldVisible(quotationActions, versions.Length > 0 && unbound.Length > 0);
                // This caption covers the general case; the branches below may override it for a
                // version that is already agreed or has a draft quote linked.
                SaveButton.Text = versions.Length == 0 ? (unbound.Length > 0 ? "沿用报价，核对成交条件" : "先核对客户需求与厂家方案") : "继续处理客户反馈";
                if (versions.Length == 0)
                {
                    summary.Text = unbound.Length > 0 ? "已有报价可以继续。将带入该版本的产品、数量、价格和文件条件供核对；不会自动确认成交。" : "先核对客户需求与厂家方案，完成本方案成本计算后保存。";
                }
                else if (pick.SelectedIndex >= 0)
                {
                    var x = current();
                    // A version counts as agreed when the negotiation's current record names the
                    // same solution id and version number; ?. covers an order with no current
                    // record.
                    if (s.Negotiation.Current(order)?.SolutionId == x.Id && s.Negotiation.Current(order).SolutionVersion == x.Version) { SaveButton.Text = "准备形式发票 / 销售合同"; }
                    else
                    {
                        var link = s.Negotiation.Quotes(order).LastOrDefault(l => l.SolutionId == x.Id && l.SolutionVersion == x.Version);
                        // Only the last link for this exact version is checked, and only a DRAFT
                        // status changes the caption.
                        if (link != null && s.Pricing.Get(link.QuoteId).Status == QuoteStatus.DRAFT) { SaveButton.Text = "核对并准备本方案报价"; }
                    }
                    var e = s.Negotiation.Events(order).LastOrDefault(e => e.SolutionId == x.Id && e.SolutionVersion == x.Version);
                    // The summary shows the latest feedback note for this version, every included
                    // cost whose certainty is not Actual, then calculator warnings followed by the
                    // version's open uncertainties.
                    summary.Text = $"当前正在谈：{x.Name} V{x.Version}\r\n报价：{x.Terms.Total} {x.Terms.Currency}\r\n客户反馈：{e?.Note ?? "暂无反馈"}\r\n" +
                        string.Join("\r\n", x.Pricing.Costs.Where(c => c.Included && c.Certainty != CostCertainty.Actual).Select(c => "🟡 尚未确认费用：" + c.Category)) + "\r\n" +
                        string.Join("\r\n", PrecisionCalculator.Calculate(x.Pricing, s.Pricing.Catalog(), s.Pricing.Policy()).Warnings.Concat(x.Uncertainties.Select(u => "⚠ 待确认：" + u.Description)));
                }
            };
            // The chosen quote is captured as a solution version; the list reloads only if that
            // dialog returns OK.
            FlowUi.Button(quotationActions, "沿用这份报价，核对成交条件", "solutionContinueQuotation", () =>
            {
                var q = unbound.ElementAtOrDefault(unboundPick.SelectedIndex) ?? throw new ArgumentException("请选择客户回复的报价。");
                using var f = new SolutionCaptureForm(s, order, q.Version.Id, false);
                if (WorkspaceAdapter.ShowWorkspace(f, this) == DialogResult.OK)
                {
                    versions = s.Negotiation.Solutions(order);
                    // The picker is rebuilt from the reloaded list, and its last entry is selected
                    // so the view moves to the end of the returned list.
                    pick.Items.Clear(); pick.Items.AddRange(versions.Select(x => $"{x.Name} V{x.Version}").ToArray());
                    pick.SelectedIndex = versions.Length - 1; refresh();
                }
            });
            // This first refresh sets captions and visibility before the form is shown.
            pick.SelectedIndexChanged += (_, _) => refresh(); refresh();
            SaveButton.Name = "solutionFeedback";
            // The save button lands here, and the checks run in this order: no versions yet,
            // selected version already agreed, a DRAFT quote linked, otherwise feedback entry.
            // Every branch refreshes and returns true.
            ContinueWithoutClosing = () =>
            {
                if (versions.Length == 0)
                {
                    if (unbound.Length > 0)
                    {
                        // With no versions, the selected unbound quote is captured; if there is
                        // none, the user goes to requirement matching first.
                        using (var f = new SolutionCaptureForm(s, order, unbound[unboundPick.SelectedIndex].Version.Id, false)) if (WorkspaceAdapter.ShowWorkspace(f, this) == DialogResult.OK)
                            {
                                versions = s.Negotiation.Solutions(order); pick.Items.Clear(); pick.Items.AddRange(versions.Select(x => $"{x.Name} V{x.Version}").ToArray()); pick.SelectedIndex = versions.Length - 1;
                            }
                    }
                    else { using (var f = new RequirementMatchingForm(s, order, null, null, true)) { WorkspaceAdapter.ShowWorkspace(f, this); } }
                    refresh(); return true;
                }
                // current() throws if the picker does not point at a real version.
                var x = current();
                if (s.Negotiation.Current(order)?.SolutionId == x.Id && s.Negotiation.Current(order).SolutionVersion == x.Version)
                {
                    // An agreed version opens the document hub with the quote id held on the
                    // current record.
                    using (var f = new DocumentHubForm(s, s.Negotiation.Current(order).QuoteId, true))
                    {
                        WorkspaceAdapter.ShowWorkspace(f, this);
                        refresh();
                        return true;
                    }
                }
                var pending = s.Negotiation.Quotes(order).LastOrDefault(l => l.SolutionId == x.Id && l.SolutionVersion == x.Version);
                if (pending != null && s.Pricing.Get(pending.QuoteId).Status == QuoteStatus.DRAFT)
                {
                    // A new customer round produces a pricing draft, not a quotation.
                    // Keep that footprint and hand the user to the same guided correction.
                    var workspace = WorkspaceAdapter.Find(this);
                    // Inside a workspace host, the route switch is queued with BeginInvoke so it
                    // runs after this handler returns; without a host, the guided quotation dialog
                    // opens modally.
                    if (workspace != null) BeginInvoke(() => workspace.OpenRoute("quotation"));
                    else using (var f = new GuidedQuotationForm(s, order)) WorkspaceAdapter.ShowWorkspace(f, this);
                }
                else
                {
                    using (var f = new NegotiationFeedbackForm(s, x, null)) { WorkspaceAdapter.ShowWorkspace(f, this); }
                }
                refresh(); return true;
            };
            // Secondary tools stay hidden until the toggle is checked.
            var more = new FlowLayoutPanel { AutoSize = true, Visible = false };
            var toggle = new CheckBox { Name = "solutionMore", Text = "查看其他方案 / 历史报价与工具", AutoSize = true };
            Field("更多", toggle); Field("方案工具", more);
            toggle.CheckedChanged += (_, _) => more.Visible = toggle.Checked;
            FlowUi.Button(more, "提出成交后订单变更", "solutionBaselineRevision", () =>
            {
                using var f = new DealTextForm("brilaria · 为什么修改成交条件", "客户变更依据", "");
                if (WorkspaceAdapter.ShowWorkspace(f, this) == DialogResult.OK)
                {
                    // The revision is created only after the reason dialog returns OK, and its
                    // stored reason is echoed in the follow-up notice.
                    var r = s.Baselines.CreateRevision(order, f.Value);
                    using var g = new DealTextForm("订单变更草稿已建立", "后续处理", "请在需求与厂家方案核对中选择本次订单变更，再建立新方案。确认成交时将沿用该变更版本。\r\n" + r.Reason);
                    WorkspaceAdapter.ShowWorkspace(g, this);
                }
            });
            FlowUi.Button(more, "核对客户需求与厂家方案", "solutionMatching", () => { using var f = new RequirementMatchingForm(s, order, null, null, true); WorkspaceAdapter.ShowWorkspace(f, this); });
            FlowUi.Button(more, "核算当前方案成本", "solutionCalculate", () => { using var f = new PricingHubForm(s, order); WorkspaceAdapter.ShowWorkspace(f, this); });
            // This is the same reload as after continuing a quote, but no quote id is passed to
            // the capture form.
            FlowUi.Button(more, "从已核算报价保存方案", "solutionSave", () => { using var f = new SolutionCaptureForm(s, order, null, false); if (WorkspaceAdapter.ShowWorkspace(f, this) == DialogResult.OK) { versions = s.Negotiation.Solutions(order); pick.Items.Clear(); pick.Items.AddRange(versions.Select(x => $"{x.Name} V{x.Version}").ToArray()); pick.SelectedIndex = versions.Length - 1; refresh(); } });
            FlowUi.Button(more, "整理客户消息并确认候选", "solutionCommunication", () => { using var f = new CommunicationCockpitForm(s, order, null, MessageRole.Customer, null, null); WorkspaceAdapter.ShowWorkspace(f, this); });
            // refresh runs whatever the dialog returns, so a newly adopted feedback event shows in
            // the summary.
            FlowUi.Button(more, "采用已确认客户反馈", "solutionImportFeedback", () => { using var f = new SolutionFeedbackImportForm(s, current()); WorkspaceAdapter.ShowWorkspace(f, this); refresh(); });
            FlowUi.Button(more, "修订当前方案并重新核价", "solutionRevise", () =>
            {
                using var f = new SolutionRevisionForm(s, current());
                if (WorkspaceAdapter.ShowWorkspace(f, this) == DialogResult.OK)
                {
                    versions = s.Negotiation.Solutions(order); pick.Items.Clear(); pick.Items.AddRange(versions.Select(x => $"{x.Name} V{x.Version}").ToArray()); pick.SelectedIndex = versions.Length - 1; refresh();
                }
            });
            FlowUi.Button(more, "查看完整方案对照", "solutionCompare", () =>
            {
                // Versions are grouped by solution id, and only the last entry of each group, in
                // the order Solutions returned, is compared. Only match rows whose status is
                // neither Equal nor NotApplicable are listed with their reason.
                var body = string.Join("\r\n\r\n", versions.GroupBy(x => x.Id).Select(g => g.Last()).Select(x => $"{x.Name} V{x.Version} / {x.Terms.Total} {x.Terms.Currency} / {x.Terms.Delivery} / {x.Terms.Packing}\r\n" + string.Join("；", s.Negotiation.Match(x, SpecStage.BeforeDeal, false).SelectMany(m => m.Rows).Where(r => r.Status != MatchStatus.Equal && r.Status != MatchStatus.NotApplicable).Select(r => r.Name + "：" + r.Why))));
                using var f = new DealTextForm("brilaria · 方案事实对照（内部资料）", "各方案事实，不做最佳排名", body); WorkspaceAdapter.ShowWorkspace(f, this);
            });
            FlowUi.Button(more, "确认成交方案", "solutionAccept", () =>
            {
                var x = current();
                // Acceptance needs a quote link for this exact solution version, and the last such
                // link supplies the quote id.
                var link = s.Negotiation.Quotes(order).LastOrDefault(l => l.SolutionId == x.Id && l.SolutionVersion == x.Version) ?? throw new ArgumentException("请先绑定当前方案报价。");
                using var f = new SolutionAcceptanceForm(s, x, link.QuoteId, ""); WorkspaceAdapter.ShowWorkspace(f, this); refresh();
            });
            // Commit does nothing here; this form's work happens through ContinueWithoutClosing
            // and the tool buttons.
            Commit = () => { };
        }
    }
}
