/*
 * Walks a confirmed deal through sampling, receivables, supply, inspection, cargo, freight,
 * loading, shipment, customs and later document readiness, one service at a time. The helpers
 * build on each other. Deal creates an accepted quote and activates its baseline, Produced adds
 * completed stock tasks, and Cargo passes inspection and confirms cartons. Booking and Load supply
 * the shipment inputs. All tests share one session, so the company profile and bank are created on
 * first use and customer, product and supplier names get random suffixes. The amounts asserted
 * later derive from the 10 USD cost, the 12 USD price and the 30/70 schedule set up in Deal.
 */
using TradeAssistant.Core;
using TradeAssistant.Documents;

namespace TradeAssistant.Tests;

// Fulfilment after a confirmed deal, through the services in the order the desktop forms call them.
public sealed class FulfillmentTests(TestSession t) : IClassFixture<TestSession>
{
    readonly AppSession s = t.S;
    static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Each call writes a new uniquely named file under the session root whose content names its
    /// own path, so imported evidence files never collide.
    /// </summary>
    string File(string ext = ".txt") { var p = Path.Combine(t.Root, Guid.NewGuid().ToString("N") + ext); System.IO.File.WriteAllText(p, "evidence " + p); return p; }
    string Attachment() => s.Masters.ImportAttachment(File());

    // An order with a customer, priced at 10 USD cost + 20 % (12 USD a piece), quoted, accepted and confirmed as the deal baseline (30/70 payment).
    BaselineView Deal(params (string Name, decimal Qty)[] items)
    {
        // The profile is saved only when it or its English name is missing, passing the stored
        // revision, or 0 when none exists.
        if (s.Enterprise.GetProfile()?.Data.EnglishName is null or "") s.Enterprise.SaveProfile(new EnterpriseProfile { ChineseName = "测试贸易公司", EnglishName = "Test Trading Co., Ltd.", EnglishAddress = "1 Test Road, Ningbo" }, s.Enterprise.GetProfile()?.Revision ?? 0);
        if (s.Banks.ListApproved().Count == 0) s.Banks.ConfirmChange(s.Banks.PrepareChange(new BankAccount { Beneficiary = "Test Trading Co., Ltd.", BankName = "Bank of Test", BankAddress = "1 Bank Street, Ningbo", SwiftBic = "TESTCNSH", AccountNumber = "123456789" }).Token, TestSession.Password);
        var customer = s.Masters.Save(new MasterRecord { Kind = "customer", Name = "客户" + Guid.NewGuid().ToString("N")[..6], Fields = new() { ["EnglishName"] = "German Buyer GmbH", ["EnglishAddress"] = "1 Hauptstr, Berlin" } });
        // Each product record gets a six-character random suffix, while the order item keeps the
        // plain name.
        var order = s.Orders.Create(new OrderDraft { CustomerId = customer.Id, Country = "Germany", Items = [.. items.Select(i => { var p = s.Masters.Save(new MasterRecord { Kind = "product", Name = i.Name + Guid.NewGuid().ToString("N")[..6], Fields = new() { ["EnglishName"] = "Stainless " + i.Name, ["Specifications"] = "304, 500ml" } }); return new OrderItem { Name = i.Name, ProductId = p.Id, ProductVersionId = s.Masters.Versions(p.Id).First().Id, Unit = "PCS", Quantity = i.Qty, QuantityStatus = InformationStatus.CONFIRMED }; })] });
        var ws = s.Pricing.Workspace(order.Id);
        // Every workspace cost becomes an actual 10 USD cost dated today.
        ws = s.Pricing.SaveDraft(order.Id, ws.Revision, ws.Input with { Currency = "USD", TradeTerm = "FOB", NamedPlace = "Ningbo", ValidUntil = Today.AddDays(30), ScopeConfirmed = true, Costs = [.. ws.Input.Costs.Select(c => c with { Amount = 10, Currency = "USD", Certainty = CostCertainty.Actual, Source = "test", Date = Today })] });
        var q = s.Pricing.CreateVersion(order.Id, ws.Revision, Guid.NewGuid().ToString());
        // The quote is stepped through READY, SENT and ACCEPTED, each call using the StateRevision
        // returned by the previous one.
        foreach (var st in new[] { QuoteStatus.READY, QuoteStatus.SENT, QuoteStatus.ACCEPTED }) q = s.Pricing.ChangeStatus(q.Version.Id, q.StateRevision, st);
        // Terms from the quote are completed with packing, delivery and other text, a 30/70
        // schedule and the first approved bank, then drafted with evidence and activated.
        var terms = s.Baselines.FromQuote(q.Version.Id) with { Packing = "Export carton", Delivery = "30 days", Quality = "As sample", Inspection = "Before shipment", Samples = "Not applicable", Other = "None", PaymentSchedule = [new("Deposit", 30, 0, "On order"), new("Balance", 70, 0, "Before shipment")], BankId = s.Banks.ListApproved()[0].Id };
        return s.Baselines.Activate(s.Baselines.CreateDraft(q.Version.Id, terms, "客户邮件确认").Data.Id, true);
    }
    // Stock tasks for every line, completed, so inspection can start.
    BaselineView Produced(params (string, decimal)[] items)
    {
        var b = Deal(items); var o = b.Data.OrderId;
        // Stock mode is configured before tasks are created; each baseline line gets one task
        // completed at its full quantity with quality and packing confirmed.
        s.Fulfillment.Configure(o, new FulfillmentConfig(SupplyMode.Stock, false, "老产品免样", [], false), "现货");
        foreach (var l in b.Data.Terms.Lines) s.Fulfillment.UpdateProgress(s.Fulfillment.CreateTask(new SupplyTask { OrderId = o, BaselineId = b.Data.Id, Product = l, Mode = SupplyMode.Stock, Quantity = l.Quantity }).Id, SupplyStatus.Complete, l.Quantity, "清点", qualityConfirmed: true, packingConfirmed: true);
        return b;
    }
    // Then inspection PASS and confirmed cargo of 10-piece cartons 0.6×0.4×0.5 m (type 纸箱).
    (BaselineView Deal, CargoSnapshot Cargo) Cargo(params (string, decimal)[] items)
    {
        var b = Produced(items); var o = b.Data.OrderId;
        // Every line passes the appearance check with its whole quantity inspected and accepted.
        InspectionCheck[] checks = [.. b.Data.Terms.Lines.Select(l => new InspectionCheck(l.Id, "外观", "PASS", ""))]; InspectedQuantity[] all = [.. b.Data.Terms.Lines.Select(l => new InspectedQuantity(l.Id, l.Quantity, l.Quantity, 0, 0, ""))];
        // Each record passes the previous record's id, starting from null; Preparing carries no
        // checks.
        string? prev = null; foreach (var st in new[] { InspectionStatus.Preparing, InspectionStatus.Inspecting, InspectionStatus.Pass }) prev = s.Inspection.Record(o, prev!, st, st == InspectionStatus.Preparing ? [] : checks, all, [], "验货").Id;
        // Each line becomes one carton package of Quantity / 10 cartons, so 100 pieces become 10
        // cartons and 50 become 5.
        return (b, s.Inspection.ConfirmCargo(o, prev!, null!, [.. b.Data.Terms.Lines.Select((l, i) => Carton("C" + (i + 1), (int)(l.Quantity / 10), l.Id))], new(false, "BERLIN", "", "", "", "", ""), "与成交包装一致"));
    }
    /// <summary>
    /// Ten pieces of one product per carton, 8 kg net and 9 kg gross, 60 × 40 × 50 cm.
    /// </summary>
    static CargoPackage Carton(string id, int count, string product) => new(id, null, "纸箱", count, 8, 9, "KG", 60, 40, 50, "cm", [new(product, 10)], "", "");
    /// <summary>
    /// One 20GP FCL sea booking from Ningbo to Hamburg with a random booking number and one
    /// evidence file.
    /// </summary>
    ShipmentPlan Booking(int containers) => new() { Mode = TransportMode.Sea, Sea = SeaMode.FCL, ContainerType = "20GP", ContainerCount = containers, Provider = "宁波远洋货代", Origin = "Ningbo", Destination = "Hamburg", BookingNumber = "BK" + Guid.NewGuid().ToString("N")[..6], DepartureDate = Today, ArrivalDate = Today.AddDays(30), BookingAttachments = [s.Shipments.ImportEvidence(File())] };
    /// <summary>
    /// A Booked shipment is first moved to Ready; loading then records one seal per container, the
    /// buyer's name and address, and China as origin for every distinct packed product.
    /// </summary>
    ShipmentRecord Load(ShipmentRecord r, string container) { if (r.Status == ShipmentStatus.Booked) r = s.Shipments.Ready(r.Id, r.Version, "前置事项已核对"); return s.Shipments.Load(r.Id, r.Version, new(r.Packing, new(false, "BERLIN", "", "", "", "", ""), Today, "宁波工厂", "", [container], ["SEAL-" + container], []), "German Buyer GmbH", "1 Hauptstr, Berlin", r.Packing.SelectMany(p => p.Package.Contents).Select(c => c.ProductId).Distinct().ToDictionary(x => x, _ => "中国"), "装柜照片核对"); }

