/*
 * Immutable contact record whose optional fields default to empty strings.
 */
namespace TradeAssistant.Core;
public sealed record Contact(string Id,string Name,string Position="",string Phone="",string WhatsApp="",string Email="",string Language="",string Notes="");
