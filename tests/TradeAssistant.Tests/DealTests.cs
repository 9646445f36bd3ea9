/*
 * Drives negotiation and contracting end to end: each test builds a priced order, quotes it and
 * follows the deal into baselines, revisions, sales and purchase contracts. The helpers stack.
 * Order creates master data, requirements, supplier offers and a USD cost draft. Quote versions
 * that draft and steps its status. Filled completes deal terms, and Accepted chains these into a
 * sent and accepted solution. The fixture session is shared by every test in the class, so the
 * profile and bank are created once and a tag suffix keeps each test's names apart. With 25 and 8
 * CNY costs at a rate of 0.14, the lines come to 4200 and 3360 USD, 7560 in all, which many
 * assertions check.
 */
using System.Diagnostics;
using DocumentFormat.OpenXml.Packaging;
using TradeAssistant.Core;
using TradeAssistant.Documents;

namespace TradeAssistant.Tests;

// Negotiation, the deal, order changes, sales and purchase contracts, through the services the forms call.
public sealed class DealTests(TestSession t) : IClassFixture<TestSession>
{
    readonly AppSession s = t.S;
    static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    const string Delivery = "FOB Ningbo，签约后 45 天内装运";

    // A customer, a supplier, two products, their requirements and supplier offers with confirmed prices, and a cost draft.
    string Order(string tag, bool supplierAddress = true, bool samples = false)
    {
        // The profile and the approved bank are created only when missing, because later tests in
        // the same session reuse them; the bank goes through PrepareChange and then ConfirmChange
        // with the session password.
        if (s.Enterprise.GetProfile() == null) s.Enterprise.SaveProfile(new EnterpriseProfile { ChineseName = "宁波海曙贸易有限公司", EnglishName = "Ningbo Haishu Trading Co., Ltd.", RegisteredAddress = "浙江省宁波市海曙区中山西路1号", EnglishAddress = "No.1 Zhongshan West Rd, Ningbo, China" }, 0);
        if (s.Banks.ListApproved().Count == 0) s.Banks.ConfirmChange(s.Banks.PrepareChange(new BankAccount { Beneficiary = "Ningbo Haishu Trading Co., Ltd.", Currency = "USD", BankName = "Bank of China Ningbo Branch", BankAddress = "139 Yaohang St, Ningbo", AccountNumber = "358100001234", SwiftBic = "BKCHCNBJ92A" }).Token, TestSession.Password);
        var c = s.Masters.Save(new MasterRecord { Kind = "customer", Name = "汉堡贸易" + tag, Fields = new() { ["EnglishName"] = "Hamburg Trading " + tag, ["EnglishAddress"] = "Hafenstrasse 5, Hamburg", ["Address"] = "德国汉堡港口街5号" } }, true);
        var sup = s.Masters.Save(new MasterRecord { Kind = "supplier", Name = "宁波保温杯厂" + tag, Fields = supplierAddress ? new() { ["Address"] = "宁波市鄞州区工业路8号", ["EnglishName"] = "Ningbo Flask Factory" } : new() }, true);
        // Each tuple is Chinese name, English name, specification, quantity and supplier unit
        // price in CNY; the price is kept beside the order item for the price confirmation and
        // cost below.
        var items = new[] { ("保温杯", "Vacuum", "500ml 不锈钢", 1000m, 25m), ("咖啡杯", "Ceramic mug", "350ml 陶瓷", 2500m, 8m) }.Select(x =>
        {
            var p = s.Masters.Save(new MasterRecord { Kind = "product", Name = x.Item1 + tag, Fields = new() { ["EnglishName"] = x.Item2, ["Specifications"] = x.Item3 } });
            return (Item: new OrderItem { Name = x.Item1 + tag, ProductId = p.Id, ProductVersionId = s.Masters.Versions(p.Id).First().Id, Quantity = x.Item4, Unit = "PCS", QuantityStatus = InformationStatus.CONFIRMED }, Price: x.Item5);
        }).ToArray();
        var o = s.Orders.Create(new OrderDraft { CustomerId = c.Id, Country = "Germany", Items = [.. items.Select(i => i.Item)] });
        var ws = s.Pricing.Workspace(o.Id); var costs = new List<CostItem>();
        foreach (var (it, k) in o.Items.Select((it, k) => (it, k)))
        {
            // The same eight facts are built twice, once sourced from the customer inquiry and
            // once from the supplier quote, so requirement and offer agree field by field; Model,
            // Material and Dimensions vary with the item index k.
            Dictionary<string, RequirementEvidence[]> Facts(string src) => new[] { ("Quantity", it.Quantity.ToString()!, "PCS"), ("Specifications", it.ProductSnapshot!.Value("Specifications"), ""), ("Model", "HS-" + k, ""), ("Material", k == 0 ? "304 不锈钢" : "陶瓷", ""), ("Dimensions", k == 0 ? "7x7x22" : "9x9x10", "cm"), ("Quality", "按确认样品", ""), ("Delivery", Delivery, ""), ("TradeTerm", "FOB Ningbo", "") }
                .ToDictionary(f => f.Item1, f => new[] { new RequirementEvidence(f.Item2, f.Item3, src, RequirementSourceKind.Manual, true) });
            var req = s.Matching.SaveRequirement(o.Id, it.Id, Facts("客户询价邮件"), "客户询价邮件");
            // With samples on, a sample is saved, marked Sent with a courier, then Approved, and
            // its id goes into the offer; otherwise the offer carries no sample.
            string[] sample = samples ? [s.Fulfillment.ChangeSample(s.Fulfillment.ChangeSample(s.Fulfillment.SaveSample(new SampleRecord { OrderId = o.Id, Product = it, Specification = "确认样", Quantity = 1 }).Id, SampleStatus.Sent, "寄样", Today, "DHL", "1").Id, SampleStatus.Approved, "客户确认", Today).Id] : [];
            var offer = s.Matching.SaveOffer(new SupplyProposal("", 0, o.Id, it.Id, sup.Id, req.Id, Facts("厂家报价单"), null!, null, "", [], [], sample, "厂家报价单", "", ""));
            // The supplier price is confirmed in CNY per piece, valid for 30 days, over the item's
            // full quantity.
            s.Matching.ConfirmPrice(o.Id, offer.Id, new SupplierPriceEvidence("", o.Id, it.Id, sup.Id, items[k].Price, "CNY", new PricingBasis("PCS", 1), it.Quantity, "", "含税13%", null, Today.AddDays(30), "厂家报价单", Today, "", "", UnitTrust.Confirmed), true);
            costs.Add(new CostItem { ItemId = it.Id, Amount = items[k].Price, Currency = "CNY", Basis = CostBasis.PerInputUnit, Certainty = CostCertainty.Actual, Source = "厂家报价单", Date = Today });
        }
        // The draft switches to USD FOB Ningbo with a CNY to USD rate of 0.14, so the 25 CNY cost
        // becomes 3.50 USD and the 8 CNY cost becomes 1.12 USD.
        s.Pricing.SaveDraft(o.Id, ws.Revision, ws.Input with { Currency = "USD", TradeTerm = "FOB", NamedPlace = "Ningbo", Costs = [.. costs], Rates = [new ExchangeRate("CNY", "USD", 0.14m, Today, "中国银行牌价")], ValidUntil = Today.AddDays(30), ScopeConfirmed = true });
        return o.Id;
    }
    QuoteView Quote(string order, params QuoteStatus[] to)
    {
        // The version is taken from the workspace's current revision with a fresh request id; each
        // status step re-reads StateRevision through Get instead of reusing the one from the
        // previous result.
        var q = s.Pricing.CreateVersion(order, s.Pricing.Workspace(order).Revision, Guid.NewGuid().ToString());
        foreach (var st in to) q = s.Pricing.ChangeStatus(q.Version.Id, s.Pricing.Get(q.Version.Id).StateRevision, st);
        return q;
    }
    // What DealTermsForm sections 1 and 2 fill in: packing, delivery, samples, a 30/70 payment plan, quality, inspection and the bank.
    DealTerms Filled(DealTerms t, string packing = "每箱 24 只") => s.Baselines.Normalize(t with { Packing = packing, Delivery = Delivery, DeliveryDate = Today.AddDays(45), Samples = "按确认样品 S-01", Quality = "按确认样品", Inspection = "出货前买方验货", Other = "不适用", BankId = s.Banks.ListApproved()[0].Id, PaymentSchedule = [new("Deposit", 30, 0, "合同签订后 7 天内"), new("Balance", 70, 0, "见提单副本")] });
    // A solution saved from the quote, sent, accepted.
    (string Order, AcceptedSolution Deal) Accepted(string tag, bool supplierAddress = true, bool samples = false)
    {
        // PrepareQuotation is called here for the terms and again below for the suggested offers.
        var order = Order(tag, supplierAddress, samples); var q = Quote(order, QuoteStatus.READY); var terms = Filled(s.Negotiation.PrepareQuotation(order, q.Version.Id).Terms);
        // With samples, the Samples term is replaced by the approved references of all samples on
        // the order, joined with semicolons.
        var v = s.Negotiation.SaveForQuotation(new SolutionVersion("", 0, order, "方案 A", SolutionOrigin.Original, [.. s.Negotiation.PrepareQuotation(order, q.Version.Id).SuggestedOffers], q.Version.Internal.Input, samples ? terms with { Samples = string.Join("; ", s.Fulfillment.Samples(order).Select(x => s.Fulfillment.ApprovedReference(x.Id))) } : terms, "", [], "依据报价 V1", "", "", "SOL-1.0"), q.Version.Id);
        s.Negotiation.Record(order, v.Id, v.Version, NegotiationStatus.Sent, "", "邮件发送报价单");
        // Revalidation with confirmation true has to happen before Accept; the acceptance test
        // shows the false form throws.
        s.Negotiation.RevalidateDealQuotation(order, q.Version.Id, v.Version, "客户邮件确认接受", true);
        return (order, s.Negotiation.Accept(order, v.Id, v.Version, q.Version.Id, "客户邮件确认接受", true));
    }
    static string PdfText(byte[] pdf)
    {
        var path = Path.GetTempFileName(); File.WriteAllBytes(path, pdf);
        using var p = Process.Start(new ProcessStartInfo("pdftotext", $"\"{path}\" -") { RedirectStandardOutput = true, UseShellExecute = false })!;
        // Standard output is read to the end before WaitForExit so that a full output pipe cannot
        // stall pdftotext, which writes the text to "-", the console.
        var text = p.StandardOutput.ReadToEnd(); p.WaitForExit(); File.Delete(path); return text;
    }

