namespace TradeAssistant.Core;
public static partial class PrecisionCalculator
{
    /// <summary>
    /// Without a precision context the input is calculated by CALC-1.0. With one (CALC-1.1) each line
    /// stays in its input (base) unit, its rule prices the sales basis (Roles.Sales: Per units of
    /// Unit), per-unit costs count in their own pricing basis (the cost's PricingBasis, else the
    /// purchase basis for purchase costs and one input unit for others), conversions go through
    /// UnitEngine with the product's profile, and rounding follows the context's policy with a trace.
    /// </summary>
    public static CalculationResult Calculate(PricingInput input,PricingCatalog catalog,PricingPolicy policy)
    {
        if(input.Precision is not {} units)return PricingCalculator.Calculate(input,catalog,policy);
        UnitProfile Profile(PricingProduct p)=>units.Profiles.FirstOrDefault(x=>x.ItemId==p.ItemId)??throw new ArgumentException("缺少单位规则，请先确认厂家和客户的计价单位。");
        decimal In(PricingProduct p,PricingBasis basis)=>UnitEngine.Convert(p.InputQuantity!.Value,p.InputUnit,basis.Unit,units.Registry,Profile(p)).Output/(basis.Per>0?basis.Per:throw new ArgumentException("计价基数必须为正数。"));
        return PricingCalculator.Calculate(input,catalog,policy,Version,p=>(p.InputQuantity!.Value,p.InputUnit,In(p,Profile(p).Roles.Sales)),
            (c,p)=>In(p,c.PricingBasis??(c.Category=="purchase"?Profile(p).Roles.Purchase:new(p.InputUnit,1))),units.Rounding);
    }
}
