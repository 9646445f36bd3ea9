/*
 * Guides one order item through sourcing: choosing the product, remembering a supplier per item,
 * drafting or resuming an inquiry, handling the reply, and passing saved supplier offers on to
 * price checking. Refresh rebuilds the summary text, the offer chooser and the save button caption
 * from session state whenever the item changes or a sub-workspace closes. ContinueWithoutClosing
 * checks much the same state in a fixed priority order to decide which workspace opens. State is
 * shared with other screens through per-item keys "sourcing-supplier:" and "sourcing-offer:" plus
 * order and item id, and through question sets, communication progress, matching offers and
 * catalog selections.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class BeginnerSourcingForm : EditorForm
{
    /// <summary>
    /// The order must have at least one item, since o.Items[0] is the fallback when itemId is null
    /// or matches nothing.
    /// </summary>
    public BeginnerSourcingForm(AppSession s, string order, bool multiple = false, string itemId = null) : base("向厂家找合适的产品", "推荐方案仍需客户确认，不会覆盖客户要求。")
    {
        var o = s.Orders.Get(order);
        var selected = Choice("这次询问哪个产品？", "beginnerSourceItem",
            o.Items.Select(i => i.Name).ToArray(), o.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? o.Items[0].Name);
        // FindIndex gives -1 for a null or unknown itemId and Math.Max turns that into 0; an
        // itemId matching the third item gives index 2.
        selected.SelectedIndex = Math.Max(0, Array.FindIndex(o.Items, i => i.Id == itemId));
        // With a single item the chooser is hidden, but its SelectedIndex still drives every
        // lookup below.
        SetFieldVisible(selected, o.Items.Length > 1);
        var summary = FlowUi.Label("", 10); Field("", summary);
        // Only the placeholder at first; Refresh fills in offers and shows the chooser only when
        // there is more than one.
        var offerChoice = Choice("这次联系哪家方案的厂家？", "beginnerOfferChoice", new[] { "请选择" }, "请选择");
        SetFieldVisible(offerChoice, false);
        var seeAll = new LinkLabel { Text = "查看本步骤全部内容 ▾", Name = "beginnerSupplyAll", AutoSize = true };
        Field("", seeAll); seeAll.LinkClicked += (a, b) =>
        {
            // Opens the matching workspace for the selected item with no offer id; Refresh follows
            // because the workspace can change saved offers.
            using var work = new RequirementMatchingForm(s, order, o.Items[selected.SelectedIndex].Id, null, true);
            WorkspaceAdapter.ShowWorkspace(work, this);
            Refresh();
        };
        var alreadyHave = new LinkLabel { Name = "sourceHaveMaterials", Text = "我已经有厂家资料", AutoSize = true };
        Field("", alreadyHave); alreadyHave.LinkClicked += (a, b) =>
        {
            using var cards = new KnownSupplierMaterialForm(s, order, o.Items[selected.SelectedIndex].Id);
            WorkspaceAdapter.ShowWorkspace(cards, this);
            Refresh();
        };
        // Builds the detailed inquiry text. Only seven field keys are kept, labelled from the
        // field definitions or by the raw key, and each value is marked as customer-confirmed or
        // pending. A default QuantityStatus drops the approximate-quantity prefix; with no kept
        // fields a no-style-specified sentence is used instead.
        string Data(OrderItem item)
        {
            var snapshot = s.Matching.Current(order, item.Id);
            var definitions = s.Matching.Fields(order, item.Id);
            var set = string.Join("；", (snapshot?.Fields ?? new()).Where(pair => pair.Key is "Model" or "Color" or "Specifications" or "Material" or "Packing" or "Quality" or "Customization")
                .Select(pair => (definitions.FirstOrDefault(d => d.Id == pair.Key)?.Chinese ?? pair.Key) + "：" + string.Join(" / ", pair.Value.Select(v => v.Value + (v.Confirmed ? "（客户明确）" : "（待确认）")))));
            return o.Country + "客户需要" + (item.QuantityStatus == default ? "" : "约") + item.Quantity + item.Unit + item.Name + "。" + (set.Length == 0 ? "目前未指定具体款式。" : "当前资料：" + set + "。") + "请推荐适合此数量的方案；如与上述要求不同，请明确说明。请提供型号、规格、材质、MOQ、价格及币种、生产周期、标准包装和重量。";
        }
        // Shorter fixed wording; it serves only as a second text Pending can recognise in an
        // already sent question.
        string Message(OrderItem item) => o.Country + "客户需要约" + item.Quantity + item.Unit + item.Name + "。请推荐适合此数量的常规款，提供型号、规格、材质、MOQ、价格及币种、生产周期、标准包装和重量。";
        // First supplier question set for that contact that lists the item id or holds a question
        // whose text equals Data or Message. Data is recomputed from the current snapshot, so
        // after the fields change only the ItemIds test can still find an old question.
        QuestionSet Pending(string factory, OrderItem item) => s.SmartAssist.Questions(order).FirstOrDefault(q => q.Role == MessageRole.Supplier && q.Contact == factory && (q.ItemIds?.Contains(item.Id) == true || q.Questions.Any(a => a.Text == Data(item) || a.Text == Message(item))));
        // A received supplier set for this item, or one with no ItemIds when the order has one
        // item, is ignored while the same contact has another set for the item still waiting, so a
        // newer open inquiry hides an older answer.
        QuestionSet Received(OrderItem item) => s.SmartAssist.Questions(order).FirstOrDefault(q => q.Role == MessageRole.Supplier && (q.ItemIds?.Contains(item.Id) == true || (q.ItemIds is null && o.Items.Length == 1)) && s.Communication.Progress(order, q.Id).Received && !s.SmartAssist.Questions(order).Any(n => n.Contact == q.Contact && n.Role == q.Role && (n.ItemIds?.Contains(item.Id) == true || (n.ItemIds is null && o.Items.Length == 1)) && s.Communication.Progress(order, n.Id).Waiting));
        // Offers the latest catalog selection only while saved offers number at most one, carry no
        // price and all come from the catalog library source. It is also withheld while the
        // catalog supplier has a waiting question for this item; Single requires the selected
        // version to appear exactly once in the history.
        CatalogSelection CatalogPick(OrderItem item)
        {
            var saved = SourcingProgress.Read(s, order, item.Id).Offers;
            if (saved.Length > 1 || saved.Any(x => x.PriceId != null) || saved.Any(x => !x.Source.StartsWith("厂家资料库 "))) return null;
            var pick = s.SupplierCatalog.Selections(order).LastOrDefault(x => x.ItemId == item.Id);
            if (pick is null) return null;
            var version = s.SupplierCatalog.History(pick.CatalogId).Single(x => x.Version == pick.CatalogVersion);
            var company = s.Masters.Get(version.SupplierId);
            if (company is null || s.SmartAssist.Questions(order).Any(q => q.Role == MessageRole.Supplier && q.Contact == company.Name && q.ItemIds?.Contains(item.Id) == true && s.Communication.Progress(order, q.Id).Waiting)) return null;
            return pick;
        }
        void Refresh()
        {
            s.Communication.ReconcileReplies(order);
            // Grouping by Id and keeping the last record counts repeated records of one offer
            // once, in their latest state.
            var offers = s.Matching.Offers(order).Where(x => x.ItemId == o.Items[selected.SelectedIndex].Id).GroupBy(x => x.Id).Select(g => g.Last()).ToArray();
            // A recalculated set of options must never be mistaken for consent to
            // quote. Preserve only the explicit supplier choice, if it still exists.
            var offerText = offerChoice.Text; offerChoice.Items.Clear(); offerChoice.Items.Add("请选择");
            // Captions are supplier name plus a 1-based position, so the second offer reads
            // ".../方案2".
            foreach (var offer in offers) offerChoice.Items.Add(s.Masters.Get(offer.SupplierId)?.Name + " / 方案" + (Array.IndexOf(offers, offer) + 1));
            // FindStringExact returns -1 when the earlier caption no longer exists, which Math.Max
            // turns into the placeholder.
            offerChoice.SelectedIndex = Math.Max(0, offerChoice.FindStringExact(offerText)); SetFieldVisible(offerChoice, offers.Length > 1);
            summary.Text = offers.Length == 0 ? "先选择一家厂家，询问适合当前数量的常规款。" : multiple ? "已保留 " + offers.Length + " 个厂家方案，各方案独立核对。" : "已保留厂家候选，接下来询问价格和包装。";
            // A single offer counts as priced if either its grouped record or any raw record with
            // the same id has a PriceId.
            SaveButton.Text = offers.Length == 0 ? "选择厂家并准备询价" : offers.Length > 1 ? "下一步" : offers[0].PriceId != null || s.Matching.Offers(order).Any(x => x.Id == offers[0].Id && x.PriceId != null) ? "核对厂家方案，继续算价" : "向厂家询价";
            // Without offers, the supplier remembered for this item decides between a waiting
            // message and a ready-to-ask caption.
            if (offers.Length == 0)
            {
                var supplierId = s.ReadState("sourcing-supplier:" + order + ":" + o.Items[selected.SelectedIndex].Id);
                var supplier = supplierId is null ? null : s.Masters.Get(supplierId);
                if (supplier is not null)
                {
                    var drafted = Pending(supplier.Name, o.Items[selected.SelectedIndex]);
                    if (drafted is not null && s.Communication.Progress(order, drafted.Id).Waiting)
                        { summary.Text = "✓ 已向" + supplier.Name + "发送询问。当前无需重复操作，正在等待回复。"; SaveButton.Text = supplier.Name + "回复了"; }
                    else SaveButton.Text = "准备向" + supplier.Name + "询价";
                }
            }
            // Later steps overwrite earlier text: a waiting single offer, a received reply, a
            // remembered priced plan, saved offers, then a catalog pick, so the last one that
            // applies wins.
            if (offers.Length == 1 && Pending(s.Masters.Get(offers[0].SupplierId)?.Name, o.Items[selected.SelectedIndex]) is { } sent && s.Communication.Progress(order, sent.Id).Waiting) { summary.Text = "✓ 已选择厂家并准备询价\n✓ 已确认发送\n● 正在等待厂家回复\n○ 整理厂家方案\n○ 选择报价方案"; SaveButton.Text = "厂家回复了"; }
            var received = Received(o.Items[selected.SelectedIndex]);
            if (received is not null) { var p = s.Communication.Progress(order, received.Id); summary.Text = "✓ 已收到" + received.Contact + "的回复。" + (p.ToReview.Length > 0 ? "下一步核对回复内容。" : "未回答事项已逐项记住，可以继续整理厂家方案。"); SaveButton.Text = p.ToReview.Length > 0 ? "核对回复，继续" : "整理厂家方案，继续"; }
            // A saved supplier plan is already the recovery point; do not repeat
            // giant source data or Confirm Supply after a plain form close.
            var scoped = SourcingProgress.Read(s, order, o.Items[selected.SelectedIndex].Id).Offers;
            var remembered = s.ReadState("sourcing-offer:" + order + ":" + o.Items[selected.SelectedIndex].Id);
            // FindIndex gives -1 when nothing is remembered or the remembered offer is gone, and
            // the chooser is then left alone.
            var plan = Array.FindIndex(scoped, x => x.Id == remembered);
            // SelectedIndex is plan + 1 because slot 0 is the placeholder. The scoped offers are
            // grouped as the chooser's list is, so the index is the same in both.
            if (plan >= 0) { offerChoice.SelectedIndex = plan + 1; if (scoped[plan].PriceId != null || s.Matching.Offers(order).Any(x => x.Id == scoped[plan].Id && x.PriceId != null)) { summary.Text = "✓ 已保存本产品的厂家报价。下一步核对方案是否满足客户需求，再继续算价。"; SaveButton.Text = "核对厂家方案，继续算价"; } }
            // Saved offers take over from the reply text unless that reply still has items to
            // review.
            if (scoped.Length > 0 && (received is null || s.Communication.Progress(order, received.Id).ToReview.Length == 0)) { summary.Text = "✓ 厂家方案已保存。下一步核对当前方案和采购价格；已收到的询价无需重复发送。"; SaveButton.Text = "核对厂家方案，继续算价"; }
            // A curated catalogue is an explicit per-order selection. Recovery must
            // survive application restart and must not fall through to the older
            // enter-quotation step.
            var pick = CatalogPick(o.Items[selected.SelectedIndex]);
            // Without a catalog pick the earlier text stands.
            if (pick is null) return;
            var v = s.SupplierCatalog.History(pick.CatalogId).Single(x => x.Version == pick.CatalogVersion);
            summary.Text = "已选厂家目录：" + v.Product.Sku + "。下一步核对本次数量与报价条件，参考价格仍待确认。"; SaveButton.Text = "核对已选厂家资料";
        }
        // Runs once at construction and again on every product change.
        selected.SelectedIndexChanged += (a, b) => Refresh(); Refresh();
        ContinueWithoutClosing = () =>
        {
            var item = o.Items[selected.SelectedIndex];
            var offers = SourcingProgress.Read(s, order, item.Id).Offers;
            var received = Received(item);
            // Unreviewed items in a received reply take precedence over every other action.
            if (received is not null && s.Communication.Progress(order, received.Id).ToReview.Length > 0)
            {
                using var card = new GuidedReplyForm(s, order, received.Role, received.Contact, received.Id);
                WorkspaceAdapter.ShowWorkspace(card, this); Refresh(); return true;
            }
            // A recognized, not-yet-saved supplier plan needs precedence over the normal
            // sourcing card, otherwise the primary action re-enters supplier selection.
            else if (received is not null && offers.Length == 0) { var replyMessage = s.SmartAssist.Messages(order).First(m => s.SmartAssist.ForMessage(m.Id).Context.PreviousQuestions?.Id == received.Id); using var planForm = new GuidedSupplyPlanForm(s, order, item.Id, s.ReadState("sourcing-supplier:" + order + ":" + item.Id), null, replyMessage.Id); WorkspaceAdapter.ShowWorkspace(planForm, this); Refresh(); return true; }
            // A catalog pick is reviewed before any offer or supplier step.
            if (CatalogPick(item) is { } catalogPick) { CatalogOfferWorkspace.Review(s, order, catalogPick, this); Refresh(); return true; }
            // With several offers the placeholder is rejected by throwing, with the message shown
            // to the user.
            if (offers.Length > 1 && offerChoice.SelectedIndex == 0) throw new ArgumentException("请选择本次需要处理的厂家方案。");
            if (offers.Length > 0)
            {
                // One offer is used whatever the chooser shows; otherwise SelectedIndex 2 maps to
                // offers[1], which assumes the chooser order matches SourcingProgress order.
                using var quote = new RequirementMatchingForm(s, order, item.Id, offers[offers.Length == 1 ? 0 : offerChoice.SelectedIndex - 1].Id, true);
                // Only an OK result from price checking closes this form with OK.
                if (WorkspaceAdapter.ShowWorkspace(quote, this) == DialogResult.OK) { DialogResult = DialogResult.OK; Close(); }
            }
            else if (offers.Length == 0)
            {
                var supplierKey = "sourcing-supplier:" + order + ":" + item.Id;
                var supplierId = s.ReadState(supplierKey);
                var supplier = supplierId is null ? null : s.Masters.Get(supplierId);
                // A missing or disabled supplier opens selection; cancelling leaves state
                // unchanged, and the chosen id is saved under the per-item key.
                if (supplier is null || !supplier.Enabled)
                {
                    using var pick = new SupplierSelectionForm(s);
                    if (WorkspaceAdapter.ShowWorkspace(pick, this) != DialogResult.OK) return true;
                    supplierId = pick.SupplierId;
                    s.SaveState(supplierKey, supplierId);
                    supplier = s.Masters.Get(supplierId);
                }
                // A waiting inquiry to this supplier reopens its reply form instead of drafting a
                // second message.
                var pending = Pending(supplier.Name, item);
                if (pending is not null && s.Communication.Progress(order, pending.Id).Waiting) { using var waiting = new GuidedReplyForm(s, order, pending.Role, pending.Contact, pending.Id); WorkspaceAdapter.ShowWorkspace(waiting, this); }
                // The per-product supplier selection is retained across a restart. This
                // first card composes one concrete message; it does not imply a global
                // supplier with every assistance item.
                else using (var card = new GuidedResolutionForm(s, order, new("Other", "向厂家询问", "先取得厂家实际可提供的方案。", "", Data(item), MessageRole.Supplier, "pricing_ready", false, "needs", ["Price", "Specification", "MOQ", "LeadTime", "Packing", "Weight"], [item.Id]), supplierName: supplier.Name)) WorkspaceAdapter.ShowWorkspace(card, this);
                // Refresh picks up the supplier, draft or reply state the workspace may have
                // saved.
                Refresh(); return true;
            }
            // Reached after the offer workspace closes without OK, so the form stays open with
            // refreshed text.
            Refresh(); return true;
        };
    }
}
