/*
 * Builds quotation document options from a solution. Packing and delivery come from the solution's
 * own terms, or else from text built out of supplier offer evidence. Proposed solutions also get a
 * note that the buyer must confirm.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public static class QuotationConditionPresentation{
    /// <summary>
    /// The date is today's local date, and a null solution leaves every term empty.
    /// </summary>
    public static DocumentOptions Prepare(AppSession s,SolutionVersion? solution,bool proposed)=>new(){Date=DateOnly.FromDateTime(DateTime.Today),
        Packing=!string.IsNullOrWhiteSpace(solution?.Terms.Packing)?solution!.Terms.Packing:SupplierTerms(s,solution,"Packing"),
        Delivery=!string.IsNullOrWhiteSpace(solution?.Terms.Delivery)?solution!.Terms.Delivery:SupplierTerms(s,solution,"Delivery"),
        Payment=solution?.Terms.Payment??"",
        Notes=proposed?"Proposed solution only. Product model, specifications and terms remain subject to buyer confirmation.":""};
    static string SupplierTerms(AppSession s,SolutionVersion? solution,string field){
        if(solution==null)return "";
        // Terms are bundle-level but evidence may belong to a specific offer.
        var values=new List<string>();
        foreach(var reference in solution.Offers){
            var evidence=s.Matching.Offers(solution.OrderId).Single(o=>o.Id==reference.OfferId&&o.Version==reference.Version).Fields.GetValueOrDefault(field)??Array.Empty<RequirementEvidence>();
            // If any offer lacks exactly one non-blank evidence value for the field, the whole
            // fallback is dropped, so partial supplier terms are never shown.
            if(evidence.Length!=1||string.IsNullOrWhiteSpace(evidence[0].Value))return "";
            var product=solution.Pricing.Products.Single(p=>p.ItemId==reference.ItemId);
            // Values are prefixed with the product name only when there are several offers, so a
            // single offer gives plain text such as the value and its unit.
            values.Add((solution.Offers.Length>1?$"{product.EnglishName}: ":"")+evidence[0].Value+(string.IsNullOrWhiteSpace(evidence[0].Unit)?"":$" {evidence[0].Unit}"));
        }
        // This is also empty unless the values match the priced products one for one; two offers
        // against three products, for example, return empty.
        if(values.Count==0||values.Count!=solution.Pricing.Products.Length)return "";
        return "Supplier proposal, subject to confirmation: "+string.Join("; ",values);
    }
}
