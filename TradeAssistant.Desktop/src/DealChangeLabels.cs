/*
 * Turns a deal change into one line of Chinese text: the affected product name, a field label, and
 * the old and new JSON values shown as short text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

internal static class DealChangeLabels
{
    /// <summary>
    /// Field keys without an entry fall back to the raw key in Describe.
    /// </summary>
    static readonly Dictionary<string, string> Labels = new()
    {
        ["Quantity"] = "数量", ["UnitPrice"] = "成交单价", ["Specification"] = "规格", ["Product"] = "产品", ["Unit"] = "单位",
        ["Currency"] = "币种", ["TradeTerm"] = "贸易条件", ["NamedPlace"] = "指定地点 / 港口", ["Packing"] = "包装",
        ["Delivery"] = "交付条件", ["DeliveryDate"] = "交付日期", ["Payment"] = "付款条件", ["PaymentSchedule"] = "付款计划",
        ["Quality"] = "质量依据", ["Inspection"] = "验货约定", ["Samples"] = "样品 / 图纸", ["Other"] = "其他成交条件",
        ["BankId"] = "收款账户", ["BankVersion"] = "收款账户版本"
    };
    static string Value(string json)
    {
        using var document = JsonDocument.Parse(json); var root = document.RootElement;
        // A string gives its text, and an object gives its Name property or a fixed placeholder.
        // Null gives 无, and numbers or arrays give their raw JSON.
        string value = root.ValueKind switch { JsonValueKind.String => root.GetString() ?? "", JsonValueKind.Object => root.TryGetProperty("Name", out var name) ? name.GetString() ?? "产品资料" : "产品资料已更新", JsonValueKind.Null => "无", _ => root.ToString() };
        // Values longer than 250 characters are cut, so a 300-character value shows 250 characters
        // followed by "…".
        return value.Length <= 250 ? value : value[..250] + "…";
    }
    internal static string Describe(DealChange c, DealTerms terms)
    {
        // A change with no ItemId gets an empty prefix. An ItemId missing from the current lines
        // gets a removed-product label.
        var product = c.ItemId is null ? "" : terms.Lines.FirstOrDefault(l => l.Id == c.ItemId)?.Name ?? "已移除产品";
        return $"{product} {Labels.GetValueOrDefault(c.Field, c.Field)}：{Value(c.OldValue)} → {Value(c.NewValue)}";
    }
}
