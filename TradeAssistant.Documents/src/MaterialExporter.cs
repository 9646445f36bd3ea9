/*
 * Renders a business material as a PDF and an XLSX after its rows are validated against the
 * audience policy. Each row becomes a "state label: value unit" line, wrapped to 510 points and
 * followed by a blank line. The lines are cut into chunks of 44, and each chunk becomes one PDF
 * page and one worksheet, so both formats paginate alike. A hidden "Fields" sheet then holds one
 * structured row per material row.
 */
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using System.Text;
using TradeAssistant.Core;

namespace TradeAssistant.Documents;
public sealed class MaterialExporter:IMaterialExporter
{
    private static readonly object Gate=new();
    /// <summary>
    /// Breaks lines on any rune with no regard for word boundaries, and does not trim trailing
    /// spaces.
    /// </summary>
    private static string[] Wrap(string text,XGraphics g,XFont f,double width){
        var lines=new List<string>();foreach(string p in text.Replace("\r","").Split('\n')){string cur="";foreach(Rune r in p.EnumerateRunes()){if(g.MeasureString(cur+r.ToString(),f).Width>width&&cur.Length>0){lines.Add(cur);cur="";}cur+=r.ToString();}lines.Add(cur);}return lines.ToArray();
    }
    public DocumentOutput[] Render(BusinessMaterial m,AudiencePolicy policy){
        // Validation comes before font setup and before any document is created.
        MaterialSafety.Validate(m.Request.Audience,m.Rows,policy);
        lock(Gate)GlobalFontSettings.FontResolver??=new DocumentFontResolver();
        using var pdf=new PdfDocument{Info={Title=m.Purpose,Creator="TradeAssistant MAT-1.0"}};
        var font=new XFont("Noto Sans SC",10);var small=new XFont("Noto Sans SC",8);var strong=new XFont("Noto Sans SC",15);
        var lines=new List<string>();
        // The scratch document exists only to give Wrap a graphics context for measuring text.
        using(var scratch=new PdfDocument()) using(var measure=XGraphics.FromPdfPage(scratch.AddPage()))
            foreach(var r in m.Rows){var line=$"{MaterialText.State(r.Confidence,m.Request.Language)} {MaterialText.Label(r,m.Request.Language)}: {r.Value}{(r.Unit.Length>0?" "+r.Unit:"")}";lines.AddRange(Wrap(line,measure,font,510));lines.Add("");}
        // Lines are drawn 15 points apart starting at y=99, so the 44th line lands at 744. A
        // material with no rows still gets one blank page.
        var chunks=new List<List<string>>();for(int i=0;i<lines.Count;i+=44)chunks.Add(lines.Skip(i).Take(44).ToList());if(chunks.Count==0)chunks.Add([]);
        var header=MaterialText.Banner(m);
        for(int c=0;c<chunks.Count;c++){
            var page=pdf.AddPage();page.Width=XUnit.FromPoint(595);page.Height=XUnit.FromPoint(842);
            using var gfx=XGraphics.FromPdfPage(page);gfx.DrawString(header,strong,XBrushes.Black,new XPoint(36,38));gfx.DrawString(m.Purpose,font,XBrushes.Black,new XPoint(36,59));
            gfx.DrawString($"Material {m.Id} / V{m.Version}",small,XBrushes.Gray,new XPoint(36,76));
            double y=99;foreach(string l in chunks[c]){gfx.DrawString(l,font,XBrushes.Black,new XPoint(36,y));y+=15;}
            gfx.DrawString($"{c+1} / {chunks.Count} | {m.PolicyVersion} | {m.TemplateVersion}",small,XBrushes.Gray,new XPoint(36,804));
        }
        using var workbook=new XLWorkbook();
        for(int c=0;c<chunks.Count;c++){
            var sheet=workbook.AddWorksheet("Page "+(c+1));sheet.Style.Font.FontName="Microsoft YaHei";sheet.Style.Font.FontSize=10;sheet.Column(1).Width=105;
            sheet.Cell(1,1).Value=header;sheet.Row(1).Height=28;sheet.Cell(1,1).Style.Font.Bold=true;
            sheet.Cell(2,1).Value=m.Purpose;sheet.Row(2).Height=25;sheet.Cell(3,1).Value=$"Material {m.Id} / V{m.Version} | {c+1} / {chunks.Count}";sheet.Row(3).Height=20;
            // Line i goes in sheet row i+4, below the three header rows.
            for(int i=0;i<chunks[c].Count;i++){sheet.Cell(i+4,1).Value=chunks[c][i];sheet.Row(i+4).Height=17;}
            sheet.PageSetup.PaperSize=XLPaperSize.A4Paper;sheet.PageSetup.PagesWide=1;sheet.PageSetup.PagesTall=1;sheet.PageSetup.PrintAreas.Add(1,1,chunks[c].Count+3,1);sheet.PageSetup.Margins.Left=.3;sheet.PageSetup.Margins.Right=.3;
        }
        var fields=workbook.AddWorksheet("Fields");string[] h={"Field","Label","Value","Unit","State"};for(int i=0;i<h.Length;i++)fields.Cell(1,i+1).Value=h[i];
        for(int i=0;i<m.Rows.Length;i++){var r=m.Rows[i];fields.Cell(i+2,1).Value=r.Field;fields.Cell(i+2,2).Value=MaterialText.Label(r,m.Request.Language);fields.Cell(i+2,3).Value=r.Value;fields.Cell(i+2,4).Value=r.Unit;fields.Cell(i+2,5).Value=MaterialText.State(r.Confidence,m.Request.Language);}
        // The sheet stays in the workbook but is hidden, so the visible pages are the ones that
        // print.
        fields.Visibility=XLWorksheetVisibility.Hidden;
        using var pdfBytes=new MemoryStream();pdf.Save(pdfBytes,false);using var xlsx=new MemoryStream();workbook.SaveAs(xlsx);
        return [new DocumentOutput("pdf",pdfBytes.ToArray()),new DocumentOutput("xlsx",xlsx.ToArray())];
    }
}
