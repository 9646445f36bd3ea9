/*
 * Records relating a changed deal field to the impact levels and targets it affects.
 */
namespace TradeAssistant.Core;

public sealed record ImpactTarget(string Id, string Name, string? FlowNode = null, string[]? DependsOn = null, int Priority = 50);

/// <summary>
/// Targets is nullable, so null and an empty array are distinct states.
/// </summary>
public sealed record ImpactRule(string Field, ImpactLevel Level, string[]? Targets);

public sealed record DealChange(string Field, string ItemId, string OldValue, string NewValue);
