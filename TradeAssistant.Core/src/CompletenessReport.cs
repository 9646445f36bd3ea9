/*
 * Immutable record of one binding version's completeness issues; the engine version defaults to
 * COMP-1.0.
 */
using System.Text.Json;

namespace TradeAssistant.Core;

public sealed record CompletenessReport(string BindingId, int Version, SpecStage Stage, CompletenessIssue[] Issues, string PrimaryField, string EngineVersion = "COMP-1.0");
