/*
 * Holds a contract's terms as an immutable record. Its collections start empty and its text fields
 * start as empty strings, so a default instance has no null members.
 */
namespace TradeAssistant.Core;

public sealed record ContractDetails
{
    public Dictionary<string, LegalChoice> Choices { get; init; } = [];
    /// <summary>
    /// Record equality compares arrays and the dictionary by reference, so copies with equal
    /// contents but separate arrays are unequal.
    /// </summary>
    public ModuleReference[] Modules { get; init; } = [];
    public PaymentPart[] Payments { get; init; } = [];
    public string BankCharges { get; init; } = "";
    public string QualityBasis { get; init; } = "";
    public string Inspector { get; init; } = "";
    public string InspectionWhen { get; init; } = "";
    public string InspectionWhere { get; init; } = "";
    public string NoticeMethod { get; init; } = "";
    public string Evidence { get; init; } = "";
    public string RequiredDocuments { get; init; } = "";
    public string Marks { get; init; } = "";
    public string SpecialConditions { get; init; } = "";
    public string ReviewReference { get; init; } = "";
    public bool TextReviewed { get; init; }
}
