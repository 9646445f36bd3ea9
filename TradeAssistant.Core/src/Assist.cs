/*
 * Declares three positional records that carry data: the context for an assist step, one
 * communication message, and a proposed field value with its certainty and follow-up question.
 */
namespace TradeAssistant.Core;

/// <summary>
/// Record equality compares Known and History by reference, so contexts holding equal but separate
/// collections are unequal.
/// </summary>
public sealed record AssistContext(
    BusinessOrder Order,
    DealBaseline Baseline,
    string NodeId,
    string? ShipmentId,
    int? ShipmentVersion,
    QuestionSet? PreviousQuestions,
    Dictionary<string,string> Known,
    string[] History);
public sealed record CommunicationMessage(
    string Id,
    string OrderId,
    string? ShipmentId,
    MessageRole Role,
    string Contact,
    string Channel,
    DateTimeOffset? SentAt,
    string Original,
    string Actor,
    string Utc,
    string DedupKey);
/// <summary>
/// The last five parameters are optional, so callers may omit them.
/// </summary>
public sealed record AssistCandidate(
    string Id,
    string Field,
    string Label,
    string Raw,
    string Value,
    string Unit,
    string Currency,
    CandidateCertainty Certainty,
    string[] Missing,
    string Why,
    string Who,
    string Question,
    string LatestNode,
    bool SafeTemporary = false,
    bool Conflict = false,
    string Existing = "",
    string? QuestionId = null,
    string? ItemId = null);
