/*
 * Converts quantities between registered units and validates the unit data that conversion relies
 * on. Each unit carries a factor to a base unit within its dimension, so units of the same
 * dimension convert directly. Units of different dimensions convert only through a product
 * profile's relations, which join dimensions into a forest. Convert validates the registry and any
 * profile first, then searches that forest for a path. Round and SettlementDescription are
 * separate helpers that produce an audit trace and readable settlement lines.
 */
using System.Text.Json.Serialization;
namespace TradeAssistant.Core;
public static class UnitEngine
{
    /// <summary>
    /// Appended to every conversion note so the result shows which rule set produced it.
    /// </summary>
    public const string Version="UOM-1.0";
    /// <summary>
    /// Returns an empty string when there are no precision profiles; otherwise returns one line per
    /// profile, joined by newlines. The checks run in order: agreed package, fixed total, the
    /// actual-weight flag, then fixed amount. Single throws unless exactly one line has the
    /// profile's item id.
    /// </summary>
    public static string SettlementDescription(DealTerms terms)
    {
        return terms.Precision is null?"":string.Join("\n",terms.Precision.Profiles.Select(p=>
        { var l=terms.Lines.Single(l=>l.Id==p.ItemId);var price=p.SettlementPrice?.ToString(System.Globalization.CultureInfo.InvariantCulture);
          return p.Experience?.Settlement==SettlementMode.AgreedPackage?$"{l.EnglishName}: Settlement {terms.Currency} {price} / {p.Roles.Settlement.Per.ToString(System.Globalization.CultureInfo.InvariantCulture)} {p.Roles.Settlement.Unit}; partial package rule: {p.Experience.Tail}. Actual billable quantity requires confirmation.":
                 p.Experience?.Settlement==SettlementMode.FixedTotal?$"{l.EnglishName}: Fixed total amount; each shipment amount requires an agreed allocation.":
                 p.ActualWeightSettlement?$"{l.EnglishName}: Settlement by confirmed actual net weight, {terms.Currency} {price} / {p.Roles.Settlement.Per.ToString(System.Globalization.CultureInfo.InvariantCulture)} {p.Roles.Settlement.Unit}; actual amount requires confirmation.":$"{l.EnglishName}: Fixed agreed amount; actual weight changes do not change the sales amount.";}));
    }
    /// <summary>
    /// Factors are relative to the dimension's base unit, so G (0.001) and TON (1000) convert
    /// through KG. Packaging dimensions such as carton and pallet each have one unit, so they reach
    /// other units only through profile relations.
    /// </summary>
    public static UnitRegistry Seed()=>new(1,[
        new("PCS","件","Piece","count"),new("100PCS","百件","100 Pieces","count",100),new("1000PCS","千件","1000 Pieces","count",1000),new("DOZEN","打","Dozen","count",12),
        new("SET","套","Set","set"),new("PAIR","双","Pair","pair"),new("KG","千克","Kilogram","weight"),new("G","克","Gram","weight",0.001m),new("TON","吨","Tonne","weight",1000),
        new("M","米","Metre","length"),new("CM","厘米","Centimetre","length",0.01m),new("MM","毫米","Millimetre","length",0.001m),
        new("M²","平方米","Square metre","area"),new("M³","立方米","Cubic metre","volume"),new("L","升","Litre","volume",0.001m),
        new("BAG","袋","Bag","bag"),new("CARTON","箱","Carton","carton"),new("PALLET","托盘","Pallet","pallet"),new("BUNDLE","捆","Bundle","bundle"),new("ROLL","卷","Roll","roll"),new("DRUM","桶","Drum","drum")]);
    public static void Validate(UnitRegistry registry)
    {
        // Codes must be unique ignoring case, yet the Unit lookup below matches case-sensitively,
        // so "kg" is reported as unregistered.
        if(registry.Version<1||registry.Units.Length<1||registry.Units.Length>1000||registry.Units.Select(u=>u.Code).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=registry.Units.Length)throw new ArgumentException("单位库版本或标识冲突。");
        // A positive factor is required because Convert divides by it.
        foreach(var u in registry.Units)if(string.IsNullOrWhiteSpace(u.Code)||u.Code.Length>40||string.IsNullOrWhiteSpace(u.Chinese)||string.IsNullOrWhiteSpace(u.English)||string.IsNullOrWhiteSpace(u.Dimension)||u.Factor<=0)throw new ArgumentException("单位名称、维度和固定系数必须完整且为正数。");
    }
    public static RegisteredUnit Unit(UnitRegistry registry,string code)=>registry.Units.SingleOrDefault(u=>u.Code==code)??throw new ArgumentException("单位未登记："+code);
    public static void Validate(UnitRegistry registry,UnitProfile p)
    {
        Validate(registry);var r=p.Roles;
        if(p.Experience is {} experience)
        {
            PricingExperienceEngine.Validate(experience);
            // The two comparisons bind left to right, so this rejects a profile unless
            // ActualWeight mode and the ActualWeightSettlement flag are both set or both unset.
            if(experience.Settlement==SettlementMode.ActualWeight!=p.ActualWeightSettlement)throw new ArgumentException("结算方式和实际重量约定不一致。");
            if(experience.Settlement==SettlementMode.AgreedPackage&&(p.SettlementPrice??0)<=0)throw new ArgumentException("按包/箱结算需要明确结算单价。");
        }
        foreach(var code in new[]{r.BaseQuantity,r.Purchase.Unit,r.Sales.Unit,r.Settlement.Unit,r.Packaging,r.Weight,r.Volume,r.Logistics})Unit(registry,code);
        if(new[]{r.Purchase.Per,r.Sales.Per,r.Settlement.Per}.Any(x=>x<=0)||Unit(registry,r.Weight).Dimension!="weight"||Unit(registry,r.Volume).Dimension!="volume")throw new ArgumentException("计价基数需正数，重量和体积角色维度须正确。");
        if(p.ActualWeightSettlement&&(Unit(registry,r.Settlement.Unit).Dimension!="weight"||(p.SettlementPrice??0)<=0))throw new ArgumentException("实际重量结算需明确重量单位及正数结算单价。");
        if(p.Relations.Length>100||p.Relations.Select(x=>x.Id).Distinct().Count()!=p.Relations.Length)throw new ArgumentException("换算关系重复或过多。");
        // Union-find over dimension names, without path compression; Root registers an unseen
        // dimension as its own root.
        var parent=new Dictionary<string,string>();string Root(string s){if(!parent.ContainsKey(s))parent[s]=s;return parent[s]==s?s:Root(parent[s]);}
        foreach(var e in p.Relations){var from=Unit(registry,e.From);var to=Unit(registry,e.To);if(e.Factor<=0||!Enum.IsDefined(e.Trust)||string.IsNullOrWhiteSpace(e.Id)||string.IsNullOrWhiteSpace(e.Source)||e.Date==DateOnly.MinValue||e.ProductId!=p.ProductId||e.ProductVersionId!=p.ProductVersionId||e.VariantId!=p.VariantId||e.PackagingVersionId!=p.PackagingVersionId||(e.Trust==UnitTrust.Confirmed&&string.IsNullOrWhiteSpace(e.ConfirmedBy)))throw new ArgumentException("业务换算必须有正数关系、可信状态、日期、来源及匹配的产品/型号/包装版本。");
            // Rejects same-dimension relations, which fixed factors already cover, and any
            // relation joining dimensions already connected. With KG→CARTON and CARTON→PALLET
            // present, a later KG→PALLET fails, so at most one path exists between any two
            // dimensions.
            if(from.Dimension==to.Dimension||Root(from.Dimension)==Root(to.Dimension))throw new ArgumentException("换算关系形成循环、重复路径或与固定换算冲突。");
            parent[Root(from.Dimension)]=Root(to.Dimension);
        }
    }
    public static UnitConversion Convert(decimal quantity,string from,string to,UnitRegistry registry,UnitProfile? profile=null)
    {
        if(quantity<=0)throw new ArgumentException("换算数量必须大于0。");Validate(registry);if(profile!=null)Validate(registry,profile);
        var a=Unit(registry,from);var b=Unit(registry,to);var edges=profile?.Relations??[];var visited=new HashSet<string>();
        (decimal v,UnitTrust t,List<string> path)? Step(string dimension,decimal value,UnitTrust trust,List<string> path)
        {
            // The visited set stops the depth-first search from returning to a dimension already
            // on the path.
            if(dimension==b.Dimension)return(value,trust,path);if(!visited.Add(dimension))return null;
            foreach(var e in edges)
            {
                var f=Unit(registry,e.From);var g=Unit(registry,e.To);if(f.Dimension!=dimension&&g.Dimension!=dimension)continue;
                var next=f.Dimension==dimension?g:f;if(visited.Contains(next.Dimension))continue;
                // Only Confirmed and Estimated relations are followed; Pending or Conflict
                // relations can leave the search with no path.
                if(e.Trust is UnitTrust.Pending or UnitTrust.Conflict)continue;
                // Value is held in base units of the current dimension, and relations work in both
                // directions (1 From = Factor To). With 1 CARTON = 12 KG, 2 cartons become
                // 2/1*12*1 = 24 base weight units, and Convert's final division by 0.001 then
                // gives 24000 G.
                var result=f.Dimension==dimension?value/f.Factor*e.Factor*g.Factor:value/g.Factor/e.Factor*f.Factor;
                // One Estimated relation on the path makes the whole result Estimated; the ids of
                // the relations used are collected in order.
                var r=Step(next.Dimension,result,trust==UnitTrust.Estimated||e.Trust==UnitTrust.Estimated?UnitTrust.Estimated:UnitTrust.Confirmed,[..path,e.Id]);if(r!=null)return r;
            }
            return null;
        }
        // Starts in base units: 3 DOZEN enters the search as 36 in the count dimension.
        var found=Step(a.Dimension,quantity*a.Factor,UnitTrust.Confirmed,[])??throw new ArgumentException("缺少可靠换算关系，请确认单件重量或包装依据；待确认/冲突不能自动计算。");
        // A very small result can round to zero in decimal, so zero is rejected rather than
        // returned.
        var converted=found.v/b.Factor;if(converted<=0)throw new ArgumentException("换算结果低于decimal可表达精度。");
        return new(quantity,from,converted,to,found.t,found.path.ToArray(),$"{quantity} {from} → {converted} {to}；{Version}");
    }
    /// <summary>
    /// Digits are limited to 0–28, the range decimal.Round accepts. The trace keeps the rounding
    /// difference, e.g. 2.345 at 2 digits with ToEven gives 2.34 and −0.005.
    /// </summary>
    public static RoundingTrace Round(decimal value,int digits,RoundingPolicy policy,string node)
    {
        if(string.IsNullOrWhiteSpace(policy.Version)||!Enum.IsDefined(policy.Mode)||digits<0||digits>28||string.IsNullOrWhiteSpace(node))throw new ArgumentException("舍入规则无效。");
        var rounded=decimal.Round(value,digits,policy.Mode);return new(node,value,rounded,rounded-value,digits,policy.Version);
    }
}
/// <summary>Registered unit: immutable master record.</summary>
public record RegisteredUnit(string Code,string Chinese,string English,string Dimension,decimal Factor=1)
{public string Display=>Chinese+"（"+Code+"）";}
/// <summary>
/// Validate requires Version ≥ 1 and between 1 and 1000 units.
/// </summary>
public record UnitRegistry(int Version,RegisteredUnit[] Units);
