/*
 * Immutable records carry guidance content: per-node guides, preparation rules keyed to field
 * conditions, and a versioned pack that bundles them with trade terms and responsibilities.
 * Init-only properties default to empty strings or empty arrays, so unset text and lists are not
 * null.
 */
namespace TradeAssistant.Core;

/// <summary>字段本身包含的专业知识；贸易条款触发场景知识，但不是唯一触发源。</summary>
public sealed record NodeGuide
{
    public string NodeId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Explanation { get; init; } = "";
    public string Why { get; init; } = "";
    public string Prepare { get; init; } = "";
    public string How { get; init; } = "";
    public string UnknownHelp { get; init; } = "";
    /// <summary>
    /// Defaults to "customer", while PreparationRule defaults to "internal".
    /// </summary>
    public string ResponsibilityId { get; init; } = "customer";
    public string ChineseQuestion { get; init; } = "";
    public string EnglishQuestion { get; init; } = "";
    public string CommonMistakes { get; init; } = "";
    public string LatestNode { get; init; } = "";
    public string Impact { get; init; } = "";
    public string Details { get; init; } = "";
    public string[] Fields { get; init; } = [];
    public string[] TermIds { get; init; } = [];
    /// <summary>
    /// Each instance that omits Source gets its own new ContentSource built from these default
    /// arguments.
    /// </summary>
    public ContentSource Source { get; init; } = new(1, "SystemStandard", "内部操作指导", null, "InternalProcedure");
}

public sealed record PreparationRule
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array of conditions.
    /// </summary>
    public FieldCondition[] Trigger { get; init; } = [];
    public string StartNode { get; init; } = "";
    public string UseNode { get; init; } = "";
    public string LatestNode { get; init; } = "";
    public bool Blocking { get; init; }
    public string ResponsibilityId { get; init; } = "internal";
    public string Guidance { get; init; } = "";
    public string[] RecheckDependencies { get; init; } = [];
    public int AdvanceDays { get; init; }
    public ContentSource Source { get; init; } = new(1, "SystemStandard", "内部操作指导", null, "InternalProcedure");
}

/// <summary>
/// Record equality compares these array properties by reference, not by their elements.
/// </summary>
public sealed record GuidancePack(int Version, NodeGuide[] Guides, TradeTerm[] Terms, Responsibility[] Responsibilities, PreparationRule[] Rules);
