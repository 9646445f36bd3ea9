/*
 * Records pairing a numbered set of impact targets and rules with one revision's assessed impact,
 * priority 50 by default.
 */
namespace TradeAssistant.Core;
public sealed record DependencyPack(int Version,ImpactTarget[] Targets,ImpactRule[] Rules);
public sealed record RevisionImpact(string Id,string RevisionId,string OrderId,int RuleVersion,string Target,string Name,string Node,ImpactLevel Level,DealChange[] Changes,int Priority=50);
