/*
 * Reruns a finished calculation under three one-factor changes, with every product price pinned to
 * its last computed amount. It returns each scenario's total price, cost, profit and margin.
 */
using System.Diagnostics.CodeAnalysis;

namespace TradeAssistant.Core;
public static partial class PrecisionCalculator
{
    public const string Version = "CALC-1.1";
        public static SensitivityResult[] Sensitivity(CalculationSnapshot snapshot, decimal rateChange, decimal freightChange, decimal priceChange)
        {
            // Each change is a fraction turned into a factor of 1 plus the change, so it must lie
            // in (-1, 10]. For example, 0.05 turns a rate of 7 into 7.35, while -1 would make the
            // rate zero.
            if (snapshot.Result.Errors.Length != 0 || new[] { rateChange, freightChange, priceChange }.Any(v => v <= -1 || v > 10)) throw new ArgumentException("请先确认有效计算和变化范围。");
            var prices = snapshot.Result.Lines.ToDictionary(l => l.ItemId, l => l.Amount);
            var s = snapshot.Input;
            var products = s.Products.Select(p => p with { Rule = new(PriceMethod.TargetTotal, prices[p.ItemId]) }).ToArray(); // 固定最新最终报价，比较成本/汇率敏感性
            var b = s with { Products = products };
            // Minimum-price blocking is switched off so that a below-minimum scenario still yields
            // figures. Any other calculation error aborts all three scenarios.
            return new[] { ("汇率变化（售价保持）", b with { Rates = b.Rates.Select(r => r with { Rate = r.Rate*(1+rateChange) }).ToArray() }), ("国际运费变化（售价保持）", b with { Costs = b.Costs.Select(c => c.Category=="freight" ? c with { Amount = c.Amount*(1+freightChange) } : c).ToArray() }), ("最终报价变化", b with { Products = b.Products.Select(p => p with { Rule = new(PriceMethod.TargetTotal, p.Rule.Value*(1+priceChange)) }).ToArray() }) }
                .Select(v => { var r = Calculate(v.Item2, snapshot.Catalog, snapshot.Policy with { BlockBelowMinimum = false }); if (r.Errors.Length != 0) throw new ArgumentException(string.Join("；", r.Errors)); return new SensitivityResult(v.Item1,r.TotalPrice,r.TotalCost,r.Profit,r.GrossMargin); }).ToArray();
        }
}
