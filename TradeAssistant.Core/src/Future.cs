/*
 * Immutable records hold a versioned future requirement tied to an order, and a view that pairs it
 * with a category, a status and a blocking flag.
 */
namespace TradeAssistant.Core;
/// <summary>
/// The trailing optional fields default to false or null, so callers may leave them out.
/// </summary>
public sealed record FutureRequirement(string Id, string OrderId, int Version, FutureDefinition Definition, string ScopeId, string Origin, string Reason, FutureState State, string Existing, string Evidence, ContractEvidence[] Attachments, string Actor, string Utc, string Fingerprint, bool NeedsRecheck=false, string CommunicationId=null, string SourceId=null, int? SourceVersion=null, DateOnly? VerifiedDate=null, string[] RelatedMessages=null);
public sealed record FutureView(FutureRequirement Requirement, string Category, string Status, string Existing, bool Blocking);
