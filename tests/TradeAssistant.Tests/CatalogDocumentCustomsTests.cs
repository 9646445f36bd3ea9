/*
 * Exercises three services against one shared session. It covers supplier catalog import with
 * preview, search, undo and rejection of an invalid row. It validates a quotation document for an
 * order that lacks seller and product data. It also lists the open items the customs service
 * reports for a declaration line with empty fields. The Order helper builds a German order with
 * one confirmed free-text item and no customer, so the document and customs cases both start from
 * thin data.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Tests;

public sealed class CatalogDocumentCustomsTests(TestSession t) : IClassFixture<TestSession>
{
    readonly AppSession s = t.S;
    BusinessOrder Order() => s.Orders.Create(new OrderDraft { Country = "Germany", Items = [new OrderItem { Name = "杯子", Unit = "PCS", Quantity = 100, QuantityStatus = InformationStatus.CONFIRMED }] });

    [Fact]
    public void CatalogImportSearchUndoAndBadRow()
    {
        var supplier = s.Masters.Save(new MasterRecord { Kind = "supplier", Name = "宁波测试厂" });
        // Both rows are new to this supplier, so the preview marks each as New; only the first
        // carries a price, and the source label and hash string are passed through as given.
        var preview = s.SupplierCatalog.Preview(supplier.Id, [new CatalogProduct("AB-100", "不锈钢水杯", "500ml", Price: 12.5m, Currency: "CNY"), new CatalogProduct("AB-200", "保温杯")], "Excel：a.xlsx", "HASH");
        Assert.All(preview.Rows, r => Assert.Equal(CatalogChange.New, r.Change));
        var result = s.SupplierCatalog.Import(preview, true);
        Assert.Equal(2, result.Added);
        Assert.Equal(2, s.SupplierCatalog.Search(supplier.Id, "杯", 0, 50).Length);
        // Undoing the import removes both products from search, while History still returns one
        // entry for the first imported version.
        s.SupplierCatalog.UndoImport(result.Id, "导错文件");
        Assert.Empty(s.SupplierCatalog.Search(supplier.Id, "杯", 0, 50));
        Assert.Single(s.SupplierCatalog.History(result.VersionIds[0]));
        // A row with an empty name previews as Invalid, and importing that preview throws rather
        // than skipping the row, so nothing from it becomes searchable.
        var bad = s.SupplierCatalog.Preview(supplier.Id, [new CatalogProduct("AB-300", "")], "manual");
        Assert.Equal(CatalogChange.Invalid, bad.Rows[0].Change);
        Assert.Throws<ArgumentException>(() => s.SupplierCatalog.Import(bad, true));
        Assert.Empty(s.SupplierCatalog.Search(supplier.Id, "AB-300", 0, 50));
    }

    [Fact]
    public void DocumentWithoutSellerHasSellerIssue()
    {
        var order = Order(); var ws = s.Pricing.Workspace(order.Id);
        // Every workspace cost becomes an actual 10 USD cost so a quote version can be created;
        // the order still has no customer and its item no product record.
        ws = s.Pricing.SaveDraft(order.Id, ws.Revision, ws.Input with { Currency = "USD", TradeTerm = "FOB", NamedPlace = "Ningbo", Costs = [.. ws.Input.Costs.Select(c => c with { Amount = 10, Currency = "USD", Certainty = CostCertainty.Actual, Source = "test", Date = DateOnly.FromDateTime(DateTime.Today) })] });
        var quote = s.Pricing.CreateVersion(order.Id, ws.Revision, Guid.NewGuid().ToString());
        // Takes the highest-version ACTIVE English quotation template.
        var t = s.Documents.Templates().Where(x => x.DocumentType == DocumentType.Quotation && x.Language == "en" && x.Status == "ACTIVE").OrderByDescending(x => x.Version).First();
        var d = s.Documents.Create(quote.Version.Id, t.TemplateId, t.Version, new DocumentOptions { Date = DateOnly.FromDateTime(DateTime.Today) });
        var issues = s.Documents.Validate(d.Id);
        Assert.Contains(issues, i => i.Target == "SELLER" && !i.Warning);
        Assert.Contains(issues, i => i.Target == "PRODUCT" && !i.Warning);
    }

    [Fact]
    public void IncompleteCustomsRecordListsOpenItems()
    {
        var order = Order();
        var line = new DeclarationProduct("L1", "PV1", "不锈钢杯", "Steel cup", "AB-100", "500ml", "", "", "", 100, "PCS", 1.5m, 150, "USD", "", "", null, null!, new());
        var r = new ClearanceRecord { Id = Guid.NewGuid().ToString("N"), OrderId = order.Id, ShipmentId = "S1", Number = "T-CUS", Version = 1, Products = [line] };
        // The record is written straight into customs_records as JSON rather than through the
        // customs service, so its declaration line keeps the blank material, usage and HS fields
        // the issue checks look at.
        s.Db.Execute("INSERT INTO customs_records VALUES($i,1,$o,'S1',$j)", ("$i", r.Id), ("$o", order.Id), ("$j", OrderService.Json(r)));
        var issues = s.Customs.Issues(r.Id);
        Assert.Equal(EvidenceConfidence.Unverified, issues.Single(i => i.Key == "product:L1").Confidence);
        Assert.Contains("材质", issues.Single(i => i.Key == "product:L1").Title);
        Assert.Equal(EvidenceConfidence.Unverified, issues.Single(i => i.Key == "product:L1:hs").Confidence);
        Assert.Contains(issues, i => i.Key == "documents" && i.Target == "documents" && i.Confidence != EvidenceConfidence.Confirmed);
        Assert.Contains(issues, i => i.Key == "agency" && i.Confidence == EvidenceConfidence.Unverified);
    }
}
