/*
 * Builds a dialog that records an exchange rate between two catalog currencies by hand, prefilled
 * from an existing rate when one is given; its commit step checks the entries and only then fills
 * Result.
 */
using System;
using System.Linq;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class ExchangeRateForm : EditorForm
{
    public ExchangeRate Result { get; private set; } = null!;

    public ExchangeRateForm(PricingCatalog catalog, string target, ExchangeRate? current = null)
        : base("记录本次汇率", "方向：1单位原币种 = 汇率数值 × 目标币种。仅手动记录，不依赖网络；已保存报价的汇率不会被覆盖。")
    {
        // Without an existing rate, the source currency starts at CNY and the target at the passed
        // target code.
        var from = Choice("原币种", "rateFrom", catalog.Currencies.Select(c => c.Code).ToArray(), current?.From ?? "CNY");
        var to = Choice("目标币种", "rateTo", catalog.Currencies.Select(c => c.Code).ToArray(), current?.To ?? target);
        var rate = Input("使用汇率", "rate", current?.Rate.ToString() ?? "");
        var date = DateInput("汇率日期", "rateDate", current?.Date);
        var source = Input("汇率来源", "rateSource", current?.Source ?? "");
        Commit = () =>
        {
            var amount = PricingUi.Number(rate.Text, "汇率");
            // Rejects a zero or negative rate, identical currencies, a missing date or a blank
            // source, so Result stays unset.
            if (amount <= 0 || from.Text == to.Text || !DateValue(date).HasValue || string.IsNullOrWhiteSpace(source.Text))
            {
                throw new ArgumentException("请填写不同币种、正数汇率、明确日期和来源。");
            }

            Result = new(from.Text, to.Text, amount, DateValue(date)!.Value, source.Text, true);
        };
    }
}
