namespace TradeAssistant.Core;
/// <summary>
/// The company's own master data, stored as JSON in enterprise_profiles and frozen into baselines and snapshots.
/// BusinessTerm is one of "未知", "长期" or "截止日期"; TermEnd is kept only with "截止日期".
/// </summary>
public sealed record EnterpriseProfile{public string ChineseName{get;init;}="";public string EnglishName{get;init;}="";public string CreditCode{get;init;}="";public string LegalRepresentative{get;init;}="";public string Phone{get;init;}="";public string Email{get;init;}="";public string Website{get;init;}="";public string RegisteredAddress{get;init;}="";public string EnglishAddress{get;init;}="";public string BusinessScope{get;init;}="";public string Notes{get;init;}="";public string BusinessTerm{get;init;}="未知";public DateOnly? EstablishedDate{get;init;}public DateOnly? TermEnd{get;init;}public string? LogoAttachmentId{get;init;}public string? LicenseAttachmentId{get;init;}}
public sealed record EnterpriseRecord(EnterpriseProfile Data,int Revision,string VersionId);
public sealed record AttachmentInfo(string Id,string OriginalName,string RelativePath,string Sha256,long Size,string Purpose,string CreatedUtc,string CreatedBy);
