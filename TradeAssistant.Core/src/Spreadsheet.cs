/*
 * Holds a parsed workbook: a hash plus sheets with headers, rows and warnings.
 */
using System.IO.Compression;

namespace TradeAssistant.Core;
public sealed record CatalogSheet(string Name, int HeaderRow, string[] Headers, string[][] Rows, string[] Warnings);
public sealed record CatalogWorkbook(string Hash, CatalogSheet[] Sheets);
