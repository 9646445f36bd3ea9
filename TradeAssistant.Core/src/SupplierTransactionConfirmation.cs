namespace TradeAssistant.Core;

// SP-1.0 Supplier Transaction Confirmation. The
// confirmation that a supplier transaction happened at Date under
// Evidence. Evidence is the purchase-evidence label carried verbatim;
// Date is the confirmation day.
public sealed record SupplierTransactionConfirmation(
    DateOnly Date, string? Evidence);
