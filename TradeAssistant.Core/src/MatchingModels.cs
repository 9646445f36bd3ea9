/*
 * Immutable records that hold unit mappings and the result of matching one requirement against one
 * proposal version, with per-field rows.
 */
namespace TradeAssistant.Core;

public sealed record QuantityUnitMap(string OriginalUnit,string StandardUnit,decimal Factor,UnitTrust Trust,string Source);
public sealed record MatchRow(string Field,string Name,MatchStatus Status,string Customer,string Supplier,bool Blocking,SpecStage Latest,string[] Impacts,string Why,string Question);
/// <summary>
/// Engine defaults to MATCH-1.0 when the caller omits it.
/// </summary>
public sealed record RequirementMatch(string RequirementId,string ProposalId,int ProposalVersion,SpecStage Stage,MatchRow[] Rows,bool PriceNeedsRecheck,string PrimaryField,string Engine="MATCH-1.0");
