/*
 * Exercises the requirement, order-line, sourcing, materials, messaging, matching and
 * specification services through one live AppSession. Every test starts from a fresh order made by
 * Inquiry. It then drives the services in the order the screens would: save or adopt evidence,
 * save offers or questions, then check the results. Refusals are asserted by their exception type
 * and exact message text, so changing a message in the services breaks these tests. The helpers
 * share the session's master data, offers and requirements.
 */
using TradeAssistant.Core;
using TradeAssistant.Documents;

namespace TradeAssistant.Tests;

// Requirements, order lines, sourcing, inquiry materials, messages, matching and specifications.
public sealed class RequirementTests(TestSession t) : IClassFixture<TestSession>
{
    /// <summary>
    /// xUnit gives every test in this class the same TestSession, so data piles up across tests;
    /// each test keeps to its own order's ids to stay independent.
    /// </summary>
    readonly AppSession s = t.S;

    /// <summary>
    /// Each name becomes one line of 1000 PCS with confirmed quantity, in argument order. For
    /// example, Inquiry("陶瓷杯", "玻璃杯") gives Items[0] as the first name.
    /// </summary>
    BusinessOrder Inquiry(params string[] names) => new GuidedWorkflowCoordinator(s).CreateInquiry(new OrderDraft { Country = "US", Items = [.. names.Select(n => new OrderItem { Name = n, Quantity = 1000, Unit = "PCS", QuantityStatus = InformationStatus.CONFIRMED })] }, "");
    /// <summary>
    /// Looks up a supplier master record by exact name and saves one only when none exists, so the
    /// same factory name used in several tests resolves to one id.
    /// </summary>
    string Supplier(string name) => s.Masters.Search("supplier").FirstOrDefault(x => x.Name == name)?.Id ?? s.Masters.Save(new MasterRecord { Kind = "supplier", Name = name }).Id;
    /// <summary>
    /// Evidence typed as Manual and confirmed unless told otherwise, with an empty unit by default
    /// and a fixed source label.
    /// </summary>
    static RequirementEvidence Manual(string value, bool confirmed = true, string unit = "") => new(value, unit, "人工录入：测试", RequirementSourceKind.Manual, confirmed);
    /// <summary>
    /// Reads the item's current requirement with a null-forgiving operator, so callers must have
    /// saved a requirement for the item first. The offer is saved with an empty id, version 0, unit
    /// PCS and the given MOQ.
    /// </summary>
    SupplyProposal Offer(string order, string item, string supplier, Dictionary<string, RequirementEvidence[]> fields, decimal? moq = null)
        => s.Matching.SaveOffer(new SupplyProposal("", 0, order, item, Supplier(supplier), s.Matching.Current(order, item)!.Id, fields, null!, moq, "PCS", [], [], [], "厂家微信", "", ""));

