namespace TradeAssistant.Core;
public sealed class SupplierCatalogService(AppSession s)
{
 public CatalogSelection[] Selections(string order)=>throw new NotImplementedException();
 public SupplierCatalogVersion[] History(string catalogId)=>throw new NotImplementedException();
 public CatalogSelection Select(string order,string itemId,string catalogId,int version)=>throw new NotImplementedException();
}
