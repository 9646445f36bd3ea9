/*
 * Immutable records hold specification data: a numbered version of a variant's values under a
 * versioned schema, a colour-and-price scenario, and an order item's specification that links to a
 * version and keeps its own values.
 */
namespace TradeAssistant.Core;
public sealed record SpecificationVersion(
    string Id,
    string VariantId,
    string ProductId,
    int Version,
    string SchemaId,
    int SchemaVersion,
    Dictionary<string, SpecValue> Values,
    string Actor,
    string Utc);
/// <summary>
/// Every member has a default, so new() gives an empty scenario; a null ColorAffectsPrice stays
/// distinct from false.
/// </summary>
public sealed record SpecScenario(
    bool? ColorAffectsPrice = null,
    string ColorEvidence = "",
    string SupplierId = "",
    string PriceConditions = "");
public sealed record OrderSpecification
{
    public string Id { get; init; } = "";
    public string OrderId { get; init; } = "";
    public string ItemId { get; init; } = "";
    public int Version { get; init; } = 1;
    public string SchemaId { get; init; } = "";
    public int SchemaVersion { get; init; } = 1;
    public string VariantId { get; init; } = "";
    public string SpecificationVersionId { get; init; } = "";
    public string? BaselineId { get; init; }
    public string? RevisionId { get; init; }
    /// <summary>
    /// Keys ignore case only in this default dictionary; a dictionary set through init keeps its
    /// own comparer.
    /// </summary>
    public Dictionary<string, SpecValue> Values { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public SpecScenario Scenario { get; init; } = new();
    public string Actor { get; init; } = "";
    public string Utc { get; init; } = "";
    public string Reason { get; init; } = "";
}
