/*
 * Checks material rows against an audience policy before they are shown, throwing on the first row
 * that breaks a rule. Every row must map to a policy field that permits the audience. Internal
 * audiences stop there. Every other audience also gets field-name checks, a fixed content pattern
 * scan and an optional caller-supplied term list.
 */
using System.Text.RegularExpressions;

namespace TradeAssistant.Core;

public static class MaterialSafety
{
    public static void Validate(MaterialAudience audience, MaterialRow[] rows,
        AudiencePolicy policy, IEnumerable<string>? sensitive = null)
    {
        // Rejects an undefined audience, more than 3000 rows, or duplicate row keys before any row
        // is examined.
        if (!Enum.IsDefined(audience) || rows.Length > 3000 ||
            rows.Select(r => r.Key).Distinct().Count() != rows.Length)
            throw new ArgumentException("资料对象、字段数量或行标识异常。");

        foreach (var row in rows)
        {
            // SingleOrDefault throws if the policy lists two fields with the same Id; an unknown
            // field yields null and fails the next check.
            var field = policy.Fields.SingleOrDefault(f => f.Id == row.Field);
            if (field == null || !field.Allowed.Contains(audience) || !Enum.IsDefined(row.Confidence) ||
                row.Value.Length > 20000) throw new InvalidOperationException("资料字段未获对象授权：" + row.Field);
            // Internal audiences pass after the authorization and length checks only.
            if (audience == MaterialAudience.INTERNAL) continue;
            if (field.InternalOnly || row.Field.StartsWith("internal.", StringComparison.OrdinalIgnoreCase) ||
                Regex.IsMatch(row.Field, "(?i)(cost|profit|supplier|bank|purchase)"))
                throw new InvalidOperationException("外部资料禁止内部字段：" + row.Field);
            // Label and value are joined so one scan covers all three strings.
            var text = row.Chinese + " " + row.English + " " + row.Value;
            if (Regex.IsMatch(text, @"(?i)(INTERNAL[_ ]ONLY|internal\s+(cost|margin|note|remark|price)|采购价|采购成本|内部成本|内部利润|供应商联系方式|利润|purchase\s*(price|cost)|profit|supplier\s*(name|contact|price)|bank\s*account|account\s*number|SWIFT|银行账号)"))
                throw new InvalidOperationException("敏感内容扫描阻断字段：" + row.Field + " / " + row.Chinese);
            // Terms shorter than two characters are ignored so a single character cannot block
            // every row; matching is a case-insensitive substring test.
            if (sensitive != null && sensitive.Any(v => v.Length >= 2 && text.Contains(v, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("字段可能含其他供应商或银行敏感信息：" + row.Chinese);
        }
    }
}
