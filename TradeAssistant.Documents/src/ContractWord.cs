using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using TradeAssistant.Core;

namespace TradeAssistant.Documents;
/// <summary>
/// The Word file of a contract, built from the projected snapshot alone with the PDF's content: the
/// title and draft mark, header fields as a label/value table, the product table, then each footer
/// field (terms and clauses) as a label and its paragraphs. Word paginates it itself.
/// </summary>
internal static class ContractWord
{
    public static byte[] Render(DocumentSnapshot s, DocumentTemplate t, bool draft)
    {
        string Label(string key)=>DocumentExporter.Text(DocumentDictionary.Field(key),t);
        // "\n" inside a value becomes a line break, as the PDF wraps it onto a new line.
        Run TextRun(string text,bool bold,int? size,string? color){var props=new RunProperties();if(bold)props.Append(new Bold());if(color!=null)props.Append(new Color{Val=color});if(size!=null)props.Append(new FontSize{Val=(size*2).ToString()});var run=new Run(props);var parts=text.Replace("\r","").Split('\n');for(int i=0;i<parts.Length;i++){if(i>0)run.Append(new Break());run.Append(new Text(parts[i]){Space=SpaceProcessingModeValues.Preserve});}return run;}
        Paragraph Para(string text,bool bold=false,int? size=null,string? color=null)=>new(TextRun(text,bold,size,color));
        TableCell Cell(string text,bool heading=false){var props=new TableCellProperties();if(heading)props.Append(new Shading{Val=ShadingPatternValues.Clear,Fill="F5F5F5"});return new(props,Para(text,heading));}
        T Line<T>() where T:BorderType,new()=>new T{Val=BorderValues.Single,Size=4,Color="D3D3D3"};
        Table Grid(int[] widths,IEnumerable<TableRow> rows){var table=new Table(new TableProperties(new TableWidth{Type=TableWidthUnitValues.Pct,Width="5000"},new TableBorders(Line<TopBorder>(),Line<LeftBorder>(),Line<BottomBorder>(),Line<RightBorder>(),Line<InsideHorizontalBorder>(),Line<InsideVerticalBorder>())),new TableGrid(widths.Select(w=>new GridColumn{Width=w.ToString()})));table.Append(rows);return table;}
        using var ms=new MemoryStream();
        using(var doc=WordprocessingDocument.Create(ms,WordprocessingDocumentType.Document)){
            var main=doc.AddMainDocumentPart();
            // One default face and the template's font size for every run, the same family the
            // workbook names.
            main.AddNewPart<StyleDefinitionsPart>().Styles=new Styles(new DocDefaults(new RunPropertiesDefault(new RunPropertiesBaseStyle(new RunFonts{Ascii="Microsoft YaHei",HighAnsi="Microsoft YaHei",EastAsia="Microsoft YaHei"},new FontSize{Val=(t.FontSize*2).ToString()})),new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(new SpacingBetweenLines{After="60"}))));
            var body=new Body(Para(t.Title,true,17),Para(draft?"草稿 / DRAFT":"FINAL",false,8,"696969"));
            body.Append(Grid([2000,8466],t.HeaderFields.Select(k=>new TableRow(Cell(Label(k)),Cell(s.Fields.GetValueOrDefault(k,""))))));
            body.Append(Para(""));
            body.Append(Grid(t.ProductFields.Select(_=>10466/t.ProductFields.Length).ToArray(),new[]{new TableRow(t.ProductFields.Select(k=>Cell(Label(k),true)))}.Concat(s.Lines.Select(l=>new TableRow(t.ProductFields.Select(k=>Cell(l.GetValueOrDefault(k,""))))))));
            foreach(var k in t.FooterFields){body.Append(Para(Label(k),true));body.Append(Para(s.Fields.GetValueOrDefault(k,"")));}
            body.Append(Para(s.Fields["DOCUMENT.NUMBER"],false,8,"696969"));
            // A4 portrait with the PDF's 36-point margins, in twentieths of a point; the 10466 twips
            // between them are what the table grids divide.
            body.Append(new SectionProperties(new PageSize{Width=11906U,Height=16838U},new PageMargin{Top=720,Bottom=720,Left=720U,Right=720U,Header=360U,Footer=360U,Gutter=0U}));
            main.Document=new Document(body);
        }
        return ms.ToArray();
    }
}
