/*
 * Builds a dialog for editing a product's quote unit, profit rule and conversion factor. The
 * Commit delegate parses the inputs and stores an edited copy of the product in Result.
 */
using System.Linq;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class ProductPricingForm : EditorForm
{
    /// <summary>
    /// Holds no product until Commit runs and assigns it.
    /// </summary>
    public PricingProduct Result { get; private set; } = null!;

    public ProductPricingForm(PricingCatalog catalog, PricingProduct product, string currency, UnitProfile? profile = null, bool enableSettlementPerQuote = false)
        : base("维护产品口径", "报价/成本的业务口径记录在此处；SKU、产品结构、容器和供应商不在报价引擎维护。")
    {
        // Preselects the catalog unit whose code matches the product's quote unit, or an empty
        // choice if none matches.
        var unit = Choice("报价/成本口径单位", "unit", catalog.Units.Select(u => u.Display).ToArray(), catalog.Units.FirstOrDefault(u => u.Code == product.QuoteUnit)?.Display ?? "");
        var mode = Choice("利润方式", "mode", PricingUi.ProfitModes, PricingUi.ProfitModes[(int)product.Rule.Method]);
        // Stored values for methods ordered at or before GrossMargin are shown times 100, so 0.25
        // appears as 25.
        var value = Input("利润参数（" + currency + " 金额或百分比整数）", "ruleValue", (product.Rule.Method <= PriceMethod.GrossMargin ? product.Rule.Value * 100 : product.Rule.Value).ToString());
        var factor = Input("换算系数", "manual", product.ManualConversion?.ToString() ?? "");
        var reason = Input("系数来源（供应商/包装清单）", "manualReason", product.ConversionSource ?? "");
        Commit = () =>
        {
            var profitValue = PricingUi.Number(value.Text, "利润参数");
            // The selected index is cast straight to PriceMethod, so the order of
            // PricingUi.ProfitModes must match the enum values.
            var profitMode = (PriceMethod)mode.SelectedIndex;
            if (profitMode is PriceMethod.GrossMargin or PriceMethod.Markup)
            {
                // Margin and Markup are entered as whole percentages, so 25 is stored as 0.25.
                profitValue /= 100;
            }

            // With a profile, the unit choice is ignored and QuoteUnit takes the product's
            // InputUnit. A blank factor clears ManualConversion to null.
            Result = product with
            {
                QuoteUnit = profile == null ? catalog.Units[unit.SelectedIndex].Code : product.InputUnit,
                ManualConversion = string.IsNullOrWhiteSpace(factor.Text) ? null : PricingUi.Number(factor.Text, "换算系数"),
                ConversionSource = reason.Text,
                Rule = new(profitMode, profitValue)
            };
        };
    }
}
