/*
 * Converts quantities between catalog units and reruns a finished pricing calculation under
 * changed exchange rate, freight or price to compare outcomes. ConvertQuantity finds both units in
 * the catalog and uses either their standard ratio or a manual factor backed by evidence.
 * Sensitivity fixes each product's computed unit price as its target price, builds three changed
 * inputs from that, and passes each one through Calculate. Arithmetic rounds midpoints away from
 * zero.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace TradeAssistant.Core;
public sealed record QuotationReplyContext(string OrderId,string MessageId,string QuestionId,string DocumentId,string DocumentNumber,string QuoteId,string Original,string Evidence,SolutionVersion Solution,string[] Warnings);
public static partial class PricingCalculator
{
    public const string Version="CALC-1.0";
    public const decimal MaximumTotal=1_000_000_000_000_000_000m;
    /// <summary>
    /// Midpoints move away from zero, so Round(2.5m,0) is 3 and Round(-2.5m,0) is -3.
    /// </summary>
    public static decimal Round(decimal value,int digits)=>decimal.Round(value,digits,MidpointRounding.AwayFromZero);
    /// <summary>
    /// True when value has at most digits decimals: 1.2345 at 3 digits rounds to 1.235, which
    /// differs, so false.
    /// </summary>
    private static bool Precision(decimal value,int digits)=>Round(value,digits)==value;
    private static decimal CheckedTotal(decimal value){if(decimal.Abs(value)>MaximumTotal)throw new ArgumentException("计算结果超过本版支持的金额上限（10^18）。");return value;}
    public static decimal ConvertQuantity(decimal quantity,string from,string to,PricingCatalog catalog,decimal? manualFactor=null,string evidence="")
    {
        if(quantity<=0||quantity>1_000_000_000||!Precision(quantity,6))throw new ArgumentException("原始数量需大于0、不超过10亿，最多6位小数。");
        var source=catalog.Units.SingleOrDefault(u=>u.Code==from)??throw new ArgumentException("原始单位不在单位库。");
        var target=catalog.Units.SingleOrDefault(u=>u.Code==to)??throw new ArgumentException("报价单位不在单位库。");
        decimal factor;
        if(manualFactor!=null)
        {
            if(string.IsNullOrWhiteSpace(evidence)||manualFactor<=0||manualFactor>1_000_000_000||!Precision(manualFactor.Value,12))throw new ArgumentException("人工换算必须有正数关系及明确依据。");
            // Only two dimensions that both start with "count:" may be bridged by a manual factor.
            if(source.Dimension!=target.Dimension&&! (source.Dimension.StartsWith("count:")&&target.Dimension.StartsWith("count:")))throw new ArgumentException("不能把重量、长度、面积或体积混作同一种单位。");
            // Within one dimension a manual factor is accepted only when it equals the standard
            // ratio.
            if(source.Dimension==target.Dimension&&manualFactor!=source.ToBase/target.ToBase)throw new ArgumentException("不能用人工系数覆盖标准单位关系。");
            factor=manualFactor.Value;
        }
        else
        {
            if(source.Dimension!=target.Dimension)throw new ArgumentException("单位之间没有标准换算关系，请提供明确的每箱件数等依据。");
            // With source ToBase 1000 and target ToBase 1 the factor is 1000, so 2.5 becomes 2500.
            factor=source.ToBase/target.ToBase;
        }
        var qty=quantity*factor;
        if(qty<=0||qty>1_000_000_000_000m||!Precision(qty,12))throw new ArgumentException("换算数量超过范围或12位小数精度，请调整计价单位。");
        return qty;
    }
    public static SensitivityResult[] Sensitivity(CalculationSnapshot snapshot,decimal rateChange,decimal freightChange,decimal priceChange)
    {
        // Inputs carrying a Precision setting go to PrecisionCalculator instead.
        if(snapshot.Input.Precision is not null)return PrecisionCalculator.Sensitivity(snapshot,rateChange,freightChange,priceChange);
        if(snapshot.Result.Errors.Length!=0||snapshot.Result.Lines.Length!=snapshot.Input.Products.Length)throw new ArgumentException("请先补齐并核对基础计算，不能把未知成本当作0进行敏感性分析。");
        // Each change must lie above -1 and at most 10, so it is between -100% and +1000%.
        if(new[]{rateChange,freightChange,priceChange}.Any(v=>v<=-1||v>10))throw new ArgumentException("变化比例须大于-100%且不超过1000%。");
        // Each line's computed unit price becomes a fixed target price, so the rate and freight
        // scenarios change cost while the sale price stays the same.
        var prices=snapshot.Result.Lines.ToDictionary(l=>l.ItemId,l=>l.UnitPrice);var frozen=snapshot.Input with{Products=snapshot.Input.Products.Select(p=>p with{Rule=new PriceRule(PriceMethod.TargetUnitPrice,prices[p.ItemId])}).ToArray()};
        return new[]{
            ("汇率变化（售价保持）",frozen with{Rates=frozen.Rates.Select(r=>r with{Rate=Round(r.Rate*(1+rateChange),12)}).ToArray()}),
            ("国际运费变化（售价保持）",frozen with{Costs=frozen.Costs.Select(c=>c.Category=="freight"?c with{Amount=c.Amount is null?null:Round(c.Amount.Value*(1+freightChange),12)}:c).ToArray()}),
            ("最终报价变化",frozen with{Products=frozen.Products.Select(p=>p with{Rule=new PriceRule(PriceMethod.TargetUnitPrice,Round(p.Rule.Value*(1+priceChange),12))}).ToArray()})
        }.Select(v=>{var r=Calculate(v.Item2,snapshot.Catalog,new PricingPolicy(1,null,null,"USD",true,true));
            if(r.Errors.Length!=0||r.Lines.Length!=frozen.Products.Length)throw new ArgumentException("敏感性输入无法完成数学计算。");
            return new SensitivityResult(v.Item1,r.TotalPrice,r.TotalCost,r.Profit,r.GrossMargin);}).ToArray();
    }
}