    [Fact]
    public void SamplesVersionedSentAndApproved()
    {
        var b = Deal(("杯子", 100), ("盘子", 50)); var o = s.Orders.Get(b.Data.OrderId);
        var cup = s.Fulfillment.SaveSample(new SampleRecord { OrderId = o.Id, Product = o.Items[0], Specification = "304 银色", Quantity = 2, Fee = 15, Currency = "USD", Attachments = [Attachment()] });
        s.Fulfillment.SaveSample(new SampleRecord { OrderId = o.Id, Product = o.Items[1], Specification = "陶瓷白色", Quantity = 3 });
        // Sending without a courier fails with a message naming the courier company.
        Assert.Contains("快递公司", Assert.Throws<ArgumentException>(() => s.Fulfillment.ChangeSample(cup.Id, SampleStatus.Sent, "已寄出", Today)).Message);
        s.Fulfillment.ChangeSample(cup.Id, SampleStatus.Sent, "已寄出", Today, "DHL", "123456");
        // An approved reference cannot be produced before the sample is approved.
        Assert.Throws<ArgumentException>(() => s.Fulfillment.ApprovedReference(cup.Id));
        var ok = s.Fulfillment.ChangeSample(cup.Id, SampleStatus.Approved, "客户确认", Today);
        Assert.Equal(("DHL", Today, Today), (ok.Courier, ok.SentDate!.Value, ok.ConfirmedDate!.Value));
        // An approved sample cannot be moved to ChangesRequired.
        Assert.Throws<InvalidOperationException>(() => s.Fulfillment.ChangeSample(cup.Id, SampleStatus.ChangesRequired, "改颜色"));
        // Saving with the earlier sample's id starts version 2 in the same family, back in
        // Preparing.
        var v2 = s.Fulfillment.SaveSample(new SampleRecord { OrderId = o.Id, Product = o.Items[0], Specification = "304 黑色", Quantity = 2 }, cup.Id);
        Assert.Equal((2, cup.FamilyId, SampleStatus.Preparing), (v2.Version, v2.FamilyId, v2.Status));
        // Three records remain: the approved cup sample, its second version and the plate sample.
        Assert.Equal(3, s.Fulfillment.Samples(o.Id).Length); Assert.StartsWith("Approved Sample: " + cup.Number, s.Fulfillment.ApprovedReference(cup.Id));
    }

