/*
 * Immutable records for specification data: a proposed field value with its source, and a
 * completeness issue giving when a field is due and whether it blocks.
 */
namespace TradeAssistant.Core;

/// <summary>
/// When omitted, Confidence is Candidate and MessageId is null.
/// </summary>
public sealed record SpecCandidate(
    string FieldId,
    string Value,
    string? Unit,
    string Source,
    string? Note,
    SpecConfidence Confidence = SpecConfidence.Candidate,
    string? MessageId = null);

public sealed record CompletenessIssue(
    string FieldId,
    string Name,
    SpecConfidence Confidence,
    SpecStage Due,
    bool Blocking,
    string Reason,
    string Who,
    string Question,
    string[] Impacts);
