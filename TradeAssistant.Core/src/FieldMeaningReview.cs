/*
 * Stores one field review: requirement id, both sides' serialized facts, reason, actor and Utc
 * string.
 */
namespace TradeAssistant.Core;

public sealed record FieldMeaningReview(string RequirementId, string CustomerFacts, string SupplierFacts, string Reason, string Actor, string Utc);
