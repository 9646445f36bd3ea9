/*
 * Decides whether an offer's stored review still holds for one field of a requirement.
 */
namespace TradeAssistant.Core;

public static class FieldMeaningRules
{
    public static bool Supported(string field) => field is "Specifications" or "Packing" or "Delivery" or "Documents";

    public static bool Applies(RequirementSnapshot requirement, SupplyProposal offer, string field)
    {
        if (!Supported(field) || offer.MeaningReviews is null || !offer.MeaningReviews.TryGetValue(field, out var review)) return false;
        // Any change to either side's field after the review makes its serialized facts differ and
        // voids the review; a missing field is serialized as an empty collection.
        return review.RequirementId == requirement.Id
            && review.CustomerFacts == OrderService.Json(requirement.Fields.GetValueOrDefault(field) ?? [])
            && review.SupplierFacts == OrderService.Json(offer.Fields.GetValueOrDefault(field) ?? [])
            && !string.IsNullOrWhiteSpace(review.Actor)
            && !string.IsNullOrWhiteSpace(review.Reason);
    }
}
