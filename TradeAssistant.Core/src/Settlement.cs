/*
 * Immutable records for a measured weight and for a settlement calculation built on it.
 */
using System.Numerics;

namespace TradeAssistant.Core;

public record MeasuredWeight(
 string Id,string OrderId,string ItemId,decimal Net,decimal Gross,string Unit,
 string Source,DateOnly Date,string Actor,string Utc,string BaselineId);

/// <summary>
/// Amount holds the rounding trace of the result, and ProfileId with ProfileVersion records which
/// unit profile version was applied.
/// </summary>
public record SettlementCalculation(
 string Id,string OrderId,string BaselineId,string ProfileId,int ProfileVersion,string WeightId,
 decimal Quantity,string Unit,decimal Price,decimal Per,string Currency,RoundingTrace Amount,
 string RevisionId,string Actor,string Utc);
