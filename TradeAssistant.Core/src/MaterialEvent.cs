namespace TradeAssistant.Core;

/// <summary>An evidential fact about a material.</summary>
public sealed record MaterialEvent(string Id, string MaterialId,
    string Kind, string Utc, string Actor, string Recipient = "",
    string Contact = "", string Reference = "");
