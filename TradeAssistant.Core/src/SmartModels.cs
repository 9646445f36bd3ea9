/*
 * Immutable records for analysis results, per-candidate decisions and the input given when
 * confirming a candidate.
 */
namespace TradeAssistant.Core;

/// <summary>
/// Certainty falls back to UserConfirmed when the caller omits it.
/// </summary>
public sealed record CandidateDecision(
    string Id,
    string AnalysisId,
    string CandidateId,
    bool Accepted,
    string Value,
    string Unit,
    string Currency,
    string Note,
    string Actor,
    string Utc,
    string RevisionId,
    string TodoId,
    string QuestionId,
    CandidateCertainty Certainty = CandidateCertainty.UserConfirmed);

/// <summary>
/// Both version labels take their defaults unless supplied.
/// </summary>
public sealed record AssistAnalysis(
    string Id,
    string MessageId,
    AssistContext Context,
    AssistCandidate[] Candidates,
    AssistTerm[] Terms,
    string[] Warnings,
    string Summary,
    string EngineVersion = "SA-1.0",
    string TerminologyVersion = "TERM-1.0");

/// <summary>
/// Only Value is required. ItemId stays null and Explicit stays false unless given.
/// </summary>
public sealed record CandidateConfirmation(
    string Value,
    string Unit = "",
    string Currency = "",
    string Note = "",
    string? ItemId = null,
    bool Explicit = false);