    [Fact]
    public void FeedbackAndRevisedSolutionKeepEveryVersion()
    {
        var order = Order("29"); var q = Quote(order, QuoteStatus.READY);
        var prepared = s.Negotiation.PrepareQuotation(order, q.Version.Id);
        // Two order items yield two suggested offers.
        Assert.Equal(2, prepared.SuggestedOffers.Length);
        var v1 = s.Negotiation.SaveForQuotation(new SolutionVersion("", 0, order, "方案 A", SolutionOrigin.Original, prepared.SuggestedOffers, q.Version.Internal.Input, Filled(prepared.Terms), "", [], "依据报价 V1", "", "", "SOL-1.0"), q.Version.Id);
        s.Negotiation.Record(order, v1.Id, 1, NegotiationStatus.Sent, "", "邮件发送报价单");
        Assert.Equal(QuoteStatus.SENT, s.Pricing.Get(q.Version.Id).Status);
        var item = v1.Pricing.Products[0].ItemId;
        // Feedback priced in EUR is refused while the same feedback in USD is accepted; the
        // refused call leaves no event, as the final Sent,Feedback list shows.
        Assert.Throws<ArgumentException>(() => s.Negotiation.Record(order, v1.Id, 1, NegotiationStatus.Feedback, "嫌贵", "客户邮件", null, 3.9m, "EUR", item));
        s.Negotiation.Record(order, v1.Id, 1, NegotiationStatus.Feedback, "保温杯希望 3.9 美元", "客户邮件", null, 3.9m, "USD", item);
        // The target replaces the flask price with 3.9 USD: 1000 × 3.9 = 3900, plus 3360 for the
        // mugs, gives 7260.
        Assert.Equal(7260m, s.Negotiation.Target(order, v1.Id, 1, 3.9m, "USD", item).TargetRevenue);
        // Saving v1 with new packing and evidence keeps v1 and adds a second version, so Solutions
        // later lists both packings in order.
        var v2 = s.Negotiation.Save(v1 with { Terms = v1.Terms with { Packing = "每箱 12 只" }, Evidence = "客户要求改为每箱 12 只" }, 1);
        var link = s.Negotiation.CreateQuote(order, v2.Id, v2.Version, Guid.NewGuid().ToString());
        Assert.Equal(new[] { "每箱 24 只", "每箱 12 只" }, s.Negotiation.Solutions(order).Select(x => x.Terms.Packing));
        // A quote created from a solution starts as DRAFT.
        Assert.Equal(QuoteStatus.DRAFT, s.Pricing.Get(link.QuoteId).Status);
        Assert.Equal("Sent,Feedback", string.Join(",", s.Negotiation.Events(order).Select(e => e.Status)));
    }