    [Fact]
    public void RecordWhatTheCustomerWants()
    {
        var o = Inquiry("陶瓷杯", "玻璃杯");
        // BeginnerRequirementForm: existing candidates (order quantity as an unconfirmed OrderMapping) plus what the customer gave.
        var fields = s.Matching.ExistingCandidates(o.Id, o.Items[0].Id);
        // Quantity copied from the order line arrives as an OrderMapping candidate and carries no
        // message id.
        Assert.Equal(RequirementSourceKind.OrderMapping, fields["Quantity"][0].Kind);
        Assert.Null(fields["Quantity"][0].MessageId);
        fields["Model"] = [Manual("MUG-350")]; fields["Customization"] = [Manual("每只独立白盒")];
        // The first save passes no expected requirement id and yields version 1. The reference
        // link is stored as unconfirmed evidence.
        var r = s.Matching.SaveRequirement(o.Id, o.Items[0].Id, fields, "人工录入", null, referenceMaterials: [Manual("客户产品链接：https://example.com/mug", false)]);
        Assert.Equal(1, r.Version);
        Assert.True(r.Fields["Model"][0].Confirmed);
        // Saving keeps each candidate's own confirmation flag: the manual Model stays confirmed,
        // and the mapped Quantity stays unconfirmed.
        Assert.False(r.Fields["Quantity"][0].Confirmed);
        // The second item: "暂时不知道" marks its style as waiting for the customer.
        s.Orders.MarkUnknown(o.Id, "needs", "Specifications:" + o.Items[1].Id, "客户款式尚待确认：玻璃杯", InformationStatus.CUSTOMER_PENDING, "customer", "confirmation_ready", false, true);
        // The pending status lands on the per-item field key "Specifications:" plus the item id.
        Assert.Equal(InformationStatus.CUSTOMER_PENDING, s.Orders.Get(o.Id).Fields["Specifications:" + o.Items[1].Id].Status);
        // A stale form (no expected version) is refused.
        Assert.Equal("需求版本已变化，请刷新。", Assert.Throws<ArgumentException>(() => s.Matching.SaveRequirement(o.Id, o.Items[0].Id, fields, "人工录入")).Message);
        // A closed (archived) order keeps its requirements.
        s.Orders.ChangeStatus(o.Id, OrderStatus.Cancelled, "客户取消"); s.Orders.ChangeStatus(o.Id, OrderStatus.Archived, "归档");
        // Even with the correct expected id, the requirement cannot change once the order has gone
        // cancelled then archived.
        Assert.Equal("历史结束/暂停业务只读，不自动新增需求。", Assert.Throws<ArgumentException>(() => s.Matching.SaveRequirement(o.Id, o.Items[0].Id, fields, "人工录入", r.Id)).Message);
    }

    [Fact]
    public void EvidenceFromAssistantNeedsItsMessageButOrderCandidatesDoNot()
    {
        var o = Inquiry("陶瓷杯", "玻璃杯");
        // RequirementMatchingForm "建立需求候选" and WorkspaceRequirementForm save the candidates as they come.
        foreach (var i in o.Items) Assert.Equal(1, s.Matching.SaveRequirement(o.Id, i.Id, s.Matching.ExistingCandidates(o.Id, i.Id), "用户明确从当前资料建立需求候选").Version);
        // SmartAssist evidence with no MessageId, used to show that this source kind must point at
        // a message.
        var smart = new Dictionary<string, RequirementEvidence[]> { ["Color"] = [new("blue", "", "助手", RequirementSourceKind.SmartAssist, false)] };
        var current = s.Matching.Current(o.Id, o.Items[0].Id)!;
        // current.Id is supplied so the version check passes and the missing message is what
        // fails.
        Assert.Equal("沟通来源需要关联原始消息。", Assert.Throws<ArgumentException>(() => s.Matching.SaveRequirement(o.Id, o.Items[0].Id, smart, "助手", current.Id)).Message);
        // Only fields defined in the product spec template are accepted; "Flavour" is not one of
        // them.
        Assert.Equal("未知规格字段，请先在产品规格模板中定义。", Assert.Throws<ArgumentException>(() => s.Matching.SaveRequirement(o.Id, o.Items[0].Id, new() { ["Flavour"] = [Manual("mint")] }, "x", current.Id)).Message);
    }

    [Fact]
    public void EditOrderLinesQuantitiesAndCountry()
    {
        var o = Inquiry("陶瓷杯", "玻璃杯");
        // OrderEditForm: country and one quantity change in one save.
        o = s.PricingExperience.UpdateOrderDraft(o.Id, o.Revision, OrderService.DraftOf(o) with { Country = "Canada", Items = [o.Items[0] with { Quantity = 1200 }, o.Items[1]] });
        Assert.Equal("Canada", o.Country);
        Assert.Equal(1200, o.Items[0].Quantity);
        // BusinessLinesForm and its dialogs: add, shared packing, remove, choose lines to quote.
        o = s.BusinessLines.Add(o.Id, "竹制杯垫", 300, "PCS", InformationStatus.CUSTOMER_PENDING);
        Assert.Equal(3, o.Items.Length);
        // Ids are captured while three lines exist, so ids[2] is the added coaster line.
        var ids = o.Items.Select(i => i.Id).ToArray();
        // A whitespace-only packing text counts as missing.
        Assert.Equal("请选产品并填写共同包装要求。", Assert.Throws<ArgumentException>(() => s.BusinessLines.ApplyCustomerPacking(o.Id, ids, " ", true, "人工录入")).Message);
        s.BusinessLines.ApplyCustomerPacking(o.Id, ids, "24只/箱", true, "人工录入");
        // After the shared packing is applied, every chosen line has a current requirement holding
        // exactly one Packing value, though no requirement was saved for these lines in this test.
        Assert.All(ids, i => Assert.Equal("24只/箱", s.Matching.Current(o.Id, i)!.Fields["Packing"].Single().Value));
        o = s.BusinessLines.Remove(o.Id, ids[2], "客户取消");
        Assert.Equal(["陶瓷杯", "玻璃杯"], o.Items.Select(i => i.Name));
        // An empty selection is refused; selecting one line stores just that id on the quotation
        // input.
        Assert.Throws<ArgumentException>(() => s.BusinessLines.SelectQuotationLines(o.Id, []));
        Assert.Equal([ids[0]], s.BusinessLines.SelectQuotationLines(o.Id, [ids[0]]).Input.SelectedItemIds);
    }

