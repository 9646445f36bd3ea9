using TradeAssistant.Core;
using TradeAssistant.Documents;

namespace TradeAssistant.Tests;

// Pricing and the quotation: supplier prices, units, the six-step cost calculation, the freight
// estimate, protection thresholds and sending the quotation, through the services the forms call, in their order.
public sealed class QuotationTests(TestSession t) : IClassFixture<TestSession>
{
    readonly AppSession s = t.S;
    static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);
    static string U() => Guid.NewGuid().ToString("N")[..6];
    MasterRecord Master(string kind, string name, params (string Key, string Value)[] fields) => s.Masters.Save(new MasterRecord { Kind = kind, Name = name, Fields = fields.ToDictionary(f => f.Key, f => f.Value) });
    // An order with two confirmed lines: 1000 PCS 陶瓷杯 and 500 PCS 玻璃碗, each with its product and supplier.
    (BusinessOrder Order, OrderItem Mug, OrderItem Bowl, string[] Suppliers) Order()
    {
        var u = U(); var customer = Master("customer", "客户" + u, ("EnglishName", "Acme " + u), ("EnglishAddress", "1 Main St, Los Angeles"));
        OrderItem Item(string name, string english, decimal quantity) { var p = Master("product", name + u, ("EnglishName", english), ("Specifications", "standard"), ("Unit", "PCS")); return new() { Name = p.Name, Quantity = quantity, Unit = "PCS", ProductId = p.Id, ProductVersionId = s.Masters.Versions(p.Id).First().Id, QuantityStatus = InformationStatus.CONFIRMED }; }
        var o = s.Orders.Create(new OrderDraft { CustomerId = customer.Id, Country = "US", Items = [Item("陶瓷杯", "Ceramic Mug", 1000), Item("玻璃碗", "Glass Bowl", 500)] });
        return (o, o.Items[0], o.Items[1], [Master("supplier", "潮州陶瓷厂" + u).Id, Master("supplier", "义乌玻璃厂" + u).Id]);
    }
    // SupplierPriceForm: the supplier confirms the quantity; "含税" keeps the price confirmed.
    SupplierPriceEvidence Price(string order, OrderItem item, string supplier, decimal price, string currency, string tax = "含税") =>
        s.PricingExperience.SaveSupplier(new SupplierPriceEvidence("", order, item.Id, supplier, price, currency, new("PCS"), item.Quantity, "", tax, null, null, "厂家邮件报价", Today, "", "", UnitTrust.Confirmed) { Scope = new("PCS", UnitTrust.Confirmed, null) }, true);
    // PricingWizardForm 1/6 "采用这条厂家报价作为成本": set the purchase basis, then take the price as the purchase cost.
    PricingWorkspace Apply(string order, SupplierPriceEvidence p)
    {
        var family = s.Units.Effective(order, p.ItemId);
        if (family?.Experience is null || family.Roles.Purchase != p.Basis) s.PricingExperience.Configure(order, p.ItemId, p.Basis, family?.Roles.Sales ?? new("PCS"), family?.Roles.Settlement ?? new("PCS"), family?.Experience ?? new(6, 0.01m, SettlementMode.ConfirmedQuantity, TailPackageRule.FullPackageConfirmed, "PUX-1.0"), family?.SettlementPrice, "用户采用厂家报价的采购单位");
        return s.PricingExperience.ApplySupplier(p.Id, order, true);
    }
    static CostItem Cost(string category, string? item, decimal amount, string currency, AllocationMethod allocation = AllocationMethod.None) => new() { Category = category, ItemId = item!, Amount = amount, Currency = currency, Basis = CostBasis.Total, Certainty = CostCertainty.Actual, Source = "报价单", Date = Today, Allocation = allocation };
    // Steps 1-5 of the wizard: supplier prices, 300 CNY packaging for the mug, 800 CNY trucking shared equally,
    // FOB Ningbo in USD at 0.14, markup 20% on the mug and gross margin 25% on the bowl.
    (BusinessOrder Order, OrderItem Mug, OrderItem Bowl, PricingWorkspace Draft) Priced()
    {
        var (o, mug, bowl, suppliers) = Order();
        var draft = s.Pricing.Workspace(o.Id); draft = s.Pricing.SaveDraft(o.Id, draft.Revision, draft.Input with { ExperienceVersion = "PUX-1.0" });
        Apply(o.Id, Price(o.Id, mug, suppliers[0], 12.5m, "CNY")); draft = Apply(o.Id, Price(o.Id, bowl, suppliers[1], 0.80m, "USD"));
        draft = s.Pricing.SaveDraft(o.Id, draft.Revision, draft.Input with
        {
            Costs = [.. draft.Input.Costs, Cost("packaging", mug.Id, 300, "CNY"), Cost("domestic_transport", null, 800, "CNY", AllocationMethod.Equal)],
            Currency = "USD", TradeTerm = "FOB", NamedPlace = "Ningbo", ValidUntil = Today.AddDays(30), ScopeConfirmed = true,
            Rates = [new("CNY", "USD", 0.14m, Today, "中国银行")],
            Products = [.. draft.Input.Products.Select(p => p.ItemId == bowl.Id ? p with { Rule = new(PriceMethod.GrossMargin, 0.25m) } : p)]
        });
        return (o, mug, bowl, draft);
    }

    [Fact]
    public void RecordSupplierPrice()
    {
        var (o, mug, bowl, suppliers) = Order();
        var confirmed = Price(o.Id, mug, suppliers[0], 12.5m, "CNY");
        var pending = Price(o.Id, bowl, suppliers[1], 0.80m, "USD", tax: "待确认");
        Assert.Equal([(mug.Id, 12.5m, "CNY", UnitTrust.Confirmed), (bowl.Id, 0.80m, "USD", UnitTrust.Estimated)], s.PricingExperience.SupplierPrices(o.Id).Select(p => (p.ItemId, p.Price, p.Currency, p.Trust)));
        // Each price becomes a supplier offer for its product.
        Assert.Equal([(mug.Id, confirmed.Id), (bowl.Id, pending.Id)], s.Matching.Offers(o.Id).Select(x => (x.ItemId, x.PriceId)));
        // A zero price is refused with the form's message; nothing is stored.
        var e = Assert.Throws<ArgumentException>(() => Price(o.Id, mug, suppliers[0], 0m, "CNY"));
        Assert.StartsWith("请确认厂家、价格、币种", e.Message);
        Assert.Equal(2, s.PricingExperience.SupplierPrices(o.Id).Length);
    }

    [Fact]
    public void PricingAndSettlementUnits()
    {
        var (o, mug, bowl, _) = Order();
        // SimplePricingRulesForm: the mug by the piece, the bowl settled on actual net weight at 2.4 USD / KG.
        var ux = new PricingExperience(6, .01m, SettlementMode.ConfirmedQuantity, TailPackageRule.Pending, "PUX-1.0");
        s.PricingExperience.Configure(o.Id, mug.Id, new("PCS"), new("PCS"), new("PCS"), ux, null, "用户明确选择");
        var bowlProfile = s.PricingExperience.Configure(o.Id, bowl.Id, new("PCS"), new("PCS"), new("KG"), ux with { Settlement = SettlementMode.ActualWeight }, 2.4m, "用户明确选择");
        var enabled = s.Units.Enable(o.Id, s.Pricing.Workspace(o.Id).Revision);
        Assert.Equal(2, enabled.Input.Precision!.Profiles.Length);
        Assert.True(bowlProfile.ActualWeightSettlement);
        Assert.Equal("厂家按：1 PCS\n客户按：1 PCS\n合同按：1 KG\n", s.PricingExperience.Summary(o.Id, bowl.Id));
        // UnitRelationForm: 1 PCS = 0.35 KG, an estimate from the supplier; 500 PCS convert to 175 KG, still estimated.
        var relation = new UnitRelation(Guid.NewGuid().ToString("N"), "PCS", "KG", 0.35m, UnitTrust.Estimated, "厂家回复单只约350克", Today, s.Auth.CurrentUser!.Id, bowlProfile.ProductId, bowlProfile.ProductVersionId);
        s.Units.Save(bowlProfile with { Relations = [relation], Source = relation.Source }, bowlProfile.Version);
        var kg = s.Units.Convert(o.Id, bowl.Id, 500, "PCS", "KG");
        Assert.Equal((175m, UnitTrust.Estimated), (kg.Output, kg.Trust));
        // The cost draft still holds the old unit snapshot: it is refused until the pricing is confirmed again.
        var draft = s.Pricing.Workspace(o.Id);
        Assert.Equal("单位快照已失效或被修改，请重新确认。", Assert.Throws<ArgumentException>(() => s.Pricing.SaveDraft(o.Id, draft.Revision, draft.Input with { NamedPlace = "Ningbo" })).Message);
        s.PricingExperience.Configure(o.Id, bowl.Id, new("PCS"), new("PCS"), new("KG"), ux with { Settlement = SettlementMode.ActualWeight }, 2.4m, "再次确认");
        draft = s.Units.Enable(o.Id, s.Pricing.Workspace(o.Id).Revision);
        Assert.Equal([relation], draft.Input.Precision!.Profiles.Single(p => p.ItemId == bowl.Id).Relations);
        // UnitSettlementForm: actual weighing needs a confirmed deal first.
        Assert.Equal("请先确认成交条件。", Assert.Throws<ArgumentException>(() => s.Units.Measure(o.Id, bowl.Id, 180, 200, "KG", "地磅单", Today, true)).Message);
    }

    [Fact]
    public void SixStepCostCalculationFreezesAVersion()
    {
        var (o, mug, bowl, draft) = Priced();
        // By hand, in USD at 0.14: 陶瓷杯 12.5 × 1000 × 0.14 = 1750 + packaging 300 × 0.14 = 42 + half of 800 × 0.14 = 56 → 1848;
        // markup 20% → 2217.60 (2.2176 / PCS). 玻璃碗 0.80 × 500 = 400 + 56 = 456; margin 25% → 456 / 0.75 = 608.00 (1.216 / PCS).
        // Total 2825.60, cost 2304.00, profit 521.60.
        var preview = s.Pricing.Preview(o.Id);
        Assert.Empty(preview.Errors);
        Assert.Equal((2825.60m, 2304.00m, 521.60m), (preview.TotalPrice, preview.TotalCost, preview.Profit));
        // Creating the version needs the saved revision; a stale one is refused.
        Assert.Equal("请先保存当前草稿，避免提交过期内容。", Assert.Throws<InvalidOperationException>(() => s.Pricing.CreateVersion(o.Id, draft.Revision - 1, Guid.NewGuid().ToString())).Message);
        var request = Guid.NewGuid().ToString(); var q = s.Pricing.CreateVersion(o.Id, draft.Revision, request);
        Assert.Equal((1, QuoteStatus.DRAFT, "CALC-1.1"), (q.Version.Version, q.Status, q.Version.Internal.FormulaVersion));
        Assert.Equal([(mug.Name, 1000m, 2.2176m, 2217.60m), (bowl.Name, 500m, 1.216m, 608.00m)], q.Version.Customer.Lines.Select(l => (l.ProductName, l.Quantity, l.UnitPrice, l.Amount)));
        Assert.Equal((2825.60m, "USD", "FOB", "Ningbo"), (q.Version.Customer.Total, q.Version.Customer.Currency, q.Version.Customer.TradeTerm, q.Version.Customer.NamedPlace));
        // A retry with the same request id returns the same frozen version; a later draft change marks it for recalculation.
        Assert.Equal(q.Version.Id, s.Pricing.CreateVersion(o.Id, draft.Revision, request).Version.Id);
        var next = s.Pricing.Workspace(o.Id); s.Pricing.SaveDraft(o.Id, next.Revision, next.Input with { NamedPlace = "Shanghai" });
        Assert.True(s.Pricing.Get(q.Version.Id).NeedsRecheck);
        Assert.Equal(2825.60m, s.Pricing.Get(q.Version.Id).Version.Customer.Total);
    }

    [Fact]
    public void FreightEstimateIsAppliedToTheQuote()
    {
        var (o, mug, bowl, draft) = Priced();
        draft = s.Pricing.SaveDraft(o.Id, draft.Revision, draft.Input with { TradeTerm = "CFR", NamedPlace = "Los Angeles" });
        // GuidedFreightForQuoteForm: the supplier's packing for both products, then the forwarder's reply.
        foreach (var (item, supplier) in new[] { (mug, s.PricingExperience.SupplierPrices(o.Id)[0].SupplierId), (bowl, s.PricingExperience.SupplierPrices(o.Id)[1].SupplierId) })
            s.Freight.SavePacking(new PackagingConfirmation { OrderId = o.Id, ItemId = item.Id, SupplierId = supplier, Type = "纸箱", PerCase = 24, Length = 50, Width = 40, Height = 30, DimensionUnit = "cm", Net = 9, Gross = 10, WeightUnit = "KG", State = PackingEvidence.SupplierEstimated, Source = "厂家邮件", Date = Today }, false);
        Assert.Empty(s.Freight.PackingIssues(o.Id));
        var provider = s.Freight.SaveProvider(new LogisticsProvider("", 0, "海联货代" + U(), "宁波", "CN", "", "", [TransportMode.Sea], [], [], [new ProviderContact("c1", "王经理")], []));
        FreightQuote Quote(FeeScope doc) => s.Freight.SaveQuote(new FreightQuote { OrderId = o.Id, ShipmentId = null!, ProviderId = provider.Id, ContactId = "c1", Origin = "Ningbo", Destination = "Los Angeles", Mode = TransportMode.Sea, Sea = SeaMode.FCL, Container = "20GP", Basis = "按柜", Currency = "USD", Date = Today, ValidUntil = Today.AddDays(20), Source = "货代邮件", MessageId = null!,
            Fees = [new("f1", "main", "海运费", FeeScope.Included, 606.40m, "USD"), new("f2", "doc", "文件费", doc, 100m, "USD")] }, true);
        // A fee whose scope is not stated is never priced as free: the estimate is refused.
        var unclear = Quote(FeeScope.Unspecified);
        Assert.StartsWith("先核对费用、有效期和货物范围", Assert.Throws<ArgumentException>(() => new GuidedWorkflowCoordinator(s).ApplyFreightEstimate(o.Id, unclear.Id, unclear.Version, true)).Message);
        var fq = Quote(FeeScope.Included);
        Assert.Equal("请选择本业务当前询价方案并明确确认。", Assert.Throws<ArgumentException>(() => new GuidedWorkflowCoordinator(s).ApplyFreightEstimate(o.Id, fq.Id, fq.Version, false)).Message);
        draft = new GuidedWorkflowCoordinator(s).ApplyFreightEstimate(o.Id, fq.Id, fq.Version, true);
        var freight = draft.Input.Costs.Single(c => c.Category == "freight");
        Assert.Equal((706.40m, "USD", CostCertainty.Estimated, CostBasis.Total, AllocationMethod.RevenueProportion), (freight.Amount!.Value, freight.Currency, freight.Certainty, freight.Basis, freight.Allocation));
        // The estimate has to be acknowledged again before the quote can be calculated.
        Assert.Contains(s.Pricing.Preview(o.Id).Errors, e => e.StartsWith("含预估费用，请先确认知悉"));
        draft = s.Pricing.SaveDraft(o.Id, draft.Revision, draft.Input with { EstimatesAcknowledged = true });
        // By hand: 706.40 is split by revenue before freight, 2217.60 : 608 (706.40 / 2825.60 = 0.25) → 554.40 and 152.
        // 陶瓷杯 1848 + 554.40 = 2402.40 × 1.2 = 2882.88; 玻璃碗 456 + 152 = 608 / 0.75 = 810.666… → 1.621333333333 / PCS → 810.67.
        var q = s.Pricing.CreateVersion(o.Id, draft.Revision, Guid.NewGuid().ToString());
        Assert.Equal([2882.88m, 810.67m], q.Version.Customer.Lines.Select(l => l.Amount));
        Assert.Equal([2402.40m, 608.00m], q.Version.Internal.Result.Lines.Select(l => l.Cost));
        Assert.Equal((3693.55m, 683.15m, "CFR"), (q.Version.Customer.Total, q.Version.Internal.Result.Profit, q.Version.Customer.TradeTerm));
        // Freight typed by hand as well would count twice: a second estimate is refused.
        draft = s.Pricing.Workspace(o.Id); draft = s.Pricing.SaveDraft(o.Id, draft.Revision, draft.Input with { Costs = [.. draft.Input.Costs, Cost("freight", null, 50, "USD", AllocationMethod.Equal)] });
        Assert.StartsWith("成本草稿已有手工运费", Assert.Throws<ArgumentException>(() => new GuidedWorkflowCoordinator(s).ApplyFreightEstimate(o.Id, fq.Id, fq.Version, true)).Message);
    }

    [Fact]
    public void MinimumMarginBlocksOrFlagsAndSensitivity()
    {
        var (o, _, _, draft) = Priced();
        var q = s.Pricing.CreateVersion(o.Id, draft.Revision, Guid.NewGuid().ToString());
        var original = s.Pricing.Policy();
        try
        {
            // PricingPolicyForm: 120% is refused; 20% with blocking is saved as a new policy version.
            Assert.StartsWith("最低毛利率需在0至100%之间", Assert.Throws<ArgumentException>(() => s.Pricing.SavePolicy(original with { MinimumMargin = 1.2m })).Message);
            var blocking = s.Pricing.SavePolicy(original with { MinimumMargin = 0.20m, BlockBelowMinimum = true });
            Assert.Equal("企业阈值已改变，请重新打开。", Assert.Throws<InvalidOperationException>(() => s.Pricing.SavePolicy(original with { MinimumMargin = 0.10m })).Message);
            // QuoteDetailsForm READY: the mug earns (2217.60 − 1848) / 2217.60 = 16.67%, the whole quote 521.60 / 2825.60 = 18.46%.
            var e = Assert.Throws<InvalidOperationException>(() => s.Pricing.ChangeStatus(q.Version.Id, q.StateRevision, QuoteStatus.READY));
            Assert.Contains("陶瓷杯", e.Message); Assert.Contains("16.67% 低于企业最低毛利率", e.Message); Assert.Contains("整单：预计销售毛利率 18.46%", e.Message);
            Assert.Equal(QuoteStatus.DRAFT, s.Pricing.Get(q.Version.Id).Status);
            // Warning only: the draft preview flags the same lines and READY goes through.
            s.Pricing.SavePolicy(blocking with { BlockBelowMinimum = false });
            Assert.Equal(2, s.Pricing.Preview(o.Id).Warnings.Count(w => w.Contains("低于企业最低毛利率")));
            Assert.Equal(QuoteStatus.READY, s.Pricing.ChangeStatus(q.Version.Id, q.StateRevision, QuoteStatus.READY).Status);
        }
        finally { s.Pricing.SavePolicy(original with { Version = s.Pricing.Policy().Version }); }
        // SensitivityForm at 10%, selling price held: CNY costs 13 600 × 0.014 more = 190.40 less profit; no freight;
        // prices +10% → 2439.36 + 668.80 = 3108.16 − 2304 = 804.16.
        Assert.Equal([331.20m, 521.60m, 804.16m], PricingCalculator.Sensitivity(q.Version.Internal, 0.10m, 0.10m, 0.10m).Select(r => r.Profit));
        Assert.Equal(712.00m, PricingCalculator.Sensitivity(q.Version.Internal, -0.10m, -0.10m, -0.10m)[0].Profit);
    }

    [Fact]
    public void BuildAndSendTheQuotation()
    {
        if (s.Enterprise.GetProfile() is null) s.Enterprise.SaveProfile(new EnterpriseProfile { ChineseName = "宁波测试贸易", EnglishName = "Ningbo Test Trading Co., Ltd.", EnglishAddress = "No. 1 Test Road, Ningbo" }, 0);
        // Purchase costs typed in the cost form: 1.85 USD × 1000 → markup 20% = 2220.00; 0.90 USD × 500 → margin 25% = 600.00.
        var (o, mug, bowl, _) = Order();
        var draft = s.Pricing.Workspace(o.Id);
        draft = s.Pricing.SaveDraft(o.Id, draft.Revision, draft.Input with
        {
            Costs = [.. draft.Input.Costs.Select(c => c with { Amount = c.ItemId == mug.Id ? 1.85m : 0.90m, Certainty = CostCertainty.Actual, Source = "厂家报价", Date = Today })],
            TradeTerm = "FOB", NamedPlace = "Ningbo", ScopeConfirmed = true, ValidUntil = null,
            Products = [.. draft.Input.Products.Select(p => p.ItemId == bowl.Id ? p with { Rule = new(PriceMethod.GrossMargin, 0.25m) } : p)]
        });
        var undated = s.Pricing.CreateVersion(o.Id, draft.Revision, Guid.NewGuid().ToString());
        Assert.Equal("报价有效期未指定或已经到期。", Assert.Throws<InvalidOperationException>(() => s.Pricing.ChangeStatus(undated.Version.Id, undated.StateRevision, QuoteStatus.READY)).Message);
        // GuidedQuoteValidityForm, then a new version.
        draft = s.Pricing.Workspace(o.Id); draft = s.Pricing.SaveDraft(o.Id, draft.Revision, draft.Input with { ValidUntil = Today.AddDays(30) });
        var q = s.Pricing.CreateVersion(o.Id, draft.Revision, Guid.NewGuid().ToString());
        Assert.Equal([2.22m, 1.20m], q.Version.Customer.Lines.Select(l => l.UnitPrice));
        Assert.Equal(2820.00m, q.Version.Customer.Total);
        // Status rules: DRAFT cannot jump to SENT, and a stale state revision is refused.
        Assert.Equal("不允许这个报价状态转换；修改内容请新建版本。", Assert.Throws<InvalidOperationException>(() => s.Pricing.ChangeStatus(q.Version.Id, q.StateRevision, QuoteStatus.SENT)).Message);
        // GuidedQuotationForm "补充文件条件并准备报价单": DocumentOptionsForm, READY, a draft from the newest English template.
        var options = new DocumentOptions { Date = Today, Packing = "Export carton", Delivery = "30 days after deposit", Payment = "30% T/T deposit", Transport = "海运", TransportConfirmed = true };
        var ready = s.Pricing.ChangeStatus(q.Version.Id, q.StateRevision, QuoteStatus.READY);
        Assert.Equal("报价状态已变化，请刷新。", Assert.Throws<InvalidOperationException>(() => s.Pricing.ChangeStatus(q.Version.Id, q.StateRevision, QuoteStatus.SENT)).Message);
        var template = s.Documents.Templates().Where(x => x.DocumentType == DocumentType.Quotation && x.Language == "en" && x.Status == "ACTIVE").OrderByDescending(x => x.Version).First();
        var d = s.Documents.Create(q.Version.Id, template.TemplateId, template.Version, options);
        // English content left unconfirmed in the options: DocumentEnglishForm reviews each product's description first.
        Assert.Contains(s.Documents.Validate(d.Id), i => !i.Warning && i.Target == "PRODUCT");
        d = s.Documents.SaveEnglishDescriptions(d.Id, d.Revision, [.. s.Documents.EnglishDescriptions(d.Id).Select(l => l with { Reviewed = true })]);
        Assert.DoesNotContain(s.Documents.Validate(d.Id), i => !i.Warning);
        // DocumentPreviewForm, then the FINAL PDF through DocumentExporter.
        var exporter = new DocumentExporter(); var preview = s.Documents.Preview(d.Id, exporter);
        Assert.Equal("请先预览并确认关键交易资料。", Assert.Throws<InvalidOperationException>(() => s.Documents.FinalizeDocument(d.Id, exporter)).Message);
        s.Documents.Review(d.Id, preview.Token);
        var final = s.Documents.FinalizeDocument(d.Id, exporter);
        Assert.True(new FileInfo(Path.Combine(s.Paths.Store, final.Files.Single(f => f.Extension == "pdf").RelativePath)).Length > 1000);
        Assert.Equal("2820", final.Snapshot.Fields["QUOTE.TOTAL"]);
        // GuidedQuoteSentForm: the document and the quote are sent; a repeat changes nothing; SENT cannot go back to READY.
        new GuidedWorkflowCoordinator(s).RecordQuotationSent(d.Id, "Acme / John");
        new GuidedWorkflowCoordinator(s).RecordQuotationSent(d.Id, "Acme / John");
        var sent = s.Pricing.Get(q.Version.Id);
        Assert.Equal((DocumentState.SENT, QuoteStatus.SENT, ready.StateRevision + 1), (s.Documents.Get(d.Id).State, sent.Status, sent.StateRevision));
        Assert.Single(s.SmartAssist.Questions(o.Id), x => x.Questions.Any(k => k.Text == $"请确认报价单 {d.Number}，或提出需要调整的条件。"));
        Assert.Equal("不允许这个报价状态转换；修改内容请新建版本。", Assert.Throws<InvalidOperationException>(() => s.Pricing.ChangeStatus(q.Version.Id, sent.StateRevision, QuoteStatus.READY)).Message);
    }
    [Fact]
    public void ActualWeighingSettlesOnNetWeight()
    {
        if (s.Enterprise.GetProfile()?.Data.EnglishName is null or "") s.Enterprise.SaveProfile(new EnterpriseProfile { ChineseName = "宁波测试贸易", EnglishName = "Ningbo Test Trading Co., Ltd.", EnglishAddress = "No. 1 Test Road, Ningbo" }, s.Enterprise.GetProfile()?.Revision ?? 0);
        if (s.Banks.ListApproved().Count == 0) s.Banks.ConfirmChange(s.Banks.PrepareChange(new BankAccount { Beneficiary = "Ningbo Test Trading Co., Ltd.", BankName = "Bank of Test", BankAddress = "1 Bank Street, Ningbo", SwiftBic = "TESTCNSH", AccountNumber = "123456789" }).Token, TestSession.Password);
        // SimplePricingRulesForm: the mug by the piece, the bowl settled on actual net weight at 2.4 USD / KG; then the quote
        // (1.85 USD × 1000 + 20% = 2220.00; 0.90 × 500 + 20% = 540.00) is sent, accepted and confirmed as the deal.
        var (o, mug, bowl, _) = Order();
        var ux = new PricingExperience(6, .01m, SettlementMode.ConfirmedQuantity, TailPackageRule.Pending, "PUX-1.0");
        s.PricingExperience.Configure(o.Id, mug.Id, new("PCS"), new("PCS"), new("PCS"), ux, null, "用户明确选择");
        s.PricingExperience.Configure(o.Id, bowl.Id, new("PCS"), new("PCS"), new("KG"), ux with { Settlement = SettlementMode.ActualWeight }, 2.4m, "用户明确选择");
        var draft = s.Units.Enable(o.Id, s.Pricing.Workspace(o.Id).Revision);
        draft = s.Pricing.SaveDraft(o.Id, draft.Revision, draft.Input with { Costs = [.. draft.Input.Costs.Select(c => c with { Amount = c.ItemId == mug.Id ? 1.85m : 0.90m, Currency = "USD", Certainty = CostCertainty.Actual, Source = "厂家报价", Date = Today })], Currency = "USD", TradeTerm = "FOB", NamedPlace = "Ningbo", ScopeConfirmed = true, ValidUntil = Today.AddDays(30) });
        var q = s.Pricing.CreateVersion(o.Id, draft.Revision, Guid.NewGuid().ToString());
        foreach (var st in new[] { QuoteStatus.READY, QuoteStatus.SENT, QuoteStatus.ACCEPTED }) q = s.Pricing.ChangeStatus(q.Version.Id, q.StateRevision, st);
        var terms = s.Baselines.FromQuote(q.Version.Id) with { Packing = "Export carton", Delivery = "30 days", Quality = "As sample", Inspection = "Before shipment", Samples = "Not applicable", Other = "None", PaymentSchedule = [new("Deposit", 30, 0, "On order"), new("Balance", 70, 0, "Before shipment")], BankId = s.Banks.ListApproved()[0].Id };
        var deal = s.Baselines.Activate(s.Baselines.CreateDraft(q.Version.Id, terms, "客户邮件确认").Data.Id, true);
        Assert.Equal(540.00m, deal.Data.Terms.Lines.Single(l => l.Id == bowl.Id).Amount);
        // UnitSettlementForm: a gross weight below the net is refused; 180 KG net / 200 KG gross is recorded.
        Assert.StartsWith("实际称重需明确确认", Assert.Throws<ArgumentException>(() => s.Units.Measure(o.Id, bowl.Id, 180, 170, "KG", "地磅单", Today, true)).Message);
        var w = s.Units.Measure(o.Id, bowl.Id, 180, 200, "KG", "地磅单", Today, true);
        Assert.Equal([w.Id], s.Units.Weights(o.Id).Select(x => x.Id));
        // By hand: 180 KG × 2.4 = 432.00 ≠ 540.00, so the amount becomes a proposed change (432 / 500 = 0.864 / PCS), not applied.
        var r = s.Units.Settle(o.Id, bowl.Id, w.Id, "地磅实重结算", true);
        Assert.Equal((180m, "KG", 2.4m, 432.00m), (r.Quantity, r.Unit, r.Price, r.Amount.After));
        Assert.Equal((0.864m, 432.00m), s.Baselines.Revision(r.RevisionId!).ProposedChanges!.Lines.Where(l => l.Id == bowl.Id).Select(l => (l.UnitPrice, l.Amount)).Single());
        Assert.Equal(540.00m, s.Baselines.Current(o.Id)!.Data.Terms.Lines.Single(l => l.Id == bowl.Id).Amount);
        // Repeating the same settlement returns the same record.
        Assert.Equal(r.Id, s.Units.Settle(o.Id, bowl.Id, w.Id, "地磅实重结算", true).Id);
    }
}
