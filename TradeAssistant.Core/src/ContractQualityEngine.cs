namespace TradeAssistant.Core;

/// <summary>Original business document registered beside a reviewed order.</summary>
public sealed record OriginalBusinessDocument(
    string Id,
    string OrderId,
    OriginalDocumentKind Kind,
    ContractSource Source,
    string Number,
    DateOnly? Date,
    string PartyId,
    decimal? Amount,
    string? Currency,
    string BaselineId,
    string? OfferId,
    int? OfferVersion,
    Dictionary<string, string?> CandidateFields,
    ContractEvidence[] Attachments,
    string Status,
    string Evidence,
    string Actor,
    string Utc);

/// <summary>Amendment of an original document, moving its order from an old to a new baseline.</summary>
public sealed record AmendmentSnapshot(
    string Id,
    string OrderId,
    string OriginalDocumentId,
    string RevisionId,
    string OldBaselineId,
    string NewBaselineId,
    string Scope,
    DateOnly EffectiveDate,
    string ConfirmationEvidence,
    ReviewedContractModule Module,
    ContractEvidence[] Attachments,
    string Actor,
    string Utc,
    string Version = "AMD-1.0");
