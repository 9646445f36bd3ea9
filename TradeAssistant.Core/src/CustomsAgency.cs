/*
 * Immutable versioned agency record with contacts; Enabled is true unless passed.
 */
namespace TradeAssistant.Core;
public sealed record CustomsAgency(string Id,int Version,string Name,
    CustomsContact[] Contacts,string Ports,string Note,bool Enabled=true);
