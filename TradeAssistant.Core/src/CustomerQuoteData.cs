namespace TradeAssistant.Core;

/// <summary>Kundensichtdaten einer Angebotsversion. Interne Aufschluesselung gehoert nicht hier hinein.</summary>
public sealed record CustomerQuoteData(
    string BusinessNumber,
    int Version,
    string Currency,
    string TradeTerm,
    string NamedPlace,
    string TradeEdition,
    DateOnly? ValidUntil,
    CustomerQuoteLine[] Lines,
    decimal Total);
