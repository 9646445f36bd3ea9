/*
 * Immutable record holding a versioned map of field names to evidence arrays for one order item,
 * shaped for System.Text.Json serialization.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TradeAssistant.Core;

/// <summary>
/// Only ReferenceMaterials carries the omit-when-null attribute, and record equality compares the
/// Fields dictionary by reference, not by content.
/// </summary>
public sealed record RequirementSnapshot(
    string Id,
    string OrderId,
    string ItemId,
    int Version,
    string PreviousId,
    Dictionary<string, RequirementEvidence[]> Fields,
    string Scope,
    string Reason,
    string RevisionId,
    string Actor,
    string Utc,
    string Engine = "REQ-1.0",
    MatchField[]? Definitions = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    RequirementEvidence[]? ReferenceMaterials = null);
