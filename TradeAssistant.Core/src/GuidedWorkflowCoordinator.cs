/*
 * Coordinates the workbench's save paths: each public method takes the session gate lock, then
 * runs its reads, checks and writes inside one s.Db.Compose call, so a single user decision is
 * saved through one call. The methods create inquiries, link buyer and product profiles, confirm
 * detected message fragments into requirements or supplier offers, regenerate candidates for a
 * resent message, turn a freight quote into cost estimates, and record a sent quotation. Checks
 * run before writes and reject bad input with ArgumentException. Revisions and versions read
 * inside the lock are passed back to the lower-level Update and Save calls.
 */
using System.Text.Json;

namespace TradeAssistant.Core;

/// <summary>
/// Single UI-facing save path for the mobile workbench. It performs all local records that one user decision
/// depends on inside one SQLite transaction, while preserving the existing lower-level confirmation rules.
/// </summary>
public sealed class GuidedWorkflowCoordinator(AppSession s)
{
    /// <summary>
    /// Every public method runs through this helper, so coordinator work is serialized on s.Gate,
    /// and Compose always runs while the lock is held.
    /// </summary>
    T Locked<T>(Func<T> work)
    {
        lock (s.Gate) return work();
    }

    /// <summary>Create an inquiry directly from customer wording, or create an empty manual inquiry.</summary>
    public BusinessOrder CreateInquiry(OrderDraft draft, string original)
        => Locked(() => s.Db.Compose(() =>
        {
            var order = s.Orders.Create(draft);
            // A null, empty or whitespace-only original creates a manual inquiry with no customer
            // message taken in.
            if (!string.IsNullOrWhiteSpace(original))
                s.Communication.Intake(order.Id, MessageRole.Customer, string.Empty, original, null, null, true);
            return order;
        }));

    /// <summary>Attach a buyer profile to an inquiry that started without one.</summary>
    public BusinessOrder AttachBuyer(string order, MasterRecord customer)
        => Locked(() => s.Db.Compose(() =>
        {
            var current = s.Orders.Get(order);
            // A linked customer is never replaced here; edits must go through the existing
            // customer record.
            if (current.CustomerId != null) throw new ArgumentException("客户已关联，请修改原客户资料。");
            var saved = s.Masters.Save(customer, false);
            // The revision read under the same lock is passed on, and only CustomerId changes in
            // the draft built from the current order.
            return s.Orders.Update(order, current.Revision, OrderService.DraftOf(current) with { CustomerId = saved.Id });
        }));

    /// <summary>Attach a product profile to one customer inquiry item.</summary>
    public BusinessOrder AttachProduct(string order, string item, MasterRecord product)
        => Locked(() => s.Db.Compose(() =>
        {
            var current = s.Orders.Get(order);
            // Single throws when the item id is absent or appears twice, so an unknown item fails
            // before any profile is saved.
            if (current.Items.Single(i => i.Id == item).ProductId != null) throw new ArgumentException("产品已关联，请在原产品版本中核对。");
            var saved = s.Masters.Save(product, false);
            return s.Orders.Update(order, current.Revision, OrderService.DraftOf(current) with
            {
                Items = current.Items.Select(i => i.Id == item ? i with { ProductId = saved.Id, ProductVersionId = null } : i).ToArray()
            });
        }));

    /// <summary>Add a specification, test, or document article to the profile of the same product.</summary>
    public BusinessOrder UpdateProductReference(string order, string item, MasterRecord product)
        => Locked(() => s.Db.Compose(() =>
        {
            var current = s.Orders.Get(order);
            var orderItem = current.Items.Single(i => i.Id == item);
            // Only the product profile already linked to this item, with kind "product", can be
            // extended.
            if (orderItem.ProductId == null || product.Id != orderItem.ProductId || product.Kind != "product")
                throw new ArgumentException("请选择本产品的原资料后补充。");
            // Once a baseline exists for the order, product changes are refused here.
            if (s.Baselines.Current(order) != null) throw new ArgumentException("本业务已经成交，请通过订单变更确认产品资料变化。");
            var saved = s.Masters.Save(product, false);
            return s.Orders.Update(order, current.Revision, OrderService.DraftOf(current) with
            {
                Items = current.Items.Select(i => i.Id == item
                    ? i with { ProductId = saved.Id, ProductVersionId = null, Name = saved.Name } : i).ToArray()
            });
        }));

