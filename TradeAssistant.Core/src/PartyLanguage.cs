namespace TradeAssistant.Core;

/// <summary>The language policy of an entity or one of its contacts,
/// for communication and for documents.</summary>
public sealed record PartyLanguage(string Entity, string Contact,
    string Communication, string Documents, int Version,
    string Actor, string Utc);
