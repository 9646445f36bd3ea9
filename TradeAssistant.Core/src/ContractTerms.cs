/*
 * Immutable records for procurement contract terms, attachment evidence, reviewed contract modules
 * and per-field check results, holding data only and enforcing no rules themselves.
 */
namespace TradeAssistant.Core;

public sealed record ProcurementTerms
{
    public DateOnly? DeliveryDate { get; init; }
    /// <summary>
    /// Text terms default to empty strings rather than null.
    /// </summary>
    public string DeliveryPlace { get; init; } = "";
    public string Inspection { get; init; } = "";
    public string TaxInvoice { get; init; } = "";
    public string Payment { get; init; } = "";
    public string Documents { get; init; } = "";
    public string Packing { get; init; } = "";
    public string Quality { get; init; } = "";
    /// <summary>
    /// Arrays default to empty, not null.
    /// </summary>
    public string[] SampleIds { get; init; } = [];
    public ContractEvidence[] Attachments { get; init; } = [];
    /// <summary>
    /// Unlike the other text terms, this one is nullable.
    /// </summary>
    public string? ReviewedModuleId { get; init; }
    public string ConfirmationEvidence { get; init; } = "";
}

public sealed record ContractEvidence(string AttachmentId, string Name, string Sha256);

public sealed record ReviewedContractModule(
    string Id, int Version, string Name, string Chinese, string English,
    string SourceReference, DateOnly VerifiedDate, string ReviewEvidence,
    string Actor, string Utc);

/// <summary>
/// Each check compares a Sales value with a Purchase value for one Field under a ContractCoverage
/// rule.
/// </summary>
public sealed record ContractCheck(
    string Field, ContractCoverage Rule, string Sales, string Purchase,
    bool Passed, string Action);
