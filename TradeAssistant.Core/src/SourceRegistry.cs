namespace TradeAssistant.Core;

/// <summary>
/// 公式ソースのレジストリ。
/// すべて版付き・不変。
/// </summary>
public sealed record SourceEntry(
    string Id, int Version, string Institution, string Country, string Purpose,
    string SourceType, string? Url, DateOnly? VerifiedDate, string Note,
    string Actor = "", string Utc = "", string ModelVersion = "SRC-1.0");

/// <summary>認否・根拠の監査記録。</summary>
public sealed record ProfessionalEvidence(
    string Result, string SourceId, int SourceVersion, DateOnly? QueryDate,
    string ConfirmedBy, string Basis, string[] Attachments);

/// <summary>HS判定記録。</summary>
public sealed record HsEvidence(string Code, HsConfirmation Status, string ProductVersionId, ProfessionalEvidence Evidence);
