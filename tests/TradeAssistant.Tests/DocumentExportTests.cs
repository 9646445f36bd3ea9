/*
 * Renders templates from the built-in document pack, and a business material, through their
 * exporters and checks the text that comes out of each file. Snapshot fills every header and
 * footer field and two product lines with sample values, and PdfText pulls text out of a PDF
 * through the pdftotext tool so the assertions can search it as a string.
 */
using System.Diagnostics;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using TradeAssistant.Core;
using TradeAssistant.Documents;

namespace TradeAssistant.Tests;

public class DocumentExportTests
{
    static DocumentSnapshot Snapshot(DocumentTemplate t)
    {
        // Each header and footer field gets a placeholder built from its lowercased key; number
        // and seller name are then overwritten with fixed values the assertions look for.
        var fields = t.HeaderFields.Concat(t.FooterFields).ToDictionary(k => k, k => "示例 sample " + k.ToLowerInvariant());
        fields["DOCUMENT.NUMBER"] = "QT-2026-0042"; fields["SELLER.NAME"] = "宁波海曙贸易有限公司 Ningbo Haishu Trading Co., Ltd.";
        // Product fields outside the switch stay empty, so each template's own field list decides
        // what a line shows.
        var lines = new[] { ("保温杯 Vacuum flask", "1,000", "3,850.00"), ("咖啡杯 Ceramic mug", "2,500", "9,625.00") }.Select(x => t.ProductFields.ToDictionary(k => k, k => k switch {
            "PRODUCT.NAME" => x.Item1, "PRODUCT.QUANTITY" => x.Item2, "PRODUCT.AMOUNT" => x.Item3, "PRODUCT.PRICE" => "3.85", "PRODUCT.UNIT" => "pcs", _ => "" })).ToArray();
        return new(fields, lines, null, "q1", 1, null, null, "test");
    }
    // Needs poppler-utils (pdftotext).
    static string PdfText(byte[] pdf)
    {
        var path = Path.GetTempFileName(); File.WriteAllBytes(path, pdf);
        using var p = Process.Start(new ProcessStartInfo("pdftotext", $"\"{path}\" -") { RedirectStandardOutput = true, UseShellExecute = false })!;
        var text = p.StandardOutput.ReadToEnd(); p.WaitForExit(); File.Delete(path); return text;
    }

    [Theory]
    [InlineData("Quotation-zh-en", "xlsx")] [InlineData("CI-en", "xlsx")] [InlineData("PL-zh-en", "xlsx")] [InlineData("Contract-zh-en", "docx")]
    public void RendersPdfAndSecondFile(string templateId, string second)
    {
        var t = DocumentDictionary.Pack().Templates.Single(x => x.TemplateId == templateId);
        // draft: true is why "DRAFT" must appear in both outputs.
        var files = new DocumentExporter().Render(Snapshot(t), t, draft: true);
        // The PDF comes first, followed by the template's second format.
        Assert.Equal(new[] { "pdf", second }, files.Select(f => f.Extension));
        string pdf = PdfText(files[0].Bytes), other;
        foreach (var s in new[] { "QT-2026-0042", "DRAFT", "保温杯", "咖啡杯", "1,000", "2,500" }) Assert.Contains(s, pdf);
        // The amount is checked only for templates whose product fields include PRODUCT.AMOUNT.
        if (t.ProductFields.Contains("PRODUCT.AMOUNT")) Assert.Contains("9,625.00", pdf);
        // For XLSX the text is gathered from every used cell of every worksheet; for DOCX it is
        // the body's inner text.
        if (second == "xlsx") { using var wb = new XLWorkbook(new MemoryStream(files[1].Bytes)); other = string.Join("\n", wb.Worksheets.SelectMany(w => w.CellsUsed()).Select(c => c.GetString())); }
        else { using var doc = WordprocessingDocument.Open(new MemoryStream(files[1].Bytes), false); other = doc.MainDocumentPart!.Document.Body!.InnerText; }
        foreach (var s in new[] { "QT-2026-0042", "DRAFT", "咖啡杯", "2,500" }) Assert.Contains(s, other);
    }

    [Fact]
    public void RendersMaterial()
    {
        // Both policy fields are aimed at the customer audience.
        var policy = new AudiencePolicy("POL-1", "TPL-1", [new("product.name", "品名", "Product name", [MaterialAudience.CUSTOMER]), new("product.qty", "数量", "Quantity", [MaterialAudience.CUSTOMER])]);
        var m = new BusinessMaterial("M1", "F1", 2, new MaterialRequest("o1", MaterialAudience.CUSTOMER, "zh-en"), "询价资料 Inquiry", "node", "POL-1", "TPL-1",
            [new("r1", "product.name", "品名", "Product name", "保温杯 Vacuum flask", MaterialConfidence.Confirmed, "test"), new("r2", "product.qty", "数量", "Quantity", "5000", MaterialConfidence.Pending, "test", "pcs")], "fp", "tester", "2026-10-07T00:00:00Z");
        var files = new MaterialExporter().Render(m, policy);
        Assert.Equal(new[] { "pdf", "xlsx" }, files.Select(f => f.Extension));
        var pdf = PdfText(files[0].Bytes);
        // The pending quantity row carries its unit, and the footer names material M1 at version
        // 2.
        foreach (var s in new[] { "保温杯", "Quantity: 5000 pcs", "Material M1 / V2" }) Assert.Contains(s, pdf);
        using var wb = new XLWorkbook(new MemoryStream(files[1].Bytes));
        // The Fields sheet is hidden and holds the raw quantity value 5000 at row 3, column 3.
        Assert.Equal(XLWorksheetVisibility.Hidden, wb.Worksheet("Fields").Visibility);
        Assert.Equal("5000", wb.Worksheet("Fields").Cell(3, 3).GetString());
    }
}
