/*
 * Immutable records for catalog content: sourcing metadata with defaults, responsibilities, and
 * bilingual trade terms.
 */
namespace TradeAssistant.Core;
public sealed record ContentSource(int ContentVersion=1,string SourceType="SystemStandard",string SourceReference="内部操作指导",DateOnly? VerifiedDate=null,string ReliabilityLevel="InternalProcedure");
public sealed record Responsibility(string Id,string Name,string Explanation);
/// <summary>
/// Display joins the names with full-width brackets and comma, for example
/// Chinese（English，Abbreviation）.
/// </summary>
public sealed record TradeTerm(string Id,string Chinese,string English,string Abbreviation,string Explanation,string Details,ContentSource Source){public string Display=>$"{Chinese}（{English}，{Abbreviation}）";}
