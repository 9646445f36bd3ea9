/*
 * Builds a single catalog of document fields and templates and checks templates and data snapshots
 * against it. The catalog is built once, on first use, by merging a JSON resource with fields and
 * templates from other rule classes. Every key check goes through Field, so a key must be
 * registered before any access rule applies. Internal document types only need registered keys.
 * Every other type also needs each key marked CUSTOMER_ALLOWED.
 */
using System.Linq;

namespace TradeAssistant.Core;

public static class DocumentDictionary
{
    /// <summary>
    /// Lazy with a factory runs Load on first access and shares the result across threads. If Load
    /// throws, the same exception is thrown again on every later access.
    /// </summary>
    private static readonly System.Lazy<DocumentPack> Contents = new(Load);

    public static DocumentPack Pack() => Contents.Value;

    private static DocumentPack Load()
    {
        using var input = typeof(DocumentDictionary).Assembly.GetManifestResourceStream("TradeAssistant.Core.Documents.templates-v1.json")!;
        using var reader = new System.IO.StreamReader(input);
        var baseline = OrderService.Decode<DocumentPack>(reader.ReadToEnd());
        var extended = ExtendedDocumentRules.Pack();
        // Fields are merged from four sources, but templates from only two. A key that appears in
        // more than one source makes every Field lookup of that key throw, because SingleOrDefault
        // rejects more than one match.
        return new(baseline.Fields.Concat(extended.Fields).Concat(CustomsPackageDictionary.Fields).Concat(PricingDocumentFields.Fields).ToArray(),baseline.Templates.Concat(extended.Templates).ToArray());
    }

    /// <summary>
    /// An unregistered key throws ArgumentException, and a duplicated key throws
    /// InvalidOperationException from SingleOrDefault.
    /// </summary>
    public static DocumentField Field(string key) => Pack().Fields.SingleOrDefault(f=>f.Key==key)??throw new System.ArgumentException("未登记的文档字段："+key);
    /// <summary>
    /// Stops at the first key that is unregistered or not CUSTOMER_ALLOWED, so later keys are not
    /// checked.
    /// </summary>
    public static void CustomerSafe(System.Collections.Generic.IEnumerable<string> keys) { foreach(var key in keys) if(Field(key).Access!="CUSTOMER_ALLOWED") throw new System.InvalidOperationException("禁止内部字段进入客户文件："+key); }

    public static void ValidateTemplate(DocumentTemplate t)
    {
        // Version must be at least 1, status must be ACTIVE or RETIRED, and font size must be 8 to
        // 14 inclusive. "en" and "zh-en" are always accepted. "zh" is accepted only for Contract,
        // CustomsPreparation or a type that ContractBusinessService.Managed accepts, and any other
        // language fails.
        if(!System.Enum.IsDefined(t.DocumentType)||t.Version<1||string.IsNullOrWhiteSpace(t.TemplateId)||(t.Language is not("en"or"zh-en")&&(t.DocumentType is not(DocumentType.Contract or DocumentType.CustomsPreparation)&&!ContractBusinessService.Managed(t.DocumentType)||t.Language!="zh"))||t.Status is not("ACTIVE"or"RETIRED")||t.FontSize<8||t.FontSize>14||string.IsNullOrWhiteSpace(t.SourceReference)||string.IsNullOrWhiteSpace(t.ContentVersion)||t.VerifiedDate==default) throw new System.ArgumentException("模板元数据不完整。");
        var keys=t.HeaderFields.Concat(t.ProductFields).Concat(t.FooterFields).ToArray();
        if(ExtendedDocumentRules.Internal(t.DocumentType)) foreach(var key in keys) Field(key); else CustomerSafe(keys);
        // A key may appear only once across all three zones. PRODUCT.* keys belong only in the
        // product zone, so PRODUCT.NAME in a header fails.
        if(keys.Distinct().Count()!=keys.Length||t.ProductFields.Any(k=>!k.StartsWith("PRODUCT."))||t.HeaderFields.Concat(t.FooterFields).Any(k=>k.StartsWith("PRODUCT.")))throw new System.ArgumentException("模板字段重复或区域不正确。");
        // For types other than Quotation and PI, the required keys grow with the type. Nine base
        // keys apply to every such type. Contract and CI add pricing keys, Contract adds clause
        // keys plus "CLAUSE."+Id for each non-optional seed module, CI and PL add shipment keys,
        // and PL adds packing keys. The INTERNAL title marker is checked only on this path.
        if(t.DocumentType is not(DocumentType.Quotation or DocumentType.PI)){var required=new System.Collections.Generic.List<string>{"DOCUMENT.NUMBER","DOCUMENT.DATE","SELLER.NAME","SELLER.ADDRESS","BUYER.NAME","BUYER.ADDRESS","PRODUCT.NAME","PRODUCT.QUANTITY","PRODUCT.UNIT"};if(t.DocumentType is DocumentType.Contract or DocumentType.CI)required.AddRange(new[]{"PRODUCT.PRICE","PRODUCT.AMOUNT","QUOTE.TOTAL","QUOTE.CURRENCY","TRADE.TERM"});if(t.DocumentType==DocumentType.Contract)required.AddRange(new[]{"CONTRACT.LEGAL","CONTRACT.QUALITY","CONTRACT.INSPECTION","PAYMENT.SCHEDULE","BANK.ACCOUNT"}.Concat(ExtendedDocumentRules.SeedModules().Where(m=>!m.Optional).Select(m=>"CLAUSE."+m.Id)));if(t.DocumentType is DocumentType.CI or DocumentType.PL)required.AddRange(new[]{"SHIPMENT.REFERENCE","SHIPMENT.BASELINE","SHIPMENT.CONSIGNEE","SHIPMENT.ADDRESS"});if(t.DocumentType==DocumentType.PL)required.AddRange(new[]{"PACKING.PACKAGES","PACKING.TOTALS"});if(required.Any(k=>!keys.Contains(k)))throw new System.ArgumentException("模板不可删除核心交易或条款字段。");if(ExtendedDocumentRules.Internal(t.DocumentType)&&!t.Title.Contains("INTERNAL / 内部文件"))throw new System.ArgumentException("内部文件必须明确标记INTERNAL / 内部文件。");}
        // Quotation and PI must carry every required customer-allowed field except ORDER.NUMBER.
        // BANK.* fields are required on PI only.
        if(t.DocumentType is DocumentType.Quotation or DocumentType.PI)foreach(var f in Pack().Fields.Where(f=>f.Required&&f.Access=="CUSTOMER_ALLOWED"&&f.Key!="ORDER.NUMBER"&&(t.DocumentType==DocumentType.PI||!f.Key.StartsWith("BANK."))))if(!keys.Contains(f.Key))throw new System.ArgumentException("模板不能省略关键字段："+f.Chinese);
    }
    /// <summary>
    /// Checks the keys of the header fields and of every line. When type is left out it defaults to
    /// Quotation, so the customer access rule applies.
    /// </summary>
    public static void ValidateSnapshot(DocumentSnapshot s,DocumentType type=DocumentType.Quotation){if(ExtendedDocumentRules.Internal(type)){foreach(var key in s.Fields.Keys.Concat(s.Lines.SelectMany(l=>l.Keys)))Field(key);return;}CustomerSafe(s.Fields.Keys);foreach(var l in s.Lines)CustomerSafe(l.Keys);}
}
