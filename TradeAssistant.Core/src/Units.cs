/*
 * Declares immutable record types that carry a unit's order, product and settlement data, rounding
 * defaults, rounding traces and unit conversion results.
 */
using System;
using System.Text.Json.Serialization;

namespace TradeAssistant.Core;

public record UnitProfile(
    string Id,
    int Version,
    string OrderId,
    string ItemId,
    string ProductId,
    string ProductVersionId,
    UnitRoles Roles,
    UnitRelation[] Relations,
    string Source,
    string Actor,
    string Utc,
    string? RevisionId = null,
    string? VariantId = null,
    string? PackagingVersionId = null,
    bool ActualWeightSettlement = false,
    decimal? SettlementPrice = null,
    string ScopeFingerprint = "")
{
    /// <summary>
    /// When Experience is null, it is left out of the serialized JSON entirely.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PricingExperience? Experience { get; init; }
}
/// <summary>
/// The default mode rounds midpoints away from zero, so 2.5 becomes 3 rather than the banker's 2.
/// </summary>
public record RoundingPolicy(string Version = "ROUND-1.0", MidpointRounding Mode = MidpointRounding.AwayFromZero);
public record RoundingTrace(string Node, decimal Before, decimal After, decimal Difference, int Digits, string Policy);
public record UnitConversion(decimal Input, string From, decimal Output, string To, UnitTrust Trust, string[] Relations, string Formula);
