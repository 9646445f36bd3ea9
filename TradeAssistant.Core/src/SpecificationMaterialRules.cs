/*
 * Offers material candidates drawn from specification text and turns a user's material review into
 * manual evidence for both sides. Reviewed returns null unless the review belongs to this
 * requirement, names an actor, and both sides' serialized Specifications still match.
 */
namespace TradeAssistant.Core;
public sealed record SpecificationMaterialReview(string RequirementId, string CustomerSpecification, string SupplierSpecification,
    string CustomerMaterial, string SupplierMaterial, string Actor, string Utc);
public static class SpecificationMaterialRules
{
    public static string[] Candidates(RequirementEvidence[] specifications)
        => SupplierProductFacts.MaterialCandidates(string.Join("\n", specifications.Select(x => x.Value)));
    public static (RequirementEvidence[] Customer, RequirementEvidence[] Supplier)? Reviewed(RequirementSnapshot requirement, SupplyProposal offer)
    {
        var r = offer.MaterialReview;
        if (r is null || r.RequirementId != requirement.Id || string.IsNullOrWhiteSpace(r.Actor) ||
            r.CustomerSpecification != OrderService.Json(requirement.Fields.GetValueOrDefault("Specifications") ?? Array.Empty<RequirementEvidence>()) ||
            r.SupplierSpecification != OrderService.Json(offer.Fields.GetValueOrDefault("Specifications") ?? Array.Empty<RequirementEvidence>())) return null;
        var source = $"用户核对现有规格中的材质；{r.Actor}；{r.Utc}";
        // Each side gets one manual entry with an empty unit, sharing a source that records the
        // actor and time.
        return ([new(r.CustomerMaterial, "", source, RequirementSourceKind.Manual, true)], [new(r.SupplierMaterial, "", source, RequirementSourceKind.Manual, true)]);
    }
}
