/*
 * Checks the core pricing calculator against totals worked out by hand, its error when an exchange
 * rate is missing, and how supplier reply text is parsed into price, currency, basis and unit
 * weight. Each test builds fresh data from Input(), so a with change in one test never reaches
 * another.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Tests;

public class PricingEngineTests
{
    /// <summary>
    /// Every rate uses this one fixed date, so results do not depend on the day the tests run.
    /// </summary>
    static readonly DateOnly Day = new(2026, 1, 5);
    static PricingInput Input() => new()
    {
        Currency = "USD", TradeTerm = "FOB", NamedPlace = "Ningbo", ScopeConfirmed = true,
        Products = [new PricingProduct { ItemId = "A", Name = "杯子", InputQuantity = 1000, InputUnit = "PCS", QuoteUnit = "PCS", Rule = new(PriceMethod.Markup, 0.20m) },
                    new PricingProduct { ItemId = "B", Name = "盖子", InputQuantity = 500, InputUnit = "SET", QuoteUnit = "SET", Rule = new(PriceMethod.GrossMargin, 0.25m) }],
        Costs = [new CostItem { Id = "c1", ItemId = "A", Amount = 12.5m, Currency = "CNY", Basis = CostBasis.PerInputUnit, Certainty = CostCertainty.Actual },
                 new CostItem { Id = "c2", Category = "freight", Amount = 300m, Currency = "EUR", Certainty = CostCertainty.Actual, Allocation = AllocationMethod.Equal }],
        Rates = [new ExchangeRate("CNY", "USD", 0.14m, Day, "bank"), new ExchangeRate("EUR", "USD", 1.1m, Day, "bank")]
    };

    [Fact]
    public void TwoLinesTwoCurrenciesByHand()
    {
        // A: 12.5 CNY × 1000 PCS × 0.14 = 1750 USD; freight 300 EUR × 1.1 = 330 USD, split equally 165 / 165.
        // A: cost 1915, markup 20% → 2298.00 (2.298 / PCS).  B: cost 165, gross margin 25% → 165 / 0.75 = 220.00 (0.44 / SET).
        // Totals: cost 2080, price 2518, profit 438, margin 438 / 2518 ≈ 17.39% < 20% minimum → warning (not blocking).
        var r = PrecisionCalculator.Calculate(Input(), PricingService.DefaultCatalog(), new PricingPolicy(1, 0.20m, null, "USD", false, true));
        Assert.Empty(r.Errors);
        Assert.Equal([2.298m, 0.44m], r.Lines.Select(l => l.UnitPrice));
        Assert.Equal([2298m, 220m], r.Lines.Select(l => l.Amount));
        Assert.Equal([1915m, 165m], r.Lines.Select(l => l.Cost));
        Assert.Equal((2080m, 2518m, 438m), (r.TotalCost, r.TotalPrice, r.Profit));
        // The three allocations are item A's own cost plus one 165 USD freight share for each of
        // the two lines.
        Assert.Equal(3, r.Allocations.Length);
        // The margin shortfall is only a warning, which is why Errors was empty.
        Assert.Contains(r.Warnings, w => w.StartsWith("整单") && w.Contains("最低毛利率"));
    }

    [Fact]
    public void MissingRateIsAnError()
    {
        // with replaces the whole rate list, so EUR→USD is gone and the 300 EUR freight cannot be
        // converted.
        var input = Input() with { Rates = [new ExchangeRate("CNY", "USD", 0.14m, Day, "bank")] };
        var r = PrecisionCalculator.Calculate(input, PricingService.DefaultCatalog(), new PricingPolicy());
        Assert.Contains(r.Errors, e => e.Contains("缺少汇率") && e.Contains("EUR"));
    }

    [Fact]
    public void ParsesSupplierReplies()
    {
        // With no currency code, 元 reads as CNY and 件 as PCS, and a stated per-piece weight counts
        // as confirmed.
        var zh = PricingExperienceEngine.ParseSupplier("单价 12.5元/件，每件 0.8kg");
        Assert.Equal((12.5m, "CNY", new PricingBasis("PCS", 1), 0.8m, UnitTrust.Confirmed, false), (zh.Price, zh.Currency, zh.Basis, zh.KgEach, zh.WeightTrust, zh.PriceAmbiguous));
        // The later of the two prices wins, and the earlier one is kept as text with
        // PriceAmbiguous set. "per 1000 pcs" gives basis quantity 1000, and "approx. 350g" gives
        // 0.35 kg marked as estimated.
        var en = PricingExperienceEngine.ParseSupplier("was USD 3.0/pc, now USD 2.80 per 1000 pcs, unit weight approx. 350g");
        Assert.Equal((2.80m, "USD", new PricingBasis("PCS", 1000), 0.35m, UnitTrust.Estimated, true, "USD 3.0/pc"), (en.Price, en.Currency, en.Basis, en.KgEach, en.WeightTrust, en.PriceAmbiguous, en.PreviousPriceText));
    }
}
