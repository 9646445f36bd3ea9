/*
 * Records import outcome counts and version ids, plus the sheet, column mapping and defaults
 * behind them.
 */
using System.Collections.Generic;

namespace TradeAssistant.Core;
public sealed record CatalogImportResult(string Id,int Added,int Updated,int Skipped,int Invalid,string[] VersionIds);
public sealed record CatalogImportEvidence(CatalogSheet Sheet,Dictionary<string,int> Mapping,string DefaultCurrency,string DefaultUnit);
