/*
 * Immutable transfer record set through object initializers; with-expressions yield altered
 * copies, and equality compares every property value.
 */
namespace TradeAssistant.Core;

public sealed record Transfer
{
    public string Id { get; init; } = "";
    public string PlanId { get; init; } = "";
    public string CorrectsId { get; init; }
    public int PlanVersion { get; init; }
    public PaymentPlan PlanSnapshot { get; init; }
    public string? PartId { get; init; } = "";
    public decimal Amount { get; init; }
    public string Currency { get; init; } = "";
    public DateOnly Date { get; init; }
    public string? BankId { get; init; } = "";
    public BankAccount? BankSnapshot { get; init; }
    public decimal BankFee { get; init; }
    public ExchangeRate Rate { get; init; }
    /// <summary>
    /// Record equality compares this array by reference, so transfers with identical attachment
    /// lists differ unless they share one array.
    /// </summary>
    public string[] Attachments { get; init; } = [];
    public string BankReference { get; init; } = "";
    public string Note { get; init; } = "";
    public TransferStatus Status { get; init; }
    public string ConfirmedBy { get; init; } = "";
    public string? ConfirmedUtc { get; init; }
}