    [Fact]
    public void ChooseSuppliersRecordInquiryAndOffers()
    {
        var o = Inquiry("陶瓷杯", "玻璃杯");
        var item = o.Items[0].Id;
        // BeginnerSourcingForm → GuidedResolutionForm: the inquiry sent to the chosen factory is recorded and waits.
        var q = s.SmartAssist.Ask(o.Id, MessageRole.Supplier, "宁波陶瓷厂", "needs", [("Price", "请报价"), ("MOQ", "最低起订量"), ("LeadTime", "生产周期")], null, null, [item]);
        // Asking records three questions, all still unanswered, and the question set waits for a
        // reply.
        Assert.True(s.Communication.Progress(o.Id, q.Id).Waiting);
        Assert.Equal(3, s.Communication.Progress(o.Id, q.Id).Unanswered.Length);
        // GuidedSupplyPlanForm: two factories' plans kept side by side against the requirement.
        s.Matching.SaveRequirement(o.Id, item, s.Matching.ExistingCandidates(o.Id, item), "从已有询盘整理需求候选");
        Offer(o.Id, item, "宁波陶瓷厂", new() { ["Model"] = [Manual("NB-350")] }, 500);
        // The second factory's offer has no MOQ, which is accepted; only the first offer states
        // 500.
        Offer(o.Id, item, "景德镇瓷厂", new() { ["Model"] = [Manual("JDZ-01")] });
        // Two plans for one item are kept together, not replaced.
        Assert.Equal(2, s.Matching.Offers(o.Id).Count(x => x.ItemId == item));
        // No fields together with MOQ 0 is refused.
        Assert.Equal("请确认厂家、方案来源及MOQ。", Assert.Throws<ArgumentException>(() => Offer(o.Id, item, "宁波陶瓷厂", [], 0)).Message);
        // GuidedCandidateForm: the factory's reply adopted into its plan as confirmed evidence.
        var c = s.Communication.Intake(o.Id, MessageRole.Supplier, "宁波陶瓷厂", "陶瓷杯 颜色 白色", null, q.Id, false).Single(i => i.Candidate!.Field == "Color");
        // The first offer for this item is the one saved for 宁波陶瓷厂.
        var nb = s.Matching.Offers(o.Id).First(x => x.ItemId == item);
        // Confirms the colour candidate parsed from the reply and links it to that factory's offer
        // in one step.
        new GuidedWorkflowCoordinator(s).ConfirmAndLink(c.Id, c.Version, new CandidateConfirmation("白色", "", "", "厂家微信确认", item, true), nb.Id);
        // Last picks the latest entry for that offer id if several are listed; its Color is now
        // confirmed.
        Assert.True(s.Matching.Offers(o.Id).Last(x => x.Id == nb.Id).Fields["Color"].Single().Confirmed);
    }