    [Fact]
    public void AcceptingTheSolutionConfirmsTheDeal()
    {
        var order = Order("30"); var q = Quote(order, QuoteStatus.READY); var prepared = s.Negotiation.PrepareQuotation(order, q.Version.Id);
        var v = s.Negotiation.SaveForQuotation(new SolutionVersion("", 0, order, "方案 A", SolutionOrigin.Original, prepared.SuggestedOffers, q.Version.Internal.Input, prepared.Terms with { Delivery = Delivery }, "", [], "依据报价 V1", "", "", "SOL-1.0"), q.Version.Id);
        // The terms here are not yet Filled, so the acceptance issues include one starting with
        // the packing prompt.
        Assert.Contains(s.Negotiation.AcceptanceIssues(order, v.Id, 1, q.Version.Id), i => i.StartsWith("请补齐包装"));
        s.Negotiation.Record(order, v.Id, 1, NegotiationStatus.Sent, "", "邮件发送报价单");
        v = s.Negotiation.SaveDealConditions(order, q.Version.Id, 1, Filled(v.Terms), "客户邮件补充条件");
        // Deal conditions cannot move the currency away from the quote's USD.
        Assert.Throws<ArgumentException>(() => s.Negotiation.SaveDealConditions(order, q.Version.Id, v.Version, v.Terms with { Currency = "EUR" }, "改币种"));
        Assert.Empty(s.Negotiation.AcceptanceIssues(order, v.Id, v.Version, q.Version.Id));
        // Revalidation with confirmation false throws; the call with true must precede Accept.
        Assert.Throws<ArgumentException>(() => s.Negotiation.RevalidateDealQuotation(order, q.Version.Id, v.Version, "客户邮件确认接受", false));
        s.Negotiation.RevalidateDealQuotation(order, q.Version.Id, v.Version, "客户邮件确认接受", true);
        var deal = s.Negotiation.Accept(order, v.Id, v.Version, q.Version.Id, "客户邮件确认接受", true);
        var b = s.Baselines.Get(deal.BaselineId);
        // The accepted deal yields a CURRENT baseline with the 7560 total and the packing from
        // Filled, and its bank comes from the approved account.
        Assert.Equal((BaselineStatus.CURRENT, 7560m, "每箱 24 只"), (b.Status, b.Data.Terms.Total, b.Data.Terms.Packing));
        Assert.Equal("BKCHCNBJ92A", b.Data.Bank!.SwiftBic);
        Assert.Equal(QuoteStatus.ACCEPTED, s.Pricing.Get(q.Version.Id).Status);
        Assert.Equal(deal.Id, s.Negotiation.Current(order)!.Id);
    }