    /// <summary>Confirm the exact detected fragment, optionally attach a supplier offer, and write the business field.</summary>
    public CommunicationItem ConfirmAndLink(string id, int version, CandidateConfirmation input, string? offerId = null, string? feedbackQuoteId = null)
        => Locked(() => s.Db.Compose(() =>
        {
            var original = s.Communication.Get(id);
            var message = s.SmartAssist.Message(original.MessageId);
            var itemId = input.ItemId;
            // Last throws when no offer has this id; among duplicate ids, the last one listed is
            // used.
            var offer = offerId == null ? null : s.Matching.Offers(original.OrderId).Last(x => x.Id == offerId);
            // An offer is accepted only for the same item and only for a supplier message.
            if (offer != null && (offer.ItemId != itemId || message.Role != MessageRole.Supplier))
                throw new ArgumentException("厂家方案与回复对象或产品不一致。");
            // Confirmation comes first, so its Id and RevisionId can be cited in the evidence note
            // and the saved requirement.
            var confirmed = s.Communication.Confirm(id, version, input);
            // The candidate field "Specification" is mapped to "Specifications" before a
            // case-insensitive match on field ids, so "price" would match a field "Price".
            var fieldId = itemId == null ? null
                : s.Matching.Fields(original.OrderId, itemId).FirstOrDefault(f =>
                    f.Id.Equals(original.Candidate.Field == "Specification" ? "Specifications" : original.Candidate.Field, StringComparison.OrdinalIgnoreCase))?.Id;
            // Without an item or a matching field, nothing is written to a requirement or offer;
            // only quotation feedback is applied.
            if (fieldId == null)
            {
                ApplyQuotationFeedback();
                return confirmed;
            }
            var fact = new RequirementEvidence(input.Value, input.Unit, input.Note + "；逐项沟通确认记录：" + confirmed.Id,
                message.Role == MessageRole.Customer ? RequirementSourceKind.CustomerMessage : RequirementSourceKind.SmartAssist,
                true, message.Id);
            // Customer replies update the requirement; supplier replies update the chosen offer.
            // Messages with neither path only keep their confirmation.
            if (message.Role == MessageRole.Customer)
            {
                var requirement = s.Matching.Current(original.OrderId, itemId);
                // With no current requirement, the existing candidates seed the field map.
                var currentFacts = (requirement?.Fields ?? s.Matching.ExistingCandidates(original.OrderId, itemId))
                    .ToDictionary(x => x.Key, x => x.Value);
                // Confirmed evidence is kept, and unconfirmed entries are dropped only when both
                // value and unit equal the new fact. Example: with unconfirmed 20 kg and confirmed
                // 20 kg already present, a new 20 kg fact leaves the confirmed entry plus the new
                // one.
                currentFacts[fieldId] = [.. (currentFacts.GetValueOrDefault(fieldId) ?? []).Where(e => e.Confirmed || e.Value != fact.Value || e.Unit != fact.Unit), fact];
                s.Matching.SaveRequirement(original.OrderId, itemId, currentFacts,
                    "已逐项确认客户回复：" + message.Id, requirement?.Id, confirmed.RevisionId);
            }
            else if (offer != null)
            {
                var fields = offer.Fields.ToDictionary(x => x.Key, x => x.Value);
                fields[fieldId] = [.. (fields.GetValueOrDefault(fieldId) ?? []).Where(e => e.Confirmed || e.Value != fact.Value || e.Unit != fact.Unit), fact];
                // The accepted decision for this message is what the evidence check reads.
                var decision = new CandidateDecision(Guid.NewGuid().ToString("N"), original.AnalysisId, original.Candidate.Id, true, input.Value, input.Unit, input.Currency, input.Note, confirmed.Actor, confirmed.Utc, null!, null!, original.Candidate.QuestionId!);
                // INSERT OR IGNORE leaves an existing row with the same key untouched instead of
                // failing.
                s.Db.Execute("INSERT OR IGNORE INTO assist_decisions VALUES($i,$a,$c,$j)", ("$i", decision.Id), ("$a", decision.AnalysisId), ("$c", decision.CandidateId), ("$j", OrderService.Json(decision)));
                // The price link is cleared because the offer's fields changed; the offer version
                // read earlier is passed back.
                s.Matching.SaveOffer(offer with { Fields = fields, PriceId = null }, offer.Version);
            }
            ApplyQuotationFeedback();
            return confirmed;

            void ApplyQuotationFeedback()
            {
                if (feedbackQuoteId == null) return;
                // Feedback can only be linked from a customer reply; for other roles this throws
                // even after the confirmation step.
                if (message.Role != MessageRole.Customer) throw new ArgumentException("只有客户回复可关联客户报价反馈。");
                // SingleOrDefault also throws if two negotiation quotes share the id.
                var quote = s.Negotiation.Quotes(original.OrderId).SingleOrDefault(q => q.QuoteId == feedbackQuoteId)
                    ?? throw new ArgumentException("请选择本业务已经绑定方案的报价。");
                s.Negotiation.ImportCommunication(original.OrderId, quote.SolutionId, quote.SolutionVersion, confirmed.Id);
            }
        }));

