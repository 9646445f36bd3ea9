/*
 * Declares immutable data records for a communication item, a single captured value and a
 * resolution option; they carry only init-only or positional properties with defaults and no logic
 * of their own.
 */
namespace TradeAssistant.Core;

public sealed record CommunicationItem
{
    /// <summary>
    /// String properties default to empty rather than null, so readers never see null here unless
    /// an initializer sets it.
    /// </summary>
    public string Id { get; init; } = "";
    public int Version { get; init; } = 1;
    public string OrderId { get; init; } = "";
    public string AnalysisId { get; init; } = "";
    public string MessageId { get; init; } = "";
    public AssistCandidate? Candidate { get; init; }
    public CommunicationStatus Status { get; init; } = CommunicationStatus.Pending;
    public TemporaryMode Temporary { get; init; }
    public string TemporaryValue { get; init; } = "";
    public string TemporarySource { get; init; } = "";
    public string LatestNode { get; init; } = "";
    /// <summary>
    /// Array members make record equality compare array references, not contents, so two items with
    /// equal elements can still differ.
    /// </summary>
    public ResolutionOption[] Options { get; init; } = [];
    public string[] ImpactTargets { get; init; } = [];
    public int DependencyVersion { get; init; }
    public int Priority { get; init; } = 50;
    public string[] EvidenceAttachments { get; init; } = [];
    public string[] DocumentIds { get; init; } = [];
    /// <summary>
    /// Unlike the string ids above, these three default to null.
    /// </summary>
    public string? TodoId { get; init; }
    public string? RevisionId { get; init; }
    public string? BusinessValueId { get; init; }
    public string Reason { get; init; } = "";
    public string Actor { get; init; } = "";
    public string Utc { get; init; } = "";
    /// <summary>
    /// Each new item gets these version tags unless its initializer overrides them.
    /// </summary>
    public string EngineVersion { get; init; } = "SA-1.1";
    public string CommunicationVersion { get; init; } = "COMM-1.0";
}
/// <summary>
/// Positional record: every field must be supplied to the constructor, since none has a default.
/// </summary>
public sealed record CommunicationValue(string Id, string ItemId, string OrderId, string ProductItemId, string BaselineId, MessageRole Role, string Field, string Value, string Unit, string Currency, string SourceMessage, string Actor, string Utc, bool Confirmed);
/// <summary>An earlier confirmed value the user may adopt for an open item: where it comes from, the value, what kind of source it is and what still needs checking.</summary>
public sealed record ResolutionOption(string Source,string Value,string Kind,string Note);
