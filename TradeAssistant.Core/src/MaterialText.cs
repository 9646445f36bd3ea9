/*
 * Builds display text for a business material, where the language code picks the labels and tags.
 * "en" and "zh" give single-language text and any other value gives both. Render validates the
 * rows first, then joins banner, purpose, id and version, and one line per row.
 */
namespace TradeAssistant.Core;

public static class MaterialText
{
    public static string Label(MaterialRow row, string language) =>
        language switch { "en" => row.English, "zh" => row.Chinese, _ => row.Chinese + " / " + row.English };

    /// <summary>
    /// Any confidence value other than the three named cases renders as pending confirmation.
    /// </summary>
    public static string State(MaterialConfidence state, string language) => state switch
    {
        MaterialConfidence.Confirmed => language == "en" ? "[CONFIRMED]" : language == "zh" ? "[已确认]" : "[已确认 / CONFIRMED]",
        MaterialConfidence.Estimated => language == "en" ? "[ESTIMATED]" : language == "zh" ? "[预估 / 临时]" : "[预估 / ESTIMATED]",
        MaterialConfidence.Conflict => language == "en" ? "[CONFLICT - RECHECK]" : language == "zh" ? "[冲突 / 需复核]" : "[冲突 / CONFLICT - RECHECK]",
        _ => language == "en" ? "[PENDING CONFIRMATION]" : language == "zh" ? "[待确认 / 待专业确认]" : "[待确认 / PENDING CONFIRMATION]"
    };

    public static string Banner(BusinessMaterial m) => m.Request.Audience == MaterialAudience.INTERNAL
        ? (m.Request.Language == "en" ? "INTERNAL" : "INTERNAL / 内部资料")
        : (m.Request.Language == "en" ? "REFERENCE / NOT A LEGAL DOCUMENT" : "REFERENCE / 业务询问资料（非正式法律文件）");

    public static string Render(BusinessMaterial m, AudiencePolicy p)
    {
        // No sensitive term list is passed here, so only the policy and built-in patterns apply; a
        // failure throws before any text is built.
        MaterialSafety.Validate(m.Request.Audience, m.Rows, p);
        // Example: a Confirmed row in "en" with English "Weight", value "12" and unit "kg" becomes
        // "[CONFIRMED] Weight: 12 kg"; an empty unit adds no trailing space.
        var body = Banner(m) + "\n" + m.Purpose + "\nMaterial " + m.Id + " / V" + m.Version + "\n" +
            string.Join("\n", m.Rows.Select(r => State(r.Confidence, m.Request.Language) + " " + Label(r, m.Request.Language) + ": " + r.Value + (r.Unit.Length > 0 ? " " + r.Unit : "")));
        // CRLF is collapsed to LF first so existing CRLF pairs are not doubled when every LF
        // becomes the platform newline.
        return body.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
    }
}
