using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Text.RegularExpressions;
using TradeAssistant.Core;

namespace TradeAssistant.Documents;
public sealed partial class DocumentExporter
{
    /// <summary>
    /// Paginates what Pdf() and Workbook() draw: header fields two to a row, a heading row and one
    /// row per product line, then one footer field per row. Widths sum to the 523-point body; a
    /// row is as tall as its longest cell. Rows run from y 72 down to 792, clear of the 8-point
    /// footer line whose baseline is at 804; a row that does not fit starts a new page, and one
    /// taller than a whole page is cut between lines.
    /// </summary>
    private LayoutPage[] Layout(DocumentSnapshot s, DocumentTemplate t)
    {
        Fonts();
        var font=new XFont("Noto Sans SC",t.FontSize);double step=t.FontSize+4,room=792-72;
        // A throwaway page supplies a graphics context only for measuring; text sits 6 points in
        // from each side of a cell.
        using var scratch=new PdfDocument();using var gfx=XGraphics.FromPdfPage(scratch.AddPage());
        string Label(string key)=>Text(DocumentDictionary.Field(key),t);
        LayoutRow Row(string[] texts,double[] widths,bool heading=false){var cells=texts.Select((x,i)=>Wrap(x,widths[i]-12,gfx,font)).ToArray();return new(cells,widths,cells.Max(c=>c.Length)*step+13,heading);}
        var rows=new List<LayoutRow>();
        foreach(var pair in t.HeaderFields.Chunk(2))rows.Add(Row(pair.SelectMany(k=>new[]{Label(k),s.Fields.GetValueOrDefault(k,"")}).ToArray(),pair.Length==2?[100,161.5,100,161.5]:[100,423]));
        // Each product column needs at least its widest unbreakable token (a word or number, as
        // Wrap keeps them whole) and at most its widest unwrapped paragraph, counting each language
        // of the label apart; a point of slack guards against rounding. Every column gets its
        // least, and the room left is shared in proportion to what each still wants; room beyond
        // every column's most is spread evenly. If even the least do not fit, they are scaled down.
        double Widest(IEnumerable<string> texts)=>texts.Append("").Max(p=>gfx.MeasureString(p,font).Width)+13;
        var texts=t.ProductFields.Select(k=>Label(k).Split(["\n"," / "],StringSplitOptions.None).Concat(s.Lines.SelectMany(l=>l.GetValueOrDefault(k,"").Replace("\r","").Split('\n'))).ToArray()).ToArray();
        var most=texts.Select(Widest).ToArray();var least=texts.Select(x=>Widest(x.SelectMany(p=>Regex.Matches(p,@"[A-Za-z0-9.,%®²³/_-]+").Cast<Match>().Select(m=>m.Value)))).ToArray();
        double spare=523-least.Sum(),want=most.Sum()-least.Sum();
        var columns=least.Select((l,i)=>spare<=0?l*523/least.Sum():want>spare?l+(most[i]-l)*spare/want:most[i]+(spare-want)/least.Length).ToArray();
        rows.Add(Row(t.ProductFields.Select(Label).ToArray(),columns,true));
        foreach(var line in s.Lines)rows.Add(Row(t.ProductFields.Select(k=>line.GetValueOrDefault(k,"")).ToArray(),columns));
        foreach(var k in t.FooterFields)rows.Add(Row([Label(k),s.Fields.GetValueOrDefault(k,"")],[100,423]));
        var pages=new List<LayoutPage>();var current=new List<LayoutRow>();double used=0;
        void Next(){pages.Add(new(current.ToArray()));current=new();used=0;}
        foreach(var row in rows){
            var rest=row;
            while(used+rest.Height>room){
                int fit=(int)((room-used-13)/step);
                if(current.Count>0&&(rest.Height<=room||fit<1)){Next();continue;}
                // The first lines that fit stay on this page and the rest of the row continues on
                // the next one, with the same widths.
                current.Add(rest with{Cells=rest.Cells.Select(c=>c.Take(fit).ToArray()).ToArray(),Height=fit*step+13});Next();
                var tail=rest.Cells.Select(c=>c.Skip(fit).ToArray()).ToArray();rest=rest with{Cells=tail,Height=tail.Max(c=>c.Length)*step+13};
            }
            current.Add(rest);used+=rest.Height;
        }
        if(current.Count>0||pages.Count==0)Next();
        return pages.ToArray();
    }
}