    [Fact]
    public void ReceivableTransfersConfirmedAllocatedAndExplained()
    {
        var o = Deal(("杯子", 100), ("盘子", 50)).Data.OrderId; var bank = s.Banks.ListApproved()[0].Id;
        // 150 pieces at 12 USD make 1800; 30% gives 540 and 70% gives 1260.
        var plan = s.Fulfillment.CreateReceivable(o); Assert.Equal([540m, 1260m], plan.Parts.Select(p => p.Amount));
        // Pay registers a transfer on one plan part: without files it is customer-reported, with
        // files evidence-received, and only the deposit part carries a 15 USD bank fee.
        Transfer Pay(int part, decimal amount, string submission, params string[] files) => s.Fulfillment.RegisterTransfer(new Transfer { PlanId = plan.Id, PartId = plan.Parts[part].Id, Amount = amount, Currency = "USD", Date = Today, BankId = bank, BankFee = part == 0 ? 15 : 0, Attachments = files, Status = files.Length == 0 ? TransferStatus.CustomerReported : TransferStatus.EvidenceReceived }, submission);
        var deposit = Pay(0, 540, "sub-1", Attachment()); var other = Pay(1, 1000, "sub-2");
        // Registering again under the same submission id returns the existing transfer instead of
        // adding one.
        Assert.Equal(deposit.Id, Pay(0, 540, "sub-1", deposit.Attachments).Id);
        Assert.Contains("金额须为有效正数", Assert.Throws<ArgumentException>(() => Pay(1, -5, "sub-3")).Message);
        // A registered but unconfirmed transfer is not counted as received.
        Assert.Equal("尚未确认到账", s.Fulfillment.Balance(plan.Id, plan.Parts[0].Id).Status);
        s.Fulfillment.ConfirmTransfer(deposit.Id, "ref-001", Attachment(), "网银流水");
        // " REF-001 " is refused because it matches the already confirmed "ref-001" despite the
        // spaces and case.
        Assert.Contains("银行流水已经确认", Assert.Throws<InvalidOperationException>(() => s.Fulfillment.ConfirmTransfer(other.Id, " REF-001 ", Attachment(), "网银流水")).Message);
        s.Fulfillment.ConfirmTransfer(other.Id, "REF-002", Attachment(), "网银流水");
        s.Fulfillment.SetDueDate(plan.Id, plan.Parts[1].Id, Today.AddDays(20), "合同约定");
        // The 1000 USD transfer is moved from the balance part onto the deposit part.
        s.Fulfillment.AllocateTransfer(other.Id, plan.Id, plan.Parts[0].Id, null, "客户确认此笔为定金");
        s.Fulfillment.ExplainDifference(plan.Id, plan.Parts[0].Id, "多收待处理", "下批抵扣");
        // The label 猜测 is refused where 多收待处理 was accepted.
        Assert.Throws<ArgumentException>(() => s.Fulfillment.ExplainDifference(plan.Id, plan.Parts[0].Id, "猜测", "x"));
        var dep = s.Fulfillment.Balance(plan.Id, plan.Parts[0].Id); var bal = s.Fulfillment.Balance(plan.Id, plan.Parts[1].Id);
        // The deposit has 540 + 1000 = 1540 confirmed, so its difference is 540 − 1540 = −1000 and
        // it shows as overpaid with the recorded reason.
        Assert.Equal((1540m, -1000m, "超额（请记录处理）", "多收待处理：下批抵扣"), (dep.Confirmed, dep.Difference, dep.Status, dep.Reason));
        // The balance part lost its only transfer to the reallocation, so all 1260 remain open.
        Assert.Equal((0m, 1260m), (bal.Confirmed, bal.Difference));
        Assert.Equal(Today.AddDays(20), s.Fulfillment.Plans(o).Single().Parts[1].DueDate);
    }