    /// <summary>Resending the same customer text regenerates its candidates from the latest order context.</summary>
    public CommunicationItem[] RefreshPendingMessage(string itemId)
        => Locked(() => s.Db.Compose(() =>
        {
            var current = s.Communication.Get(itemId);
            var message = s.SmartAssist.Message(current.MessageId);
            // Items from the same stored message, collected before intake, are compared with the
            // new ones below.
            var prior = s.Communication.Items(current.OrderId).Where(i => i.MessageId == message.Id).ToArray();
            var fresh = s.Communication.Intake(current.OrderId, message.Role, message.Contact, message.Original,
                message.ShipmentId, s.SmartAssist.Analysis(current.AnalysisId).Context.PreviousQuestions?.Id, false);
            // When intake ties the new items to the same stored message, they are returned without
            // voiding anything.
            if (fresh.Any(i => i.MessageId == message.Id)) return fresh;
            // A new item that repeats a prior pending or resolved detection is voided, so the
            // earlier record and its review stay in use.
            foreach (var item in fresh.Where(n => prior.Any(p =>
                p.Status is CommunicationStatus.Pending or CommunicationStatus.Resolved && SameDetection(p, n))))
                s.Communication.Void(item.Id, item.Version, "同一原文已有逐项确认记录；保留原确认与业务复核，不重复询问。");
            // Prior items in any status other than pending or void that match a new detection are
            // voided, leaving the new record to track them.
            foreach (var item in prior.Where(p => p.Status is not (CommunicationStatus.Pending
                    or CommunicationStatus.Void)
                && fresh.Any(n => SameDetection(p, n))))
                s.Communication.Void(item.Id, item.Version, "用户按最新业务重新整理同一原文；未确认事项由新整理记录继续跟踪。");
            // Items are reread so the returned versions and statuses include the voids made above.
            return fresh.Select(i => s.Communication.Get(i.Id)).ToArray();
        }));

    /// <summary>
    /// Detections match on field, raw text and value; unit and label are not compared.
    /// </summary>
    internal static bool SameDetection(CommunicationItem a, CommunicationItem b)
        => a.Candidate.Field == b.Candidate.Field && a.Candidate.Raw == b.Candidate.Raw && a.Candidate.Value == b.Candidate.Value;

