/*
 * Immutable record describing one supplier's proposal for an order item, with ids for a
 * requirement and price, per-field evidence arrays and optional review results.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TradeAssistant.Core;

/// <summary>
/// The last four properties, PriceScope through QuantityUnits, are left out of the JSON when null;
/// DifferentPriceEvidence has no such attribute. Record equality compares the dictionaries and
/// arrays by reference, so two proposals with equal contents but separate collections are unequal.
/// </summary>
public sealed record SupplyProposal(
    string Id,
    int Version,
    string OrderId,
    string ItemId,
    string SupplierId,
    string RequirementId,
    Dictionary<string, RequirementEvidence[]> Fields,
    string PriceId,
    decimal? Moq,
    string MoqUnit,
    string[] StandardIncludedFields,
    Dictionary<string, string> SamePriceEvidence,
    string[] SampleIds,
    string Source,
    string Actor,
    string Utc,
    string Engine = "MATCH-1.0",
    Dictionary<string, string>? DifferentPriceEvidence = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? PriceScope = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Dictionary<string, FieldMeaningReview>? MeaningReviews = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    SpecificationMaterialReview? MaterialReview = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    QuantityUnitReview? QuantityUnits = null);