    [Fact]
    public void SupplyProgressPayableGateOverrideAndProfit()
    {
        var b = Deal(("杯子", 100), ("盘子", 50)); var o = b.Data.OrderId; var lines = b.Data.Terms.Lines;
        var supplier = s.Masters.Save(new MasterRecord { Kind = "supplier", Name = "宁波不锈钢厂" + Guid.NewGuid().ToString("N")[..4] });
        var plan = s.Fulfillment.CreateReceivable(o);
        // Mixed supply with the deposit part as the payment that must arrive before production.
        s.Fulfillment.Configure(o, new FulfillmentConfig(SupplyMode.Mixed, false, "免样", [plan.Parts[0].Id], true), "定金到账后开工");
        // A purchase task for the 100 cups at 8.5 CNY with confirmed cost.
        var buy = s.Fulfillment.CreateTask(new SupplyTask { OrderId = o, BaselineId = b.Data.Id, Product = lines[0], Mode = SupplyMode.Purchase, Quantity = 100, SupplierId = supplier.Id, UnitCost = 8.5m, Currency = "CNY", CostConfirmed = true, PaymentTerms = "30/70", PlannedDate = Today.AddDays(20) });
        s.Fulfillment.CreateTask(new SupplyTask { OrderId = o, BaselineId = b.Data.Id, Product = lines[1], Mode = SupplyMode.Stock, Quantity = 50 });
        // The plates line holds 50, all already assigned to the stock task, so one more piece is
        // refused.
        Assert.Contains("合计超过", Assert.Throws<ArgumentException>(() => s.Fulfillment.CreateTask(new SupplyTask { OrderId = o, BaselineId = b.Data.Id, Product = lines[1], Mode = SupplyMode.Stock, Quantity = 1 })).Message);
        // Until the deposit is bank-confirmed the gate reason is set, and UpdateProgress throws
        // with exactly that text.
        var gate = s.Fulfillment.GateReason(buy.Id); Assert.StartsWith("生产前付款尚未银行确认足额到账", gate);
        Assert.Equal(gate, Assert.Throws<InvalidOperationException>(() => s.Fulfillment.UpdateProgress(buy.Id, SupplyStatus.InProgress, 40, "开工")).Message);
        // An override with a reason clears the gate.
        s.Fulfillment.OverrideGate(buy.Id, "老客户，管理员同意先开工");
        Assert.Equal("", s.Fulfillment.GateReason(buy.Id));
        s.Fulfillment.UpdateProgress(buy.Id, SupplyStatus.InProgress, 40, "开工");
        // Progress cannot fall from 40 back to 30.
        Assert.Throws<ArgumentException>(() => s.Fulfillment.UpdateProgress(buy.Id, SupplyStatus.InProgress, 30, "填错"));
        // 100 × 8.5 = 850 CNY split 30/70 gives 255 and 595.
        Assert.Equal([255m, 595m], s.Fulfillment.CreatePayable(buy.Id, [new("", "首期", 30, 0, "下单", null), new("", "尾款", 70, 0, "发货前", null)]).Parts.Select(p => p.Amount));
        s.Fulfillment.UpdatePurchaseCost(buy.Id, 9, "CNY", "原料涨价，工厂书面确认", true);
        // Raising the cost to 9 CNY recalculates the existing payable to 270 and 630 of 900.
        Assert.Equal([270m, 630m], s.Fulfillment.Plans(o).Single(p => p.Direction == MoneyDirection.Payable).Parts.Select(p => p.Amount));
        // 1800 sold − 100 × 9 CNY × 0.14 (126) − the quoted 50 × 10 for the stock plates = 1174; quoted 300.
        var profit = s.Fulfillment.UpdateProfit(o, [new("CNY", "USD", 0.14m, Today, "中国银行牌价", true)]);
        Assert.Equal((300m, 1174m), (profit.OriginalProfit, profit.UpdatedProfit));
    }

    [Fact]
    public void InspectionRoundsAndActualCargo()
    {
        var b = Produced(("杯子", 100), ("盘子", 50)); var o = b.Data.OrderId; var l = b.Data.Terms.Lines;
        // Before inspection, the shipping block names inspection as the next step.
        Assert.Equal("请先完成验货，再确认实际包装和货物。", s.Inspection.ShippingBlock(o));
        InspectedQuantity[] q = [new(l[0].Id, 100, 100, 0, 0, ""), new(l[1].Id, 50, 50, 0, 0, "")];
        var p1 = s.Inspection.Record(o, null!, InspectionStatus.Preparing, [], q, [], "准备");
        // Preparing cannot jump straight to Pass.
        Assert.Throws<InvalidOperationException>(() => s.Inspection.Record(o, p1.Id, InspectionStatus.Pass, [], q, [], "跳步"));
        var p2 = s.Inspection.Record(o, p1.Id, InspectionStatus.Inspecting, [], q, [s.Inspection.ImportEvidence(File())], "第三方验货");
        InspectionCheck[] checks = [new(l[0].Id, "外观", "PASS", ""), new(l[1].Id, "外观", "FAIL", "2件裂纹")];
        // PASS is refused while a check reads FAIL and the plates line shows 2 rejected pieces.
        Assert.Contains("不能标为 PASS", Assert.Throws<ArgumentException>(() => s.Inspection.Record(o, p2.Id, InspectionStatus.Pass, checks, [q[0], new(l[1].Id, 50, 48, 2, 0, "返工")], [], "结果")).Message);
        // With both checks PASS and full quantities, the round passes.
        var pass = s.Inspection.Record(o, p2.Id, InspectionStatus.Pass, [checks[0], checks[1] with { Result = "PASS" }], q, [], "结果");
        ShippingMarks marks = new(false, "BERLIN", "", "", "", "", "");
        // 4 cartons of 10 hold 40 plates against the 50 that passed, so the cargo is refused.
        Assert.Contains("实际合格数量", Assert.Throws<ArgumentException>(() => s.Inspection.ConfirmCargo(o, pass.Id, null!, [Carton("C1", 10, l[0].Id), Carton("C2", 4, l[1].Id)], marks, "核对")).Message);
        var cargo = s.Inspection.ConfirmCargo(o, pass.Id, null!, [Carton("C1", 10, l[0].Id), Carton("C2", 5, l[1].Id)], marks, "核对");
        // 15 cartons of 8/9 kg and 0.6 × 0.4 × 0.5 = 0.12 m³.
        Assert.Equal((15, 120m, 135m, 1.8m), (cargo.Totals.Packages, cargo.Totals.NetKg, cargo.Totals.GrossKg, cargo.Totals.Cbm));
        // Once cargo is confirmed, shipping is no longer blocked.
        Assert.Null(s.Inspection.ShippingBlock(o));
    }