    [Fact]
    public void DealBaselineFromAcceptedQuoteDraftCancelConfirm()
    {
        // The quote is moved through READY, SENT and ACCEPTED so a baseline can be drafted from it
        // directly, without a negotiated solution.
        var order = Order("31"); var q = Quote(order, QuoteStatus.READY, QuoteStatus.SENT, QuoteStatus.ACCEPTED);
        var terms = s.Baselines.FromQuote(q.Version.Id);
        // FromQuote leaves the bank empty.
        Assert.Equal("", terms.BankId);
        // Blank evidence text is rejected.
        Assert.Throws<ArgumentException>(() => s.Baselines.CreateDraft(q.Version.Id, terms, " "));
        var first = s.Baselines.CreateDraft(q.Version.Id, terms, "客户 PO 邮件");
        // The first draft still has unfilled terms, so activating it throws ArgumentException; it
        // is then cancelled with a reason.
        Assert.Throws<ArgumentException>(() => s.Baselines.Activate(first.Data.Id, true));
        s.Baselines.CancelDraft(first.Data.Id, "用户取消草稿");
        var draft = s.Baselines.CreateDraft(q.Version.Id, Filled(terms) with { BankId = "" }, "客户 PO 邮件");
        // Filled terms without a bank activate only when the flag is true; with false the call
        // throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => s.Baselines.Activate(draft.Data.Id, false));
        var current = s.Baselines.Activate(draft.Data.Id, true);
        Assert.Equal("CURRENT,CANCELLED", string.Join(",", s.Baselines.List(order).Select(b => b.Status)));
        // The activated baseline is version 2, after the cancelled draft, and carries no bank.
        Assert.Equal((2, 7560m, (BankAccount?)null), (current.Data.Version, current.Data.Terms.Total, current.Data.Bank));
    }

