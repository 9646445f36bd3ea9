/*
 * Holds qualification records with revision, validity dates, status and attachment ids, plus dated
 * notices keyed by qualification id, and one class that answers both enterprise checks with fixed
 * messages.
 */
namespace TradeAssistant.Core;
/// <summary>
/// Dates stay null until known; attachments default to an empty array, so callers need no null
/// check.
/// </summary>
public sealed record Qualification{public string Id{get;init;}="";public int Revision{get;init;}public string Name{get;init;}="";public string Number{get;init;}="";public string Issuer{get;init;}="";public DateOnly? EffectiveDate{get;init;}public DateOnly? ExpiryDate{get;init;}public string Status{get;init;}="待核实";public string Notes{get;init;}="";public string[] AttachmentIds{get;init;}=Array.Empty<string>();}
public sealed record QualificationNotice(string QualificationId,string Message,DateOnly Date);
/// <summary>
/// Both methods ignore their arguments and return completed tasks with constant text.
/// </summary>
public sealed class UnavailableEnterpriseChecks:IEnterpriseQualificationCheck,IOfficialEnterpriseQuery{
    public Task<string> CheckAsync(string productReference,CancellationToken cancellationToken=default)=>Task.FromResult("尚未接入经营/资质检查，不作经营或出口许可判断。");
    public Task<string> QueryAsync(string creditCode,CancellationToken cancellationToken=default)=>Task.FromResult("尚未接入官方查询，请以官方记录为准。");
}
