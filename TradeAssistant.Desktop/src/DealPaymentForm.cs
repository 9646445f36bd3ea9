/*
 * Edits up to two payment parts of the deal terms and returns the result through Result. Fields
 * are prefilled from the first two schedule entries. Commit builds new parts with the third value
 * left at 0, and the whole schedule goes through Baselines.Normalize.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

/// <summary>Asks for the actual payment arrangement. Amounts are intentionally derived from the agreed
/// total and percentages; the user supplies payment names and real conditions, never canned trigger text.</summary>
public sealed class DealPaymentForm:EditorForm
{
    /// <summary>
    /// Starts as the incoming terms, so if Commit never runs, the caller gets them back unchanged.
    /// </summary>
    public DealTerms Result{get;private set;}
    public DealPaymentForm(AppSession s,DealTerms terms):base("确认怎么付款","金额由成交总额和比例计算。单笔填100%；分两笔时比例合计100%。不会自动替双方决定比例或触发条件。")
    {
        Result=terms;Field("成交总额",FlowUi.Label($"{terms.Total} {terms.Currency}"));
        // ElementAtOrDefault yields null past the end, so a one-part schedule leaves the second
        // fields blank apart from the default name.
        var first=terms.PaymentSchedule.ElementAtOrDefault(0);var second=terms.PaymentSchedule.ElementAtOrDefault(1);
        var name=Input("首笔名称（对外）","paymentName",first?.Name??"First payment");
        // The invariant culture keeps a value like 30.5 written with a dot, whatever the system
        // locale.
        var percent=Input("首笔比例 %","paymentPercent",first?.Percent.ToString(CultureInfo.InvariantCulture)??"");
        var trigger=Input("什么时候付首笔款","paymentTrigger",first?.Trigger??"",multiline:true);
        var name2=Input("第二笔名称（可选）","paymentName2",second?.Name??"Balance");
        var percent2=Input("第二笔比例 %（单笔则留空）","paymentPercent2",second?.Percent.ToString(CultureInfo.InvariantCulture)??"");
        var trigger2=Input("什么时候付第二笔款","paymentTrigger2",second?.Trigger??"",multiline:true);
        Commit=()=>{
            // An empty or non-numeric first percent makes decimal.Parse throw, which stops Commit.
            var parts=new List<PaymentPart>{new(name.Text,decimal.Parse(percent.Text,CultureInfo.InvariantCulture),0,trigger.Text)};
            // The second part is added only when its percent is non-blank. For example, 30 and 70
            // give two parts, while 100 and a blank give one.
            if(!string.IsNullOrWhiteSpace(percent2.Text))parts.Add(new(name2.Text,decimal.Parse(percent2.Text,CultureInfo.InvariantCulture),0,trigger2.Text));
            Result=s.Baselines.Normalize(terms with{PaymentSchedule=parts.ToArray()});
        };
    }
}
