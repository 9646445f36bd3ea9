/*
 * A positional record whose parameters are all optional; Date stays null and Confirmed stays false
 * unless supplied.
 */
namespace TradeAssistant.Core;

public sealed record InternalDocumentDetails(
    string Purpose = "",
    string Responsible = "",
    string Standard = "",
    string Observations = "",
    string Evidence = "",
    DateOnly? Date = null,
    bool Confirmed = false);
