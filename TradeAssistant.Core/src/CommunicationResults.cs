/*
 * Result records: a reply prepared from one item version and template version, the next item with
 * a count of others pending, and timeline entries.
 */
namespace TradeAssistant.Core;
public sealed record PreparedReply(string Id,string OrderId,string ItemId,int ItemVersion,string Language,string Style,string Text,string TemplateVersion,string Actor,string Utc);
public sealed record CommunicationNext(CommunicationItem Item,string Conclusion,string Action,int OtherPending);
public sealed record TimelineEntry(string Utc,string Kind,string Text,string Reference);
