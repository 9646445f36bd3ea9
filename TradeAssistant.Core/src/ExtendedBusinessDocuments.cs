/*
 * Turns an internal document snapshot into customer-facing text, but only for templates whose
 * ContentVersion is one of the two BIZ-OUT versions; other templates get the snapshot back
 * unchanged. Project copies the field map and every product line, renumbers lines, swaps
 * settlement and pricing codes for localized wording, and for the newer version rewrites legal
 * rows and identifier-valued shipment references. It then scans every value the template prints
 * and throws InvalidOperationException if internal wording or identifiers remain. Label and Local
 * supply the matching captions in the template's language.
 */
namespace TradeAssistant.Core;

public static class CustomerDocumentPresentation
{
    public const string Version = "BIZ-OUT-1.0";
    public const string CurrentVersion = "BIZ-OUT-1.1";
    public static bool Applies(DocumentTemplate t) => t.ContentVersion is Version or CurrentVersion;
    /// <summary>
    /// Drops the five pricing keys and removes duplicates, keeping the order in which keys first
    /// appear.
    /// </summary>
    public static string[] ProductFields(IEnumerable<string> fields) => fields.Where(k => k is not ("PRODUCT.PRICING_TOLERANCE" or "PRODUCT.PRICING_UNIT" or "PRODUCT.PRICING_PER" or "PRODUCT.PRICING_QUANTITY" or "PRODUCT.PRICING_PRICE")).Distinct().ToArray();
    /// <summary>
    /// "en" yields only English and "zh" only Chinese; any other language code, such as "fr",
    /// yields "中文 / English".
    /// </summary>
    private static string Local(DocumentTemplate t, string en, string zh) => t.Language == "en" ? en : t.Language == "zh" ? zh : $"{zh} / {en}";

    public static string Label(DocumentField field, DocumentTemplate t)
        => t.ContentVersion == CurrentVersion && field.Key == "SHIPMENT.BASELINE" ? Local(t, "Confirmed transaction reference", "成交文件参考")
         : t.ContentVersion == CurrentVersion && field.Key is ("PRODUCT.SOURCE_LINE" or "PRODUCT.ITEM_ID") ? Local(t, "Order item", "订单产品行") : Local(t, field.English, field.Chinese);

