/*
 * Defines records for legal choices, contract modules and payment parts, plus static rules that
 * sort document types and load seed data. Both loaders read an embedded JSON resource from this
 * assembly and hand the text to OrderService.Decode.
 */
namespace TradeAssistant.Core;
public sealed record LegalChoice(string Value="",LegalChoiceState State=LegalChoiceState.Pending,string Evidence="");
public sealed record ContractModule(string Id,int Version,string Chinese,string English,string ChineseText,string EnglishText,bool Optional,string SourceReference,DateOnly VerifiedDate,string ContentVersion);
public sealed record ModuleReference(string Id,int Version);
public sealed record PaymentPart(string Name,decimal Percent,decimal Amount,string Trigger);
public static class ExtendedDocumentRules{
    public const string ModuleVersion="GC-1.0";
    /// <summary>
    /// LegalKeys and LegalLabels are parallel arrays: the label at each index belongs to the key at
    /// that index, so both must keep the same order and length.
    /// </summary>
    public static readonly string[] LegalKeys={"CISG","SupplementalLaw","DisputeMethod","InstitutionRules","ArbitrationSeat","ArbitrationLanguage","Court","Damages","LiabilityCap","NoticePeriod"};
    public static readonly string[] LegalLabels={"CISG适用或排除","补充适用法律","仲裁或诉讼","仲裁机构及规则","仲裁地","仲裁语言","管辖法院","违约金约定（无固定比例也需确认）","责任上限（未约定也需确认）","验货异议期限"};
    public static bool Internal(DocumentType t)=>t is DocumentType.CostSheet or DocumentType.PurchaseProduction or DocumentType.InspectionRecord or DocumentType.CustomsPreparation;
    public static bool Bank(DocumentType t)=>t is DocumentType.CI or DocumentType.PL;
    /// <summary>
    /// If the resource name is absent, the stream is null and the StreamReader constructor throws.
    /// </summary>
    public static ContractModule[] SeedModules(){using var s=typeof(ExtendedDocumentRules).Assembly.GetManifestResourceStream("TradeAssistant.Core.Documents.contract-modules-v1.json")!;using var r=new StreamReader(s);return OrderService.Decode<ContractModule[]>(r.ReadToEnd())!;}
    public static DocumentPack Pack(){using var s=typeof(ExtendedDocumentRules).Assembly.GetManifestResourceStream("TradeAssistant.Core.Documents.templates-v2.json")!;using var r=new StreamReader(s);return OrderService.Decode<DocumentPack>(r.ReadToEnd())!;}
}