    [Fact]
    public void OrderChangeListsImpactsAndEachResolveClosesOne()
    {
        var order = Order("32"); var q = Quote(order, QuoteStatus.READY, QuoteStatus.SENT, QuoteStatus.ACCEPTED);
        // Activates a baseline straight from the accepted quote, as in the previous test, with
        // filled terms and no bank.
        var b = s.Baselines.Activate(s.Baselines.CreateDraft(q.Version.Id, Filled(s.Baselines.FromQuote(q.Version.Id)) with { BankId = "" }, "客户 PO 邮件").Data.Id, true);
        var r = s.Baselines.CreateRevision(order, "客户加订保温杯");
        // Only the first line changes, from 1000 to 1200 pieces; the second line is kept as it is.
        var lines = b.Data.Terms.Lines.Select((l, i) => i == 0 ? l with { Quantity = 1200 } : l).ToArray();
        r = s.Baselines.SaveRevision(r.Id, r.EditVersion, b.Data.Terms with { Lines = lines, Packing = "每箱 12 只" }, r.Reason);
        var preview = s.Baselines.PreviewImpact(r.Id);
        // Payment and PaymentSchedule appear among the changed fields although only quantity and
        // packing were edited.
        Assert.Equal(new[] { "Packing", "Payment", "PaymentSchedule", "Quantity" }, preview.SelectMany(i => i.Changes).Select(c => c.Field).Distinct().Order());
        Assert.Contains(preview, i => i.Target == "contract"); Assert.Contains(preview, i => i.Target == "PI");
        // The revision is reviewed and then confirmed, each call passing the EditVersion returned
        // by the call before.
        r = s.Baselines.Review(r.Id, r.EditVersion);
        var next = s.Baselines.ConfirmRevision(r.Id, r.EditVersion, true);
        // The new total is 1200 × 4.20 + 3360 = 8400, and the earlier baseline becomes SUPERSEDED.
        Assert.Equal((8400m, BaselineStatus.SUPERSEDED), (next.Data.Terms.Total, s.Baselines.Get(b.Data.Id).Status));
        var pending = s.Baselines.Impacts(order, true);
        // Confirming leaves one pending impact for each previewed entry.
        Assert.Equal(preview.Length, pending.Length);
        // A blank resolution note is refused; resolving each impact with a note leaves none
        // pending.
        Assert.Throws<ArgumentException>(() => s.Baselines.ResolveImpact(pending[0].Id, " "));
        foreach (var i in pending) s.Baselines.ResolveImpact(i.Id, "已核对：" + i.Name);
        Assert.Empty(s.Baselines.Impacts(order, true));
    }

