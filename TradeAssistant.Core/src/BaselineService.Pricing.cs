namespace TradeAssistant.Core;
public sealed partial class BaselineService
{
    /// <summary>
    /// A pricing-experience profile reaches the deal through ProposeUnits, which stamps the latest
    /// stored dependency pack. The seed pack is written again first; an identical pack is a no-op,
    /// so this only fills a data folder that lacks it.
    /// </summary>
    internal void EnsurePricingDependencies()=>Initialize();
}
