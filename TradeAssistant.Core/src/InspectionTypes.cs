/*
 * Holds per-product inspection checks, quantity tallies with an optional difference reason, and
 * attachment evidence paired with a SHA-256 value.
 */
namespace TradeAssistant.Core;

public sealed record InspectionCheck(string ProductId, string Name, string Result, string Note = "");
public sealed record InspectedQuantity(string ProductId, decimal Produced, decimal Qualified, decimal Rejected, decimal Pending, string DifferenceReason = "");
public sealed record InspectionEvidence(string AttachmentId, string Sha256);
