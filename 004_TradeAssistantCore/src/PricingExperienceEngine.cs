namespace TradeAssistant.Core;
public sealed record SupplierPriceCandidate(string Original,decimal? Price,string? Currency,PricingBasis? Basis,decimal? KgEach,UnitTrust WeightTrust,bool PriceAmbiguous,string? PreviousPriceText);
public static class PricingExperienceEngine
{
 public const string AskWeight="";
 public static SupplierPriceCandidate ParseSupplier(string text)=>throw new NotImplementedException();
 public static string? Guard(PricePresentation p,PricingExperience e)=>throw new NotImplementedException();
 public static PricePresentation Present(decimal qty,decimal price,decimal amount,UnitProfile profile,UnitRegistry registry,string currency,int digits,RoundingPolicy rounding)=>throw new NotImplementedException();
 public static string Status(UnitTrust trust)=>throw new NotImplementedException();
 public static void Validate(PricingExperience e)=>throw new NotImplementedException();
}
