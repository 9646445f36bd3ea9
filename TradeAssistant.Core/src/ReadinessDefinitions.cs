/*
 * Declares immutable, init-only records: FutureDefinition gives every property a default, and
 * ReadinessContext can be built with no arguments because each parameter is optional.
 */
namespace TradeAssistant.Core;
/// <summary>
/// Record equality compares the array properties by reference, so two definitions with equal alias
/// contents in different arrays are not equal.
/// </summary>
public sealed record FutureDefinition
{
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public string[] Aliases { get; init; } = Array.Empty<string>();
    public string Id { get; init; } = "";
    public int Version { get; init; } = 1;
    public string Title { get; init; } = "";
    public string Trigger { get; init; } = "requested";
    public string Who { get; init; } = "supplier";
    public string StartNode { get; init; } = "requirements";
    public string LatestNode { get; init; } = "shipping_ready";
    public string Why { get; init; } = "";
    public string Ask { get; init; } = "";
    public string EnglishAsk { get; init; } = "";
    public string Impact { get; init; } = "";
    public bool Professional { get; init; }
    /// <summary>
    /// True by default, unlike Professional, which starts false.
    /// </summary>
    public bool AllowTemporary { get; init; } = true;
    public string SourceReference { get; init; } = "";
    /// <summary>
    /// Null when no date is set.
    /// </summary>
    public DateOnly? VerifiedDate { get; init; }
    public string Scope { get; init; } = "业务准备，适用性需确认";
    public string[] Dependencies { get; init; } = Array.Empty<string>();
}
public sealed record ReadinessContext(
    bool TaxPlanned = false,
    bool Agency = false,
    bool Regulatory = false,
    bool Logistics = false,
    string[]? Requested = null,
    TransportMode? PlannedTransport = null,
    string Reason = "用户明确选择业务准备范围");
