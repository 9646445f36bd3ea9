/*
 * Immutable records that snapshot a confirmed, versioned deal with its parties, bank and terms,
 * and pair that snapshot with a status.
 */
namespace TradeAssistant.Core;

/// <summary>
/// Record equality compares Logo by array reference, so two baselines with identical logo bytes in
/// separate arrays are unequal.
/// </summary>
public sealed record DealBaseline(string Id, string OrderId, int Version, string SourceQuoteId, string FromRevisionId,
    string CreatedBy, string CreatedUtc, string ConfirmationReference, string ConfirmedUtc, EnterpriseProfile Seller,
    MasterRecord Buyer, byte[] Logo, BankAccount Bank, DealTerms Terms, string ModelVersion = "BASE-1.0", int CurrencyDigits = 2);

public sealed record BaselineView(DealBaseline Data, BaselineStatus Status);
