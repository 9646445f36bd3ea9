/*
 * Turns a document snapshot into two files: a PDF, plus a Word file for contract types or an Excel
 * workbook for everything else. Render first projects the snapshot for the template, then lays it
 * out once into pages. Each page holds rows whose cells are already wrapped into line arrays, with
 * column widths and a row height. The PDF and workbook writers both draw from those same pages, so
 * their page counts and page footers match. Text picks field labels by template language, and Wrap
 * fits text to a measured width.
 */
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using TradeAssistant.Core;

namespace TradeAssistant.Documents;
public sealed partial class DocumentExporter : IDocumentExporter
{
    public string Version => "DOC-2.1";
    private static readonly object FontGate = new();
    /// <summary>
    /// Sets the shared PdfSharp font resolver only when none is set yet; the lock stops concurrent
    /// callers from racing on this process-wide static.
    /// </summary>
    private static void Fonts() { lock (FontGate) GlobalFontSettings.FontResolver ??= new DocumentFontResolver(); }
    /// <summary>
    /// For "BIZ-OUT-1.1" content the label comes from the presentation layer. Otherwise "en" gives
    /// English, "zh" gives Chinese, and any other language gives Chinese above English on two
    /// lines.
    /// </summary>
    internal static string Text(DocumentField f, DocumentTemplate t)
        => t.ContentVersion == "BIZ-OUT-1.1"
            ? CustomerDocumentPresentation.Label(f, t)
            : t.Language == "en" ? f.English : t.Language == "zh" ? f.Chinese : f.Chinese + "\n" + f.English;
    /// <summary>
    /// Splits on newlines after dropping carriage returns. An empty paragraph still yields one
    /// empty line.
    /// </summary>
    private static string[] Wrap(string text, double width, XGraphics gfx, XFont font)
    {
        List<string> lines = new();
        foreach (string paragraph in text.Replace("\r","").Split('\n'))
        {
            string line="";
            // Keep natural tokens intact, such as MSA, Incoterms, 2026-10-07 and 120th.
            foreach (Match token in Regex.Matches(paragraph, @"[A-Za-z0-9.,%®²³/_-]+|\s+|.")) {
                string t=token.Value;
                // A token that would overflow a non-empty line starts a new one. A whitespace
                // token at that break is dropped, so no line starts with a space.
                if (gfx.MeasureString(line+t,font).Width>width && line.Length>0) { lines.Add(line.TrimEnd()); line=""; if (t.Trim().Length==0) continue; }
                // Runes keep surrogate pairs whole while a token wider than the full width is
                // broken character by character.
                foreach (Rune r in t.EnumerateRunes()) {
                    string next=line+r.ToString();
                    if (gfx.MeasureString(next,font).Width>width && line.Length>0) { lines.Add(line); line=r.ToString(); } else line=next;
                }
            }
            lines.Add(line.TrimEnd());
        }
        return lines.ToArray();
    }
    public DocumentOutput[] Render(DocumentSnapshot snapshot, DocumentTemplate template, bool draft)
    {
        // The projected snapshot replaces the input, so layout and both writers see only projected
        // fields.
        snapshot = CustomerDocumentPresentation.Project(snapshot, template, draft);
        var pages = Layout(snapshot, template);
        // The PDF is always the first output; the second is docx for the three contract types and
        // xlsx otherwise.
        var outputs = new[] { new DocumentOutput("pdf",Pdf(snapshot,template,pages,draft)),
            template.DocumentType is DocumentType.Contract or DocumentType.PurchaseContract or DocumentType.ContractAmendment ? new DocumentOutput("docx",ContractWord.Render(snapshot,template,draft)):new DocumentOutput("xlsx",Workbook(snapshot,template,pages,draft)) };
        return outputs;
    }
    private byte[] Pdf(DocumentSnapshot s, DocumentTemplate t, LayoutPage[] pages, bool draft)
    {
        using var doc=new PdfDocument(); doc.Info.Title=t.Title; doc.Info.Creator="TradeAssistant "+Version;
        var font=new XFont("Noto Sans SC",t.FontSize); var title=new XFont("Noto Sans SC",17); var small=new XFont("Noto Sans SC",8);
        for(int pi=0;pi<pages.Length;pi++){
            var page=doc.AddPage(); page.Width=XUnit.FromPoint(595); page.Height=XUnit.FromPoint(842);
            using var gfx=XGraphics.FromPdfPage(page);
            gfx.DrawString(t.Title,title,XBrushes.Black,new XPoint(36,37));
            gfx.DrawString(draft?"草稿 / DRAFT":"FINAL",small,XBrushes.DimGray,new XPoint(36,54));
            // Scales the logo to fit a 90×35 box and keeps its aspect ratio; a 180×50 image gives
            // min(0.5, 0.7) = 0.5, so it is drawn at 90×25.
            if(s.Logo is {Length:>0}) using(var logo=new System.IO.MemoryStream(s.Logo!)) using(var img=XImage.FromStream(logo)){double r=Math.Min(90/img.PointWidth,35/img.PointHeight);gfx.DrawImage(img,469,20,img.PointWidth*r,img.PointHeight*r);}
            double y=72;
            foreach(var row in pages[pi].Rows){
                double x=36;
                for(int c=0;c<row.Cells.Length;c++){
                    if(row.Heading)gfx.DrawRectangle(XBrushes.WhiteSmoke,x,y,row.Widths[c],row.Height);
                    gfx.DrawRectangle(new XPen(XColors.LightGray,0.4),x,y,row.Widths[c],row.Height);
                    // The first baseline sits FontSize+6 below the cell top, and each later line
                    // is FontSize+4 lower.
                    for(int l=0;l<row.Cells[c].Length;l++)gfx.DrawString(row.Cells[c][l],font,XBrushes.Black,new XPoint(x+6,y+6+t.FontSize+l*(t.FontSize+4)));
                    x+=row.Widths[c];
                }
                y+=row.Height;
            }
            // The footer reads "DOCUMENT.NUMBER", so the fields must contain that key.
            gfx.DrawString(s.Fields["DOCUMENT.NUMBER"]+"  |  "+(pi+1)+" / "+pages.Length,small,XBrushes.DimGray,new XPoint(36,804));
        }
        using var ms=new MemoryStream(); doc.Save(ms,false); return ms.ToArray();
    }
    private byte[] Workbook(DocumentSnapshot s, DocumentTemplate t, LayoutPage[] pages, bool draft)
    {
        using var wb=new XLWorkbook();
        for(int p=0;p<pages.Length;p++){
            var ws=wb.AddWorksheet("Page "+(p+1));ws.ShowGridLines=false;ws.Style.Font.FontName="Microsoft YaHei";ws.Style.Font.FontSize=t.FontSize;
            // The 100 narrow columns act as a grid, and each cell is merged across a span of it.
            ws.Columns(1,100).Width=.75;
            ws.Range(1,1,1,100).Merge().Value=t.Title+(draft?" - 草稿 / DRAFT":" - FINAL");ws.Row(1).Height=32;ws.Cell(1,1).Style.Font.FontSize=17;
            ws.Range(2,1,2,100).Merge().Value=s.Fields["DOCUMENT.NUMBER"]+"  |  "+(p+1)+" / "+pages.Length;ws.Row(2).Height=24;
            int r=3;
            foreach(var row in pages[p].Rows){
                int maxLines=row.Cells.Max(c=>c.Length);
                // A cell with many lines is split across sheet rows of up to 18 lines each; a cell
                // with 40 lines takes rows of 18, 18 and 4.
                for(int offset=0;offset<maxLines;offset+=18){
                    int take=Math.Min(18,maxLines-offset);int start=1;double used=0;
                    for(int c=0;c<row.Cells.Length;c++){
                        used+=row.Widths[c];
                        // Scales the running width by 523 onto the 100-column grid; widths 200 and
                        // 323 give columns 1–38 (200/523×100 ≈ 38) and 39–100. The last cell
                        // always ends at 100.
                        int end=c==row.Cells.Length-1?100:(int)Math.Round(used/523*100);
                        var cell=ws.Range(r,start,r,end);cell.Merge();cell.Value=string.Join("\n",row.Cells[c].Skip(offset).Take(take));
                        cell.Style.Alignment.WrapText=true;cell.Style.Alignment.Vertical=XLAlignmentVerticalValues.Center;
                        cell.Style.Border.OutsideBorder=XLBorderStyleValues.Thin;cell.Style.Border.OutsideBorderColor=XLColor.LightGray;
                        if(row.Heading)cell.Style.Fill.BackgroundColor=XLColor.WhiteSmoke;start=end+1;
                    }
                    // Uses the same FontSize+4 line spacing as the PDF, plus padding.
                    ws.Row(r).Height=take*(t.FontSize+4)+13;r++;
                }
            }
            // The "@" text format keeps numbers and dates in cells exactly as laid out.
            ws.Range(1,1,r,100).Style.NumberFormat.Format="@";
            ws.PageSetup.PageOrientation=XLPageOrientation.Portrait;ws.PageSetup.PaperSize=XLPaperSize.A4Paper;ws.PageSetup.PagesWide=1;ws.PageSetup.PagesTall=1;
            ws.PageSetup.Margins.Top=.35;ws.PageSetup.Margins.Bottom=.35;ws.PageSetup.Margins.Left=.3;ws.PageSetup.Margins.Right=.3;
            ws.PageSetup.PrintAreas.Add(1,1,r-1,100);
            if(s.Logo is {Length:>0}) using(var logo=new MemoryStream(s.Logo!)) ws.AddPicture(logo).MoveTo(ws.Cell(1,85)).WithSize(70,28);
        }
        using var ms=new MemoryStream(); wb.SaveAs(ms); return ms.ToArray();
    }
}