    [Fact]
    public void SalesContractFinalExportsHoldTheConfirmedTerms()
    {
        var (order, deal) = Accepted("33");
        // Takes the highest-version ACTIVE bilingual contract template.
        var template = s.Documents.Templates().Where(x => x.DocumentType == DocumentType.Contract && x.Language == "zh-en" && x.Status == "ACTIVE").OrderByDescending(x => x.Version).First();
        // BindBaseline fills the options from the accepted deal's baseline before the document is
        // created.
        var options = s.Documents.BindBaseline(new DocumentOptions { Date = Today, Contract = new ContractDetails(), EnglishConfirmed = true, TransportConfirmed = true }, deal.BaselineId);
        var d = s.Documents.Create(deal.QuoteId, template.TemplateId, template.Version, options);
        // Until the legal choices are made, validation reports a blocking issue mentioning CISG.
        Assert.Contains(s.Documents.Validate(d.Id), i => i.Message.Contains("CISG") && !i.Warning);
        // Every legal key gets a user-confirmed choice with its source.
        var legal = ExtendedDocumentRules.LegalKeys.ToDictionary(k => k, k => new LegalChoice("经双方确认：" + k, LegalChoiceState.UserConfirmed, "客户邮件"));
        // Keeps only the highest version of each module id.
        var modules = s.Documents.Modules().GroupBy(m => m.Id).Select(g => g.OrderByDescending(m => m.Version).First()).Select(m => new ModuleReference(m.Id, m.Version)).ToArray();
        d = s.Documents.Save(d.Id, d.Revision, d.Options with { Contract = d.Options.Contract! with { Choices = legal, Modules = modules, RequiredDocuments = "商业发票、装箱单", BankCharges = "各自承担", ReviewReference = "法务审核", TextReviewed = true } });
        Assert.Empty(s.Documents.Validate(d.Id).Where(i => !i.Warning));
        var exporter = new DocumentExporter();
        // Preview returns the token that Review needs; only after review is the document finalized
        // and its PDF read back.
        s.Documents.Review(d.Id, s.Documents.Preview(d.Id, exporter).Token);
        s.Documents.FinalizeDocument(d.Id, exporter);
        var pdf = PdfText(s.Documents.ReadFile(d.Id, "pdf"));
        // 4200 and 3360 are the two line amounts, 7560 the total and 30% the deposit share of the
        // payment plan.
        foreach (var x in new[] { "保温杯33", "Vacuum", "咖啡杯33", "1000", "2500", "4200", "3360", "7560", "每箱 24 只", "FOB Ningbo", "BKCHCNBJ92A", "30%" }) Assert.Contains(x, pdf);
        // The DOCX goes into a fresh temporary folder named after the document number, which is
        // deleted after reading.
        var docx = Path.Combine(Path.GetTempPath(), "ta-deal-" + Guid.NewGuid().ToString("N"), d.Number + ".docx"); Directory.CreateDirectory(Path.GetDirectoryName(docx)!); s.Documents.Export(d.Id, "docx", docx);
        using (var word = WordprocessingDocument.Open(docx, false)) foreach (var x in new[] { "保温杯33", "2500", "7560", "每箱 24 只" }) Assert.Contains(x, word.MainDocumentPart!.Document.Body!.InnerText);
        Directory.Delete(Path.GetDirectoryName(docx)!, true);
        s.Documents.MarkSent(d.Id, "Hamburg Trading 采购部");
        Assert.Throws<ArgumentException>(() => s.Documents.Void(d.Id, ""));
        // A replacement is created from the sent document before that document is voided with a
        // reason; the list then shows version 2 as DRAFT and version 1 as VOID.
        var next = s.Documents.Create(deal.QuoteId, template.TemplateId, template.Version, d.Options, d.Id);
        s.Documents.Void(d.Id, "客户要求更正唛头");
        Assert.Equal("2 DRAFT,1 VOID", string.Join(",", s.Documents.List(order).Where(x => x.Type == DocumentType.Contract).OrderByDescending(x => x.Version).Select(x => x.Version + " " + x.State)));
    }

