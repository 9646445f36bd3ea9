namespace TradeAssistant.Core;

/// <summary>Versionierte Angebotsergebnis-Identitaet gebunden an Kundensicht, Kalkulation und Order-Fingerprint.</summary>
public sealed record QuoteVersion(string Id, string OrderId, int Version, string CostSheetId, CustomerQuoteData Customer, CalculationSnapshot Internal, string OrderFingerprint, string CreatedUtc, string CreatedBy);