    [Fact]
    public void ForwardersPackagingAndQuotesCompared()
    {
        var b = Deal(("杯子", 100), ("盘子", 50)); var o = s.Orders.Get(b.Data.OrderId);
        var supplier = s.Masters.Save(new MasterRecord { Kind = "supplier", Name = "厂" + Guid.NewGuid().ToString("N")[..6] });
        // Each provider offers sea freight to Hamburg and has one contact; a blank name is
        // rejected.
        LogisticsProvider Provider(string name) => s.Freight.SaveProvider(new("", 0, name, "宁波", "中国", "", "", [TransportMode.Sea], ["汉堡"], [], [new(Guid.NewGuid().ToString("N"), "王经理")], []));
        var a = Provider("宁波远洋货代" + Guid.NewGuid().ToString("N")[..4]); var c = Provider("上海环球物流" + Guid.NewGuid().ToString("N")[..4]);
        Assert.Throws<ArgumentException>(() => Provider(""));
        // Each item's packing is saved as supplier-confirmed with the same carton data the Carton
        // helper uses.
        foreach (var i in o.Items) s.Freight.SavePacking(new PackagingConfirmation { OrderId = o.Id, ItemId = i.Id, SupplierId = supplier.Id, Type = "纸箱", PerCase = 10, Length = 60, Width = 40, Height = 50, DimensionUnit = "cm", Net = 8, Gross = 9, WeightUnit = "KG", State = PackingEvidence.SupplierConfirmed, Source = "厂家邮件", Date = Today, Palletized = false }, true);
        Assert.Contains(s.Freight.Packings(o.Id), p => p.State == PackingEvidence.SupplierConfirmed);
        // A negative length is rejected.
        Assert.Throws<ArgumentException>(() => s.Freight.SavePacking(new PackagingConfirmation { OrderId = o.Id, ItemId = o.Items[0].Id, SupplierId = supplier.Id, Type = "纸箱", PerCase = 10, Length = -60, Width = 40, Height = 50, DimensionUnit = "cm", Net = 8, Gross = 9, WeightUnit = "KG", State = PackingEvidence.SupplierConfirmed, Source = "厂家", Date = Today }, true));
        // Each quote has an included 1200 USD sea freight and a document fee whose amount and
        // scope vary.
        FreightQuote Quote(LogisticsProvider p, decimal? doc, FeeScope docScope) => s.Freight.SaveQuote(new FreightQuote { OrderId = o.Id, ShipmentId = null!, MessageId = null!, ProviderId = p.Id, ContactId = p.Contacts[0].Id, Origin = "Ningbo", Destination = "Hamburg", Mode = TransportMode.Sea, Sea = SeaMode.FCL, Container = "20GP", Basis = "按柜", Currency = "USD", Date = Today, Source = "邮件报价", Fees = [new("f1", "main", "海运费", FeeScope.Included, 1200, "USD", "按柜", 1, "", null), new("f2", "doc", "文件费", docScope, doc, "USD", "票", 1, "", null)] }, true);
        var qa = Quote(a, 50, FeeScope.Included); var qc = Quote(c, null, FeeScope.Unspecified);
        // 1200 + 50 = 1250 USD.
        Assert.Equal(1250m, s.Freight.Subtotals(qa)["USD"]);
        // A document fee with no amount and unspecified scope turns into a question.
        Assert.Contains(s.Freight.Questions(qc), x => x.Contains("文件费") && x.Contains("未说明"));
        // The two quotes are not comparable while one fee is unspecified, and their differences
        // are listed.
        var cmp = s.Freight.Compare(qa, qc); Assert.False(cmp.Comparable); Assert.NotEmpty(cmp.Differences);
        // A contact id not belonging to the provider is rejected.
        Assert.Throws<ArgumentException>(() => s.Freight.SaveQuote(qa with { Version = 1, ContactId = "none" }, true));
    }