    [Fact]
    public void InquiryMaterialsExportAndMarkSent()
    {
        var o = Inquiry("陶瓷杯", "玻璃杯");
        // A supplier-audience material in Chinese for one contact, tied to the supplier's master
        // id.
        var supplier = s.Materials.Create(new MaterialRequest(o.Id, MaterialAudience.SUPPLIER, "zh", "王经理", SupplierId: Supplier("宁波陶瓷厂")), null, "AUD-1.0");
        Assert.Contains(supplier.Rows, r => r.Value == "玻璃杯");
        // Rows include every order line, among them the second item's name, and at least one row
        // asks the supplier for a field.
        Assert.Contains(supplier.Rows, r => r.AskField != null);
        var files = s.Materials.Export(supplier.Id, new MaterialExporter());
        // A PDF file starts with the bytes "%PDF".
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(files.Single(f => f.Extension == "pdf").Bytes, 0, 4));
        // An xlsx file is a ZIP container, so it starts with "PK".
        Assert.Equal("PK", System.Text.Encoding.ASCII.GetString(files.Single(f => f.Extension == "xlsx").Bytes, 0, 2));
        // Marking the material as sent needs an explicit confirmation flag.
        Assert.Equal("请明确确认实际发送对象和联系人。", Assert.Throws<ArgumentException>(() => s.Materials.MarkSent(supplier.Id, "宁波陶瓷厂", "王经理", false)).Message);
        s.Materials.MarkSent(supplier.Id, "宁波陶瓷厂", "王经理", true);
        // Sending records the asked rows as questions waiting for the factory.
        Assert.Contains(s.SmartAssist.Questions(o.Id), x => x.Role == MessageRole.Supplier && x.Contact == "王经理" && s.Communication.Progress(o.Id, x.Id).Waiting);
        s.Materials.Create(new MaterialRequest(o.Id, MaterialAudience.LOGISTICS, "en", "Ocean Link"), null, "AUD-1.0");
        s.Materials.Create(new MaterialRequest(o.Id, MaterialAudience.CUSTOMS, "zh", "报关行"), null, "AUD-1.0");
        var list = s.Materials.List(o.Id, null);
        // Three materials exist for the order, and only the supplier one is marked sent.
        Assert.Equal(3, list.Length);
        Assert.Single(list, m => m.Sent);
    }

    [Fact]
    public void PastedMessageYieldsTheParserFieldsAndIsAdopted()
    {
        // The parsed fields asserted below are the output while the session's Ai is
        // DisabledAiService.
        Assert.IsType<DisabledAiService>(s.Ai);
        var o = Inquiry("陶瓷杯");
        var item = o.Items[0].Id;
        var items = s.Communication.Intake(o.Id, MessageRole.Customer, "Tom", "Please quote quantity: 1,200 pcs in blue, target price USD 2.5, 24/carton, 30 days, FOB Ningbo. Please send PI.");
        // Eleven distinct field names come from the one sentence, compared in sorted order.
        Assert.Equal(["Amount", "Color", "Currency", "DocumentRequest", "LeadTime", "NamedPlace", "Packing", "Price", "Quantity", "TargetPrice", "TradeTerm"], items.Select(i => i.Candidate!.Field).Distinct().Order());
        // Joins each candidate's non-empty value, unit and currency with spaces, then joins
        // distinct results with "/". For example, the quantity gives "1200" + "PCS" + "" → "1200
        // PCS", with the comma removed from "1,200".
        string Value(string field) => string.Join("/", items.Where(i => i.Candidate!.Field == field).Select(i => string.Join(" ", new[] { i.Candidate!.Value, i.Candidate.Unit, i.Candidate.Currency }.Where(x => x.Length > 0))).Distinct());
        Assert.Equal("1200 PCS", Value("Quantity"));
        Assert.Equal("blue", Value("Color"));
        Assert.Equal("2.5 USD", Value("TargetPrice"));
        // "24/carton" splits into the value 24 and the unit carton; "30 days" is stored with the
        // unit 天.
        Assert.Equal("24 carton", Value("Packing"));
        Assert.Equal("30 天", Value("LeadTime"));
        Assert.Equal("FOB", Value("TradeTerm"));
        Assert.Equal("Ningbo", Value("NamedPlace"));
        Assert.Equal("PI", Value("DocumentRequest"));
        // With a single order line, every candidate is tied to it.
        Assert.All(items, i => Assert.Equal(item, i.Candidate!.ItemId));
        // GuidedCandidateForm: adopting the quantity writes a confirmed customer fact into the requirement.
        var qty = items.First(i => i.Candidate!.Field == "Quantity");
        // Adopting a candidate without basis text (the fourth argument) is refused.
        Assert.Throws<ArgumentException>(() => new GuidedWorkflowCoordinator(s).ConfirmAndLink(qty.Id, qty.Version, new CandidateConfirmation("1200", "PCS", "", "", item, true)));
        Assert.Equal(CommunicationStatus.Resolved, new GuidedWorkflowCoordinator(s).ConfirmAndLink(qty.Id, qty.Version, new CandidateConfirmation("1200", "PCS", "", "Tom 邮件确认", item, true)).Status);
        var fact = s.Matching.Current(o.Id, item)!.Fields["Quantity"].Single(e => e.Confirmed);
        // The adopted fact is typed as CustomerMessage and keeps the message id it came from.
        Assert.Equal(("1200", RequirementSourceKind.CustomerMessage), (fact.Value, fact.Kind));
        Assert.Equal(qty.MessageId, fact.MessageId);
        // Confirming again with a different version is refused.
        Assert.Throws<InvalidOperationException>(() => s.Communication.Confirm(qty.Id, qty.Version + 1, new CandidateConfirmation("1200", "PCS", "", "again", item, true)));
    }

    [Fact]
    public void SupplierReplyIsReconciledAndUnansweredQuestionsFollowedUp()
    {
        var o = Inquiry("陶瓷杯");
        var item = o.Items[0].Id;
        var q = s.SmartAssist.Ask(o.Id, MessageRole.Supplier, "宁波陶瓷厂", "needs", [("MOQ", "最低起订量"), ("Packing", "标准包装")], null, null, [item]);
        // The reply page takes the reply against the question set.
        var items = s.Communication.Intake(o.Id, MessageRole.Supplier, "宁波陶瓷厂", "MOQ 500 pcs，交期 25 days。", null, q.Id, false);
        var p = s.Communication.Progress(o.Id, q.Id);
        Assert.True(p.Received);
        Assert.False(p.Waiting);
        // The reply moves the set from waiting to received, with every parsed candidate queued for
        // review.
        Assert.Equal(items.Length, p.ToReview.Length);
        // A follow-up is refused while received content is still unreviewed.
        Assert.Equal("请先核对已收到的内容，再补问剩余问题。", Assert.Throws<ArgumentException>(() => s.Communication.FollowUp(o.Id, q.Id, true)).Message);
        var moq = items.Single(i => i.Candidate!.Field == "MOQ");
        s.Communication.Confirm(moq.Id, moq.Version, new CandidateConfirmation("500", "PCS", "", "厂家微信确认", item, true));
        // Confirming MOQ and voiding the rest clears the review queue; reconciling then leaves
        // only the packing question open.
        foreach (var i in items.Where(i => i.Id != moq.Id)) s.Communication.Void(i.Id, i.Version, "本条不单独采用");
        s.Communication.ReconcileReplies(o.Id);
        p = s.Communication.Progress(o.Id, q.Id);
        Assert.Equal(["标准包装"], p.Unanswered.Select(x => x.Title));
        // ReplyFollowUpForm: only an explicitly sent follow-up starts a new round.
        Assert.Equal("请先明确确认已发送补问。", Assert.Throws<ArgumentException>(() => s.Communication.FollowUp(o.Id, q.Id, false)).Message);
        // The follow-up carries only the open Packing question to the same contact and starts
        // waiting.
        var next = s.Communication.FollowUp(o.Id, q.Id, true).Single();
        Assert.Equal(("Packing", "宁波陶瓷厂"), (next.Questions.Single().Field, next.Contact));
        Assert.True(s.Communication.Progress(o.Id, next.Id).Waiting);
        // Asking again returns the same follow-up set instead of creating another.
        Assert.Equal(next.Id, s.Communication.FollowUp(o.Id, q.Id, true).Single().Id);
    }

    [Fact]
    public void MatchingListsMatchesAndGapsPerField()
    {
        var o = Inquiry("硅胶杯盖", "玻璃杯");
        foreach (var i in o.Items)
        {
            var req = s.Matching.SaveRequirement(o.Id, i.Id, s.Matching.ExistingCandidates(o.Id, i.Id), "用户明确从当前资料建立需求候选");
            var fields = req.Fields.ToDictionary(x => x.Key, x => x.Value);
            fields["Color"] = [Manual("透明")]; fields["Material"] = [Manual("食品级硅胶")];
            // A second save passes req.Id as the expected version and adds Color and Material as
            // confirmed manual facts.
            s.Matching.SaveRequirement(o.Id, i.Id, fields, "客户邮件", req.Id);
        }
        var same = Offer(o.Id, o.Items[0].Id, "宁波硅胶厂", new() { ["Color"] = [Manual("透明")], ["Material"] = [Manual("食品级硅胶")] }, 500);
        // This offer matches on colour but differs on material, and it is checked against its own
        // line's requirement.
        var other = Offer(o.Id, o.Items[1].Id, "义乌硅胶厂", new() { ["Color"] = [Manual("透明")], ["Material"] = [Manual("普通硅胶")] });
        var m = s.Matching.Check(o.Id, same.Id);
        MatchStatus Row(RequirementMatch r, string f) => r.Rows.Single(x => x.Field == f).Status;
        Assert.Equal(MatchStatus.Equal, Row(m, "Color"));
        Assert.Equal(MatchStatus.Equal, Row(m, "Material"));
        // Quantity is reported as Difference: the offer states no Quantity, only MOQ 500, while
        // the requirement holds 1000.
        Assert.Equal(MatchStatus.Difference, Row(m, "Quantity"));
        var n = s.Matching.Check(o.Id, other.Id);
        Assert.Equal(MatchStatus.Conflict, Row(n, "Material"));
        Assert.True(n.Rows.Single(x => x.Field == "Material").Blocking);
        // A conflicting material blocks and reports the customer and supplier values side by side.
        Assert.Equal(("食品级硅胶", "普通硅胶"), (n.Rows.Single(x => x.Field == "Material").Customer, n.Rows.Single(x => x.Field == "Material").Supplier));
    }

    [Fact]
    public void SpecificationsBindFillCheckSave()
    {
        var o = Inquiry("陶瓷杯", "玻璃杯");
        var schema = s.ProductSpecs.Schemas().First();
        foreach (var (i, material) in o.Items.Zip(["陶瓷", "高硼硅玻璃"]))
        {
            // A fresh binding to the first schema has neither a baseline nor a revision.
            var b = s.ProductSpecs.Bind(o.Id, i.Id, schema.Id, schema.Version);
            Assert.Null(b.BaselineId);
            Assert.Null(b.RevisionId);
            // Before quoting, a missing material is a blocking issue.
            Assert.Contains(s.ProductSpecs.Check(b.Id, SpecStage.BeforeQuote).Issues, x => x.FieldId == "material" && x.Blocking);
            var values = new Dictionary<string, SpecValue>(b.Values) { ["material"] = new(material, "", SpecConfidence.Confirmed, "客户邮件", SpecStage.BeforeQuote) };
            // An empty basis is refused even with the save confirmed.
            Assert.Equal("请刷新并明确确认保存，填写依据。", Assert.Throws<InvalidOperationException>(() => s.ProductSpecs.SaveBinding(b.Id, b.Version, values, b.Scenario, "", true)).Message);
            var saved = s.ProductSpecs.SaveBinding(b.Id, b.Version, values, b.Scenario, "客户邮件", true);
            // A successful save raises the binding version by one and removes the material issue.
            Assert.Equal(b.Version + 1, saved.Version);
            Assert.DoesNotContain(s.ProductSpecs.Check(b.Id, SpecStage.BeforeQuote).Issues, x => x.FieldId == "material");
        }
        // Binding the same item a second time is refused.
        Assert.Throws<InvalidOperationException>(() => s.ProductSpecs.Bind(o.Id, o.Items[0].Id, schema.Id, schema.Version));
    }
}
