/*
 * Links an order item to the exact catalog version chosen.
 */
namespace TradeAssistant.Core;
public sealed record CatalogSelection(string Id,string OrderId,string ItemId,string CatalogId,int CatalogVersion,string Actor,string Utc);