    public static DocumentSnapshot Project(DocumentSnapshot source, DocumentTemplate t, bool draft = true)
    {
        if (!Applies(t)) return source;
        // Each line is copied into a new dictionary so the source snapshot's lines are never
        // written to.
        var lines = source.Lines.Select((old, index) => {
            var m = new Dictionary<string,string>(old);
            if (t.ContentVersion == CurrentVersion)
            {
                // The stored item id is replaced by the line's 1-based position, so the third line
                // prints "3".
                if (m.ContainsKey("PRODUCT.ITEM_ID")) m["PRODUCT.ITEM_ID"] = (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Converts a zero-based source line to one-based ("0" becomes "1"); non-numeric or
                // negative values are left as stored.
                if (m.TryGetValue("PRODUCT.SOURCE_LINE", out var internalLine) && int.TryParse(internalLine, out var sourceLineNumber) && sourceLineNumber >= 0) m["PRODUCT.SOURCE_LINE"] = (sourceLineNumber + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (m.TryGetValue("PRODUCT.SETTLEMENT", out var mode)) m["PRODUCT.SETTLEMENT"] = mode switch { "ConfirmedQuantity" => Local(t, "Based on agreed quantity", "按约定数量结算"), "ActualWeight" => Local(t, "Based on actual confirmed weight", "按实际确认重量结算"), "AgreedPackage" => Local(t, "Based on agreed packaging units", "按约定包装单位结算"), "FixedTotal" => Local(t, "Agreed fixed total amount", "约定固定总金额"), _ => mode };
            // A confirmed pricing status prints as an empty string.
            if (m.TryGetValue("PRODUCT.PRICING_STATUS", out var pricingStatus)) m["PRODUCT.PRICING_STATUS"] = pricingStatus switch { "Confirmed / 已确认" => "", "Estimated / 预估" => Local(t, "Estimated conversion basis; subject to confirmation", "换算依据为预估，待确认"), _ => pricingStatus };
            // Keeps only the text before the first semicolon, so "FOB;note" becomes "FOB".
            if (m.TryGetValue("PRODUCT.PRICE_BASIS", out var priceBasis)) m["PRODUCT.PRICE_BASIS"] = priceBasis.Split(';')[0];
            return m;
        }).ToArray();
        // The field map is copied because a record "with" expression would otherwise share the
        // same dictionary with source.
        var result = source with { Fields = new Dictionary<string,string>(source.Fields), Lines = lines };
        if (t.ContentVersion == CurrentVersion)
        {
            if (result.Fields.TryGetValue("CONTRACT.LEGAL", out var legal))
            {
                // Indexed in parallel with LegalKeys and LegalLabels; the same i selects from all
                // three arrays.
                var labels = new[] { "Application or exclusion of CISG", "Supplementary governing law", "Dispute resolution", "Institution and rules", "Seat of arbitration", "Language of arbitration", "Competent court", "Agreed damages", "Limitation of liability", "Inspection notice period" };
                // Rows shaped "key / label: value" lose both prefixes and get a localized label; a
                // pending value throws when draft is false and otherwise prints a placeholder.
                // Rows matching no key pass through unchanged.
                result.Fields["CONTRACT.LEGAL"] = string.Join("\n", legal.Split('\n').Select(row => { for (var i=0;i<ExtendedDocumentRules.LegalKeys.Length;i++){ var prefix=ExtendedDocumentRules.LegalKeys[i]+" / "; if(row.StartsWith(prefix,StringComparison.Ordinal)){ var printValue=row[prefix.Length..]; var valuePrefix=ExtendedDocumentRules.LegalLabels[i]+": "; if(printValue.StartsWith(valuePrefix,StringComparison.Ordinal)) printValue=printValue[valuePrefix.Length..]; if(printValue=="PENDING / 待确认"){ if(!draft) throw new InvalidOperationException("合同条款尚未确认，请补齐后再生成正式文件。"); printValue=Local(t,"To be agreed before issue","正式出具前须双方确认"); } return Local(t,labels[i],ExtendedDocumentRules.LegalLabels[i])+": "+printValue; } }
                return row;
            }));
            }
            // A GUID in these fields becomes a pointer to the order number, which is empty when
            // ORDER.NUMBER is absent.
            foreach (var field in new[] { "SHIPMENT.BASELINE", "SHIPMENT.REFERENCE" }) if (result.Fields.TryGetValue(field, out var value) && Guid.TryParse(value, out _)) result.Fields[field] = Local(t,"See shipment documents for order ","参见本业务运输单据：")+result.Fields.GetValueOrDefault("ORDER.NUMBER","");
        }
        // Covers only the keys the template prints; the query is lazy and is evaluated separately
        // by each check below.
        var values = t.HeaderFields.Concat(t.FooterFields).Select(k=>result.Fields.GetValueOrDefault(k,"")).Concat(lines.SelectMany(l=>t.ProductFields.Select(k=>l.GetValueOrDefault(k,""))));
        // Unrecognized settlement modes pass through unmapped above, so leftover codes are caught
        // here, case-sensitively, for both versions.
        if (values.Any(v=>System.Text.RegularExpressions.Regex.IsMatch(v,@"\b(?:UNKNOWN|WAITING|NEEDS_RECHECK|INTERNAL_ONLY|ConfirmedQuantity|ActualWeight|AgreedPackage|FixedTotal|Baseline)\b"))) throw new InvalidOperationException("对外文件仍含内部状态用语，请核对产品说明或文件条件后重新预览；历史文件未改变。");
        // The newer version is stricter: case-insensitive, and any 32-digit hex or hyphenated GUID
        // left unreplaced blocks output.
        if (t.ContentVersion == CurrentVersion && values.Any(v=>System.Text.RegularExpressions.Regex.IsMatch(v,@"\b(?:PENDING|UNKNOWN|WAITING|NEEDS_RECHECK|INTERNAL_ONLY|Baseline|Candidate|[a-fA-F0-9]{32}|[a-fA-F0-9]{8}(?:-[a-fA-F0-9]{4}){3}-[a-fA-F0-9]{12})\b",System.Text.RegularExpressions.RegexOptions.IgnoreCase))) throw new InvalidOperationException("对外内容包含未处理的状态或内部标识，请核对具体说明；不会删除或替换原始资料。");
        return result;
    }
}

public sealed record DocumentField(string Key,string Chinese,string English,string Source,string Type="text",string Format="text",bool Required=false,string UnitOrCurrency="",string Access="CUSTOMER_ALLOWED");
public sealed record DocumentTemplate(string TemplateId,DocumentType DocumentType,int Version,string Language,string Status,DateOnly EffectiveFrom,string Title,string[] HeaderFields,string[] ProductFields,string[] FooterFields,string SourceType,string SourceReference,DateOnly VerifiedDate,string ContentVersion,int FontSize=10);
