namespace TradeAssistant.Documents;

/// <summary>Pagination output row.</summary>
/// <param name="Cells">Cell runs.</param>
/// <param name="Widths">Column widths.</param>
/// <param name="Height">Rendered height.</param>
/// <param name="Heading">Whether the row is a table heading.</param>
public sealed record LayoutRow(string[][] Cells, double[] Widths, double Height, bool Heading = false);

/// <summary>Pagination output page.</summary>
/// <param name="Rows">Rows on the page.</param>
public sealed record LayoutPage(LayoutRow[] Rows);