    [Fact]
    public void LoadingPlanComputedConfirmedAndActualRecorded()
    {
        // 1000 cups make 100 cartons in the single package C1.
        var (b, cargo) = Cargo(("杯子", 1000)); var o = b.Data.OrderId;
        // The shipment takes every package in full and is then booked.
        var ship = s.Shipments.Book(s.Shipments.Create(o, cargo.Id, [.. cargo.Packages.Select(p => new ShipmentPacking(p, p.Id))], "一批").Id, 1, Booking(1), "订舱");
        var gp20 = s.Loading.Containers().Single(c => c.Code == "20GP");
        ContainerChoice[] one = [new(gp20, 1, false, "", null, "")];
        // Without stacking data: upright, one layer. Cartons plan as 0.61 × 0.41 × 0.51 m (0.01 m margin), the container as 5.878 × 2.332 × 2.373 m (0.02 m clearance):
        // 5 across (2.05 m) × 9 rows (5.49 m) = 45 of 100, 55 left over; the plan cannot be confirmed.
        var plan = s.Loading.Save(o, ship.Id, one);
        var p = Assert.Single(Assert.Single(plan.Result.Bins).Placements);
        Assert.Equal(("C1", 45, 5, 1, "LWH", 55), (p.PackageId, p.Count, p.Across, p.Layers, p.Orientation, plan.Result.Remaining["C1"]));
        // Confirmation is refused while 55 cartons remain unplaced.
        Assert.Throws<ArgumentException>(() => s.Loading.Confirm(o, plan.Id, plan.Version, "王经理", "邮件"));
        // Stackable 4 high (4 × 0.51 = 2.04 m ≤ 2.393): 20 a row, 5 rows = 3.05 m ≤ 5.898, all 100 in.
        plan = s.Loading.Save(o, ship.Id, one, [new("C1", LoadingOrientation.Upright, null, true, 4, null, "厂家确认可堆4层", Today)], plan.Id, plan.Version);
        p = Assert.Single(plan.Result.Bins[0].Placements);
        Assert.Equal((100, 5, 4, "LWH", 0m, 0), (p.Count, p.Across, p.Layers, p.Orientation, p.X, plan.Result.Remaining["C1"]));
        // Checks the placement fits: 5 × 0.41 across, 4 × 0.51 high, and 100 / 20 = 5 rows of 0.61
        // along the length from X.
        Assert.True(p.Across * 0.41m <= gp20.Width && p.Layers * 0.51m <= gp20.Height && p.X + p.Count / (p.Across * p.Layers) * 0.61m <= gp20.Length);
        // 100 cartons hold 1000 pieces, weigh 100 × 9 = 900 kg gross and take 100 × 0.12 = 12 m³.
        Assert.Equal((1000m, 100 * 9m, 12m), (p.Count * 10m, plan.Result.GrossKg, plan.Result.Cbm));
        // Confirmation needs a confirming name.
        Assert.Throws<ArgumentException>(() => s.Loading.Confirm(o, plan.Id, plan.Version, "", "邮件"));
        plan = s.Loading.Confirm(o, plan.Id, plan.Version, "王经理", "货代邮件确认可装"); Assert.Equal(LoadingState.ForwarderConfirmed, plan.State);
        // Actual loading cannot be recorded before the shipment itself has recorded loading.
        Assert.Contains("尚未由Shipment确认实际装货", Assert.Throws<ArgumentException>(() => s.Loading.RecordActual(o, plan.Id, "一致", plan.Version)).Message);
        Load(s.Shipments.Get(ship.Id), "ABCU1234567");
        var fb = s.Loading.RecordActual(o, plan.Id, "与方案一致", plan.Version);
        // The feedback carries the shipment's 100 packages in one 20GP container at 900 kg.
        Assert.Equal((100, 1, "20GP", 900m), (fb.Packages, fb.ContainerCount, fb.ContainerType, fb.GrossKg));
    }

    [Fact]
    public void ShipmentBatchesBookedLoadedDepartedAndArrived()
    {
        var (b, cargo) = Cargo(("杯子", 100), ("盘子", 50)); var o = b.Data.OrderId;
        // Part gives a batch c1 cartons of C1 and c2 of C2.
        ShipmentPacking[] Part(int c1, int c2) => [new(cargo.Packages[0] with { Count = c1 }, "C1"), new(cargo.Packages[1] with { Count = c2 }, "C2")];
        // 6 + 4 = 10 cartons of C1 and 3 + 2 = 5 of C2 use up the cargo, so a third batch of one
        // each is refused.
        var first = s.Shipments.Create(o, cargo.Id, Part(6, 3), "分两批"); var second = s.Shipments.Create(o, cargo.Id, Part(4, 2), "分两批");
        Assert.Contains("累计分配超过", Assert.Throws<InvalidOperationException>(() => s.Shipments.Create(o, cargo.Id, Part(1, 1), "再来一批")).Message);
        // A booking without attachments is rejected.
        Assert.Throws<ArgumentException>(() => s.Shipments.Book(first.Id, first.Version, Booking(1) with { BookingAttachments = [] }, "订舱"));
        // The second batch is delayed with a new booking and never made ready, so loading it fails
        // with a message about shipment preparation.
        second = s.Shipments.Delay(second.Id, second.Version, Booking(1), "船期推迟");
        Assert.Contains("发运准备", Assert.Throws<InvalidOperationException>(() => Load(second, "ABCU7654322")).Message);
        var r = s.Shipments.Book(first.Id, first.Version, Booking(1), "订舱");
        r = s.Shipments.Ready(r.Id, r.Version, "核对");
        // Blank marks and a container without a seal are refused, with a message naming the
        // container number.
        Assert.Contains("柜号", Assert.Throws<ArgumentException>(() => s.Shipments.Load(r.Id, r.Version, new(r.Packing, new(false, "", "", "", "", "", ""), Today, "宁波", "", ["ABCU7654321"], [], []), "Buyer", "Berlin", [], "装货")).Message);
        r = Load(s.Shipments.Get(r.Id), "ABCU7654321");
        // After loading, a delay may move the arrival date but not change the container type.
        r = s.Shipments.Delay(r.Id, r.Version, r.Plan with { ArrivalDate = Today.AddDays(35) }, "船期推迟");
        Assert.Throws<InvalidOperationException>(() => s.Shipments.Delay(r.Id, r.Version, r.Plan with { ContainerType = "40HQ" }, "改柜"));
        // The draft bill of lading is checked against the consignee, container and seal recorded
        // at loading.
        r = s.Shipments.RecordTransport(r.Id, r.Version, new("t1", "海运提单草稿", "BL-001", "草稿", [], new() { ["Consignee"] = "German Buyer GmbH", ["Containers"] = "ABCU7654321", ["Seals"] = "SEAL-ABCU7654321" }, null), "提单草稿核对");
        Assert.All(r.TransportDocuments[0].Checks!.Where(c => c.Field is "Consignee" or "Containers" or "Seals"), c => Assert.True(c.Passed));
        // Departure needs evidence.
        Assert.Throws<ArgumentException>(() => s.Shipments.Depart(r.Id, r.Version, Today, [], true, "开船"));
        r = s.Shipments.Depart(r.Id, r.Version, Today, [s.Shipments.ImportEvidence(File())], true, "开船");
        var ci = s.Shipments.CreateDocument(r.Id, DocumentType.CI); var pl = s.Shipments.CreateDocument(r.Id, DocumentType.PL);
        Assert.Equal((r.Id, r.Id), (ci.Options.ShipmentId, pl.Options.ShipmentId));
        // Completed cannot be reached without passing through Arrived.
        Assert.Throws<ArgumentException>(() => s.Shipments.Advance(r.Id, s.Shipments.Get(r.Id).Version, ShipmentStatus.Completed, "跳过到达"));
        r = s.Shipments.Advance(r.Id, s.Shipments.Get(r.Id).Version, ShipmentStatus.Arrived, "到港");
        // DepartedDate keeps the day given to Depart.
        Assert.Equal((ShipmentStatus.Arrived, Today), (r.Status, r.DepartedDate!.Value));
        // Shipped per line is the first batch's 6 and 3 cartons of 10 pieces each.
        Assert.Equal([60m, 30m], s.Shipments.Balance(o).Select(x => x.Shipped));
    }

