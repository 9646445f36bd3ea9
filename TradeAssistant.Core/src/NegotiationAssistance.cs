/*
 * Immutable records carrying negotiation results: a target-price breakdown whose margin may be
 * absent, a generated quotation continuation with suggested offers, and requested scope lines.
 */
namespace TradeAssistant.Core;

/// <summary>按毛利预算倒推的目标售价分析结果。</summary>
public sealed record TargetPriceAnalysis(decimal CurrentRevenue,decimal TargetRevenue,decimal ExactCost,decimal Profit,decimal? Margin,string Currency,string[] Warnings);

/// <summary>方案生成的结果。</summary>
public sealed record QuotationContinuation(string QuoteId,DealTerms Terms,string DocumentId,SolutionOffer[] SuggestedOffers,string[] Warnings);

/// <summary>
/// Pairs an item id with a requested quantity and performs no validation.
/// </summary>
public sealed record CustomerScopeLine(string ItemId,decimal Quantity);