    [Fact]
    public void PurchaseContractOriginalsTasksAndOrderConfirmation()
    {
        var (order, deal) = Accepted("34", samples: true); var samples = s.Fulfillment.Samples(order);
        var supplier = s.Contracts.Suppliers(order).Single();
        // The customer PO is a text file written under the session root and imported as an
        // attachment to serve as evidence.
        var file = Path.Combine(t.Root, "PO-118.txt"); File.WriteAllText(file, "PO-118 Hamburg Trading 7560 USD");
        var po = s.Contracts.Evidence(s.Masters.ImportAttachment(file));
        var buyer = s.Baselines.Get(deal.BaselineId).Data.Buyer.Id;
        // Recording the original with no evidence throws; the same call with the PO evidence
        // succeeds.
        Assert.Throws<ArgumentException>(() => s.Contracts.RecordOriginal(order, OriginalDocumentKind.CustomerPO, "PO-118", Today, buyer, 7560, "USD", [], [], "客户邮件"));
        var original = s.Contracts.RecordOriginal(order, OriginalDocumentKind.CustomerPO, "PO-118", Today, buyer, 7560, "USD", [], [po], "客户邮件");
        Assert.All(s.Contracts.CheckOriginal(order, original.Id), c => Assert.True(c.Passed));
        Assert.Equal("已核对", s.Contracts.ReviewOriginal(order, original.Id, "已核对", "PO 金额与成交一致").Status);
        var module = s.Contracts.RegisterModule("采购通用条款", "按约定规格交货。", "Deliver as agreed.", "公司法务", Today, "法务审核");
        // The suggested terms are completed with delivery date and place, tax invoice, payment,
        // documents, a reviewed module and the supplier's confirmation, after which every check
        // passes.
        var p = s.Contracts.PreparePurchase(order, supplier, s.Contracts.SuggestedTerms(order, supplier) with { DeliveryDate = Today.AddDays(35), DeliveryPlace = "宁波北仑仓库", TaxInvoice = "13% 专票", Payment = "30% 预付", Documents = "出厂检验报告", ReviewedModuleId = module.Id, ConfirmationEvidence = "厂家电话确认" });
        Assert.All(s.Contracts.Check(p), c => Assert.True(c.Passed));
        var d = s.Contracts.PurchaseDocument(order, p.Id, "zh");
        Assert.Empty(s.Documents.Validate(d.Id));
        var exporter = new DocumentExporter();
        s.Documents.Review(d.Id, s.Documents.Preview(d.Id, exporter).Token); s.Documents.FinalizeDocument(d.Id, exporter);
        // 25000 is 1000 × 25 and 20000 is 2500 × 8 CNY, 45000 their sum; the second product's
        // approved sample number must also appear.
        foreach (var x in new[] { "宁波保温杯厂34", "25000", "20000", "45000", "每箱 24 只", samples[1].Number }) Assert.Contains(x, PdfText(s.Documents.ReadFile(d.Id, "pdf")));
        // Purchase tasks are refused before ConfirmSupplier and the purchase configuration have
        // run.
        Assert.Throws<ArgumentException>(() => s.Contracts.CreatePurchaseTasks(order, supplier));
        s.Contracts.ConfirmSupplier(d.Id, "厂家盖章回传");
        s.Fulfillment.Configure(order, new FulfillmentConfig(SupplyMode.Purchase, false, "沿用已确认样品", [], false), "向厂家采购");
        // Each product's task takes only that product's confirmed sample.
        Assert.Equal(new[] { (1000m, samples[0].Id), (2500m, samples[1].Id) }, s.Contracts.CreatePurchaseTasks(order, supplier).Select(x => (x.Quantity, Assert.Single(x.ApprovedSamples))));
        var oc = s.Contracts.OrderConfirmation(order, "en");
        // The order confirmation's quote total starts with 7560.
        Assert.Equal(DocumentType.OrderConfirmation, oc.Type); Assert.StartsWith("7560", oc.Snapshot.Fields["QUOTE.TOTAL"]);
        // The supplier's invoice for this purchase contract (route future); the same paper is registered once.
        var invoice = s.Readiness.SaveInvoice(new ProcurementInvoice("", 0, order, "宁波保温杯厂34", "INV-001", Today, 45000m, "CNY", supplier, p.Id, p.Lines.Select(l => l.ItemId).ToArray(), null!, [po], FutureState.Confirmed, "发票原件已核对", "", ""));
        // The order holds exactly one invoice, the one just saved.
        Assert.Equal(invoice.Id, Assert.Single(s.Readiness.Invoices(order)).Id);
        // Saving the same invoice again as new, with an empty id and version 0, throws.
        Assert.Throws<InvalidOperationException>(() => s.Readiness.SaveInvoice(invoice with { Id = "", Version = 0 }));
    }

    [Fact]
    public void PurchaseContractWithoutSupplierAddressSaysWhatIsMissing()
    {
        // The supplier is saved without fields, so it has no address.
        var (order, _) = Accepted("34b", supplierAddress: false);
        var supplier = s.Contracts.Suppliers(order).Single();
        var d = s.Contracts.PurchaseDocument(order, s.Contracts.PreparePurchase(order, supplier, s.Contracts.SuggestedTerms(order, supplier)).Id, "zh");
        // Exactly one validation issue targets SELLER.ADDRESS, and its message names the seller
        // address.
        var issue = Assert.Single(s.Documents.Validate(d.Id), i => i.Field == "SELLER.ADDRESS");
        Assert.Contains("卖方地址", issue.Message);
    }
}