    /// <summary>Estimate one selected freight quote, preserving every amount and result date as editable evidence.</summary>
    public PricingWorkspace ApplyFreightEstimate(string order, string quoteId, int version, bool confirmed)
        => Locked(() => s.Db.Compose(() =>
        {
            var q = s.Freight.Quotes(order).Single(x => x.Id == quoteId);
            // Only an explicitly confirmed quote at the caller's version, not yet tied to a
            // shipment, can be applied.
            if (!confirmed || q.Version != version || q.ShipmentId != null)
                throw new ArgumentException("请选择本业务当前询价方案并明确确认。");
            // Comparing the quote with itself runs Compare's checks on a single quote; any
            // Differences are joined into the message.
            var comparison = s.Freight.Compare(q, q);
            if (!comparison.Comparable) throw new ArgumentException("先核对费用、有效期和货物范围：" + string.Join("；", comparison.Differences));
            var subtotals = s.Freight.Subtotals(q);
            // An empty subtotal map is rejected instead of treating freight as zero.
            if (subtotals.Count == 0) throw new ArgumentException("没有已明确纳入的费用，不能按免费处理。");
            var pricing = s.Pricing.Workspace(order);
            // Manual freight that is included blocks the estimate; earlier guided estimates do
            // not, because they are replaced below.
            if (pricing.Input.Costs.Any(c => c.Category == "freight" && c.Included && !c.Id.StartsWith("guided-freight-estimate:")))
                throw new ArgumentException("成本草稿已有手工运费，请先核对并移除重复项目后再采用。");
            // Subtotals are keyed by currency, giving one cost item per currency with an id prefix
            // that lets a later run replace it. With two or more products, allocation is by
            // revenue proportion; otherwise it is equal.
            var estimates = subtotals.Select(t => new CostItem
            {
                Id = "guided-freight-estimate:" + t.Key,
                Category = "freight",
                Amount = t.Value,
                Currency = t.Key,
                Basis = CostBasis.Total,
                Certainty = CostCertainty.Estimated,
                Source = $"货代询价 {q.Id} V{q.Version} / {q.Source}",
                Date = q.Date,
                Notes = "报价阶段预计费用，不是实际物流支出。",
                Allocation = pricing.Input.Products.Length > 1
                    ? AllocationMethod.RevenueProportion
                    : AllocationMethod.Equal
            });
            // EstimatesAcknowledged is reset, so the new estimates need acknowledging again.
            return s.Pricing.SaveDraft(order, pricing.Revision, pricing.Input with
            {
                Costs = [.. pricing.Input.Costs.Where(c => !c.Id.StartsWith("guided-freight-estimate:")), .. estimates],
                EstimatesAcknowledged = false
            });
        }));

    /// <summary>Mark the exact confirmed document as delivered, without pretending that supplier follow-up is complete.</summary>
    public void RecordQuotationSent(string document, string recipient)
        => Locked(() => s.Db.Compose(() =>
        {
            var record = s.Documents.Get(document);
            if (record.Type != DocumentType.Quotation) throw new ArgumentException("请选择报价单。");
            // A quotation that is already sent returns at once, so its status, negotiation record
            // and follow-up question are not repeated.
            if (record.State == DocumentState.SENT) return 0;
            var quote = s.Pricing.Get(record.QuoteId);
            // Only a READY quote moves to SENT; quotes in any other status keep it.
            if (quote.Status == QuoteStatus.READY) s.Pricing.ChangeStatus(quote.Version.Id, quote.StateRevision, QuoteStatus.SENT);
            s.Documents.MarkSent(document, recipient);
            var negotiation = s.Negotiation.Quotes(record.OrderId).SingleOrDefault(q => q.QuoteId == record.QuoteId);
            if (negotiation != null)
                s.Negotiation.Record(record.OrderId, negotiation.SolutionId, negotiation.SolutionVersion,
                    NegotiationStatus.Sent, "报价单已发送", $"{record.Number}；接收方：{recipient}", null, null, "", null);
            // A customer question is queued asking the recipient to confirm or request changes.
            s.SmartAssist.Ask(record.OrderId, MessageRole.Customer, recipient, "pricing_ready",
                [("Other", "请确认报价单 " + record.Number + "，或提出需要调整的条件。")]);
            // The 0 exists only because Locked and Compose need a return value.
            return 0;
        }));
}
