/*
 * Immutable records describing the pricing catalog and exchange rates; PricingCatalog bundles the
 * four definition arrays.
 */
namespace TradeAssistant.Core;
public sealed record CurrencyDefinition(string Code,string Name,int Digits=2);
/// <summary>
/// Display wraps Code in full-width parentheses, so Name "Kilogram" and Code "kg" give
/// "Kilogram（kg）".
/// </summary>
public sealed record UnitDefinition(string Code,string Name,string Dimension,decimal ToBase=1m){public string Display=>Name+"（"+Code+"）";}
public sealed record CostCategory(string Code,string Name);
/// <summary>
/// Display puts Chinese first, then English and Code inside full-width parentheses.
/// </summary>
public sealed record TradeCondition(string Code,string Chinese,string English,string Edition="Incoterms® 2020",string Source="https://iccwbo.org/business-solutions/incoterms-rules/incoterms-2020/"){public string Display=>$"{Chinese}（{English}，{Code}）";}
public sealed record PricingCatalog(CurrencyDefinition[] Currencies,UnitDefinition[] Units,CostCategory[] Categories,TradeCondition[] Terms);
public sealed record ExchangeRate(string From,string To,decimal Rate,DateOnly Date,string Source,bool Manual=true);
