/*
 * Immutable record pairing an order's original and updated profit with its calculation snapshot,
 * sources and optional source versions.
 */
namespace TradeAssistant.Core;
public sealed record CurrentProfit(string Id,string OrderId,string BaselineId,string QuoteId,decimal OriginalProfit,decimal UpdatedProfit,string Currency,CalculationSnapshot Calculation,string[] ActualSources,string CreatedUtc,BusinessSourceVersion[]? SourceVersions=null);
