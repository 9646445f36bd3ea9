/*
 * Immutable records describing a logistics provider with its transport modes, contacts and dated
 * route history.
 */
namespace TradeAssistant.Core;

/// <summary>
/// Only Role and Language have non-empty defaults.
/// </summary>
public sealed record ProviderContact(string Id, string Name, string Role = "销售", string Phone = "", string WeChat = "", string WhatsApp = "", string Email = "", string Note = "", string Language = "zh");
public sealed record RouteFact(string Origin, string Destination, TransportMode Mode, SeaMode Sea, DateOnly Date, string Source);
/// <summary>
/// Record equality compares the arrays by reference, so providers holding equal contents in
/// separate arrays are unequal.
/// </summary>
public sealed record LogisticsProvider(string Id, int Version, string Name, string City, string Country, string Website, string Note, TransportMode[] Modes, string[] Routes, string[] CargoTypes, ProviderContact[] Contacts, RouteFact[] History, bool Enabled=true, string Actor="", string Utc="", string Engine="LR-1.0");