    [Fact]
    public void ExportCustomsForOneBatch()
    {
        var (b, cargo) = Cargo(("杯子", 100), ("盘子", 50)); var o = b.Data.OrderId;
        var ship = s.Shipments.Create(o, cargo.Id, [.. cargo.Packages.Select(p => new ShipmentPacking(p, p.Id))], "一批");
        ship = Load(s.Shipments.Book(ship.Id, ship.Version, Booking(1), "订舱"), "MSCU1234567");
        ship = s.Shipments.Depart(ship.Id, ship.Version, Today, [s.Shipments.ImportEvidence(File())], true, "开船");
        // CI and PL are created for the batch, then each is previewed, reviewed with its token and
        // finalized.
        var exporter = new DocumentExporter(); var docs = new[] { DocumentType.CI, DocumentType.PL }.Select(x => s.Shipments.CreateDocument(ship.Id, x).Id).ToArray();
        foreach (var d in docs) { s.Documents.Review(d, s.Documents.Preview(d, exporter).Token); s.Documents.FinalizeDocument(d, exporter); }
        var r = s.Customs.Create(ship.Id);
        ClearanceRecord Step(ClearanceStatus st, params string[] files) => r = s.Customs.Transition(r.Id, r.Version, st, Today, "报关员李四", "REF-" + st, "", "", "", files, "实际状态");
        // Before products, documents and agency are filled in, READY_FOR_REVIEW fails with a
        // prompt to handle open items.
        Assert.Contains("请先处理", Assert.Throws<InvalidOperationException>(() => Step(ClearanceStatus.READY_FOR_REVIEW)).Message);
        var src = s.Sources.List().First(x => x.SourceType == "Official");
        // Fill completes a line's material, usage, brand, origin and statutory unit and quantity,
        // and attaches an HS code professionally confirmed against an official source.
        DeclarationProduct Fill(DeclarationProduct p, string code) => p with { Material = "304不锈钢", Usage = "家用", Brand = "无品牌", Origin = "中国", Confidence = EvidenceConfidence.Confirmed, StatutoryUnit = "千克", StatutoryQuantity = 40, Hs = new(code, HsConfirmation.ProfessionalConfirmed, p.ProductVersionId, new(code, src.Id, src.Version, Today, "报关行李四", "书面归类意见", [])) };
        // A four-digit code is rejected, while the ten-digit code below is accepted.
        Assert.Throws<ArgumentException>(() => s.Customs.SaveProducts(r.Id, r.Version, [.. r.Products.Select(p => Fill(p, "7323"))], "保存"));
        // The declared quantity must equal the line quantity; one more is rejected.
        Assert.Throws<ArgumentException>(() => s.Customs.SaveProducts(r.Id, r.Version, [.. r.Products.Select(p => Fill(p, "7323930000") with { Quantity = p.Quantity + 1 })], "保存"));
        r = s.Customs.SaveProducts(r.Id, r.Version, [.. r.Products.Select(p => Fill(p, "7323930000"))], "保存");
        r = s.Customs.LinkDocuments(r.Id, r.Version, docs, "本批正式文件");
        r = s.Customs.SetAgency(r.Id, r.Version, s.Sources.SaveAgency(new CustomsAgency("", 0, "宁波通关报关行", [new("李四", "139", "", "")], "宁波", "", true)).Id, "选择服务方");
        // Country requirement and trade restriction checks are recorded as checked against the
        // same official source.
        foreach (var kind in new[] { "CountryRequirement", "TradeRestriction" }) r = s.Customs.SaveCheck(r.Id, r.Version, new(Guid.NewGuid().ToString("N"), kind, "德国", "需要核验什么", RegulatoryCheckStatus.Checked, new("不涉及", src.Id, src.Version, Today, "客户清关代理", "邮件确认", []), true), "外部核验");
        Step(ClearanceStatus.READY_FOR_REVIEW); Step(ClearanceStatus.CONFIRMED);
        // DECLARED without evidence fails; only the message is pinned down here, not the exception
        // type.
        Assert.Contains("证据", Assert.ThrowsAny<Exception>(() => Step(ClearanceStatus.DECLARED)).Message);
        // DECLARED, RELEASED and EXPORTED each carry one evidence file.
        foreach (var st in new[] { ClearanceStatus.DECLARED, ClearanceStatus.RELEASED, ClearanceStatus.EXPORTED }) Step(st, s.Customs.ImportEvidence(File()));
        // After export the agency can no longer be changed.
        Assert.Throws<InvalidOperationException>(() => s.Customs.SetAgency(r.Id, r.Version, r.Agency!.Id, "再改"));
        var dir = Path.Combine(Path.GetTempPath(), "ta-customs-" + Guid.NewGuid().ToString("N"));
        s.Customs.ExportPackage(r.Id, r.Version, dir, exporter, "zh");
        // The package folder holds exactly one PDF and one XLSX.
        Assert.Equal([".pdf", ".xlsx"], Directory.GetFiles(dir).Select(Path.GetExtension).Order());
        // Exporting into the same folder again throws IOException.
        Assert.Throws<IOException>(() => s.Customs.ExportPackage(r.Id, r.Version, dir, exporter, "zh"));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void LaterDocumentsScopeAndConfirmation()
    {
        var o = Deal(("杯子", 100)).Data.OrderId;
        // The context plans a tax refund with sea transport; after Refresh the open requirements
        // include TAX_ items and AGENCY_AUTH.
        s.Readiness.Configure(o, new ReadinessContext(true, true, false, true, [], TransportMode.Sea, "计划退税，委托报关"));
        Assert.True(s.Readiness.Context(o).TaxPlanned); s.Readiness.Refresh(o);
        var open = s.Readiness.Views(o).Where(v => v.Category != "已完成").Select(v => v.Requirement).ToArray();
        Assert.Contains(open, r => r.Definition.Id.StartsWith("TAX_")); Assert.Contains(open, r => r.Definition.Id == "AGENCY_AUTH");
        var src = s.Sources.List()[0];
        // Confirming without a note and without evidence is rejected.
        Assert.Throws<ArgumentException>(() => s.Readiness.Confirm(o, open[0].Id, open[0].Version, FutureState.Confirmed, "", [], src.Id, src.Version, Today));
        foreach (var r in open.Take(2)) s.Readiness.Confirm(o, r.Id, r.Version, FutureState.Confirmed, "报关行书面确认", [s.Contracts.Evidence(Attachment())], src.Id, src.Version, Today);
        // The two confirmed requirements move to the 已完成 category.
        Assert.All(s.Readiness.Views(o).Where(v => open.Take(2).Any(r => r.Id == v.Requirement.Id)), v => Assert.Equal("已完成", v.Category));
    }

    [Fact]
    public void StepTasksWaitingUnknownSkipAndStatus()
    {
        var o = s.Orders.Create(new OrderDraft { Country = "Germany", Items = [new OrderItem { Name = "水杯", Unit = "PCS", Quantity = 200, QuantityStatus = InformationStatus.CONFIRMED }] }).Id;
        // A fresh order recommends the needs node first.
        var node = s.Orders.Recommend(o).Node!; Assert.Equal("needs", node.Definition.NodeId);
        node = s.Orders.Start(o, "needs", node.Revision);
        // Saving the task text uses the revision read just before and returns the saved text.
        Assert.Equal("下周确认颜色", s.Orders.SaveTask(o, "needs", s.Orders.ReadTask(o, "needs").Revision, "下周确认颜色").Text);
        // Waiting needs a reason.
        Assert.Throws<ArgumentException>(() => s.Orders.Wait(o, "needs", node.Revision, WaitingKind.Customer, "", null, "customer"));
        s.Orders.Wait(o, "needs", node.Revision, WaitingKind.Customer, "等客户确认颜色", Today.AddDays(3), "customer");
        node = s.Orders.Nodes(o).Single(n => n.Definition.NodeId == "needs"); Assert.Equal(NodeStatus.WAITING, node.Status);
        // After resuming, the node is started again with its fresh revision before it can be
        // completed.
        s.Orders.ResumeWaiting(o, "needs", node.Revision);
        node = s.Orders.Start(o, "needs", s.Orders.Nodes(o).Single(n => n.Definition.NodeId == "needs").Revision);
        Assert.Equal(NodeStatus.COMPLETE, s.Orders.Complete(o, "needs", node.Revision).Status);
        Assert.Equal(TodoStatus.Waiting, s.Orders.MarkUnknown(o, "contact", "Customer", "确认客户", InformationStatus.CUSTOMER_PENDING, "customer", "confirmation_ready").Status);
        var req = s.Orders.Nodes(o).Single(n => n.Definition.NodeId == "requirements");
        // Skipping needs a reason, as does pausing the order below.
        Assert.Throws<ArgumentException>(() => s.Orders.Skip(o, "requirements", req.Revision, ""));
        Assert.Equal(NodeStatus.SKIPPED, s.Orders.Skip(o, "requirements", req.Revision, "本单不涉及特殊要求").Status);
        Assert.Throws<ArgumentException>(() => s.Orders.ChangeStatus(o, OrderStatus.Paused, ""));
        s.Orders.ChangeStatus(o, OrderStatus.Paused, "客户放假"); Assert.Equal(OrderStatus.Paused, s.Orders.Get(o).Status);
        s.Orders.ChangeStatus(o, OrderStatus.Active, "客户回来");
        // Organize extracts candidates from the text of a customer email.
        Assert.NotEmpty(s.SmartAssist.Organize(o, MessageRole.Customer, "Hans", "邮件", null, "Please quote 500 pcs in black, FOB Ningbo, delivery before March.", null, null, "TERM-1.0", true).Candidates);
    }
}
