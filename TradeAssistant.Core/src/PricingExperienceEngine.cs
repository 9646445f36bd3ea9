using System.Globalization;
using System.Text.RegularExpressions;
namespace TradeAssistant.Core;
public sealed record SupplierPriceCandidate(string Original,decimal? Price,string? Currency,PricingBasis? Basis,decimal? KgEach,UnitTrust WeightTrust,bool PriceAmbiguous,string? PreviousPriceText);
public static class PricingExperienceEngine
{
 public const string AskWeight="请确认本产品的单件重量（千克/件），并注明是净重还是毛重、实测还是估算；如按箱包装，也请提供每箱件数和每箱毛重。\r\nPlease confirm the weight per piece (kg/pc), stating whether it is net or gross and whether it is measured or estimated. If packed in cartons, please also give the pieces per carton and the gross weight per carton.";
 const string Num=@"\d{1,3}(?:,\d{3})+(?:\.\d+)?|\d+(?:\.\d+)?";
 const string Units=@"pcs|pc|pieces?|件|个|只|根|支|sets?|套|pairs?|双|dozens?|doz|打|kgs?|千克|公斤|g|克|tons?|tonnes?|mt|吨|t|meters?|m|米|cartons?|ctns?|箱|bags?|袋|rolls?|卷|pallets?|托|drums?|桶|bundles?|捆";
 const string Piece=@"pcs|pc|pieces?|件|个|只|根|支";
 const RegexOptions Options=RegexOptions.IgnoreCase|RegexOptions.CultureInvariant;
 static readonly TimeSpan Timeout=TimeSpan.FromMilliseconds(200);
 /// <summary>
 /// A price needs a price word, a currency or a "/unit" basis after the number, so "1/PCS" gives a
 /// basis while "0.8kg" alone is no price. "每件12.5元" takes its basis from the front.
 /// </summary>
 static readonly Regex PriceText=new($@"(?:每\s*(?<pu>{Units})\s*)?(?<k>unit\s*price|price|单价|价格|报价|现价|新价|原价|价)?\s*(?:is|为|是)?\s*[:：=]?\s*(?<c1>USD|US\$|CNY|RMB|EUR|GBP|JPY|AED|RUB|人民币|美元|美金|欧元|\$|¥|￥|€)?\s*(?<n>{Num})\s*(?<c2>USD|CNY|RMB|EUR|GBP|JPY|AED|RUB|元|块|人民币|美元|美金|欧元)?(?:\s*(?:/|per\s+|每\s*)\s*(?<per>\d+)?\s*(?<u>{Units})(?![a-z]))?",Options,Timeout);
 /// <summary>Only a weight stated per piece counts, e.g. "每件 0.8kg", "单重约800克", "0.8 kg/pc", "0.8kg each".</summary>
 static readonly Regex WeightText=new($@"(?:(?:每|单)\s*(?:{Piece})\s*(?:净重|毛重|重量|重)?|单重|unit\s*weight|weight\s*(?:per|/)\s*(?:{Piece}|unit))\s*(?:is|为|是)?\s*[:：=]?\s*(?<est>约|大约|大概|approx\.?|approximately|about|around|~|≈)?\s*(?<n>{Num})\s*(?<u>kgs?|千克|公斤|g|克)(?![a-z])|(?<est>约|大约|大概|approx\.?|approximately|about|around|~|≈)?\s*(?<n>{Num})\s*(?<u>kgs?|千克|公斤|g|克)\s*(?:(?:/|per\s+|每\s*)\s*(?:{Piece})(?![a-z])|each\b)",Options,Timeout);
 static decimal N(string t)=>decimal.Parse(t.Replace(",",""),NumberStyles.Number,CultureInfo.InvariantCulture);
 static string Unit(string u)=>u.ToLowerInvariant() switch{"pcs" or "pc" or "piece" or "pieces" or "件" or "个" or "只" or "根" or "支"=>"PCS","set" or "sets" or "套"=>"SET","pair" or "pairs" or "双"=>"PAIR","dozen" or "dozens" or "doz" or "打"=>"DOZEN","kg" or "kgs" or "千克" or "公斤"=>"KG","g" or "克"=>"G","ton" or "tons" or "tonne" or "tonnes" or "mt" or "吨" or "t"=>"TON","m" or "meter" or "meters" or "米"=>"M","carton" or "cartons" or "ctn" or "ctns" or "箱"=>"CARTON","bag" or "bags" or "袋"=>"BAG","roll" or "rolls" or "卷"=>"ROLL","pallet" or "pallets" or "托"=>"PALLET","drum" or "drums" or "桶"=>"DRUM","bundle" or "bundles" or "捆"=>"BUNDLE",var x=>x.ToUpperInvariant()};
 static string? Currency(string c)=>c.Length==0?null:c.ToUpperInvariant() switch{"US$" or "$" or "美元" or "美金"=>"USD","RMB" or "人民币" or "元" or "块" or "¥" or "￥"=>"CNY","€" or "欧元"=>"EUR",var x=>x};
 /// <summary>
 /// Reads one supplier reply. A price marked as old (原价, 之前, old, was …) goes to
 /// PreviousPriceText; an old price or several different current prices make the price ambiguous,
 /// and only a single current price is taken. A per-piece weight in grams is given in kilograms;
 /// "约/左右/approx" marks it estimated, no weight leaves it pending, and differing weights are a
 /// conflict without a value.
 /// </summary>
 public static SupplierPriceCandidate ParseSupplier(string text)
 {
  var prices=PriceText.Matches(text).Cast<Match>().Where(m=>m.Groups["k"].Success||m.Groups["c1"].Success||m.Groups["c2"].Success||m.Groups["u"].Success).Select(m=>(
   Old:m.Groups["k"].Value=="原价"||Regex.IsMatch(text[Math.Max(0,m.Index-12)..m.Index]+m.Groups["k"].Value,@"(?:原价?|原来|旧价?|以前|之前|上次|old|previous|was|before)\s*(?:price|价格?|报价|单价)?\s*[:：]?\s*$",Options,Timeout),
   Text:text[(m.Groups["c1"].Success?m.Groups["c1"].Index:m.Groups["n"].Index)..(m.Index+m.Length)].Trim(),
   Price:N(m.Groups["n"].Value),Currency:Currency(m.Groups["c1"].Success?m.Groups["c1"].Value:m.Groups["c2"].Value),
   Basis:m.Groups["u"].Success?new PricingBasis(Unit(m.Groups["u"].Value),m.Groups["per"].Success?N(m.Groups["per"].Value):1):m.Groups["pu"].Success?new PricingBasis(Unit(m.Groups["pu"].Value)):null)).ToArray();
  var current=prices.Where(p=>!p.Old).DistinctBy(p=>(p.Price,p.Currency,p.Basis)).ToArray();var old=prices.Where(p=>p.Old).Select(p=>p.Text).Distinct().ToArray();
  var chosen=current.Length==1?current[0]:default;
  var weights=WeightText.Matches(text).Cast<Match>().Select(m=>(Kg:m.Groups["u"].Value.ToLowerInvariant() is "g" or "克"?N(m.Groups["n"].Value)/1000:N(m.Groups["n"].Value),
   Estimated:m.Groups["est"].Success||Regex.IsMatch(text[Math.Max(0,m.Index-6)..Math.Min(text.Length,m.Index+m.Length+3)],@"左右|估|estimated|approx",Options,Timeout))).ToArray();
  var kg=weights.Select(w=>w.Kg).Distinct().ToArray();
  return new(text,current.Length==1?chosen.Price:null,current.Length==1?chosen.Currency:null,current.Length==1?chosen.Basis:null,kg.Length==1?kg[0]:null,
   kg.Length==0?UnitTrust.Pending:kg.Length>1?UnitTrust.Conflict:weights.Any(w=>w.Estimated)?UnitTrust.Estimated:UnitTrust.Confirmed,old.Length>0||current.Length>1,old.Length==0?null:string.Join("；",old));
 }
 /// <summary>Null while the shown price, multiplied back out, stays within the allowed difference of the exact amount.</summary>
 public static string? Guard(PricePresentation p,PricingExperience e)=>Math.Abs(p.Difference)<=e.AllowedDifference?null:
  $"显示单价 {p.DisplayPrice} / {p.Per} {p.Unit} 推算金额 {p.DisplayAmount}，与精确金额 {p.ExactAmount} 相差 {p.Difference}，超过允许差额 {e.AllowedDifference}；请增加单价显示小数位或改用更大的计价基数。";
 /// <summary>
 /// Shows a line (quantity in the base unit, equivalent unit price, rounded amount) in the profile's
 /// sales basis: the quantity is converted into the sales unit, the exact price per Per sales units
 /// is rounded to the display digits, and that shown price times the quantity is compared with the
 /// amount.
 /// </summary>
 public static PricePresentation Present(decimal qty,decimal price,decimal amount,UnitProfile profile,UnitRegistry registry,string currency,int digits,RoundingPolicy rounding)
 {
  var e=profile.Experience??new();var basis=profile.Roles.Sales;var c=UnitEngine.Convert(qty,profile.Roles.BaseQuantity,basis.Unit,registry,profile);
  var exact=price*qty/c.Output*basis.Per;var display=decimal.Round(exact,e.DisplayDigits,rounding.Mode);var back=decimal.Round(display*c.Output/basis.Per,digits,rounding.Mode);
  return new(basis.Unit,basis.Per,c.Output,exact,display,amount,back,back-amount,c.Trust,e.Settlement.ToString(),e.Version,e.AllowedDifference);
 }
 public static string Status(UnitTrust trust)=>trust switch{UnitTrust.Confirmed=>"✓ 已确认",UnitTrust.Estimated=>"🟡 预估",UnitTrust.Conflict=>"⚠ 冲突",_=>"○ 待确认"};
 public static void Validate(PricingExperience e)
 { if(e.DisplayDigits is <0 or >12||e.AllowedDifference is <0 or >1||!Enum.IsDefined(e.Settlement)||!Enum.IsDefined(e.Tail)||e.Version!="PUX-1.0")throw new ArgumentException("计价显示规则无效：单价显示0～12位小数，允许差额0～1，结算方式和尾箱规则须明确。"); }
 /// <summary>
 /// A low per-piece price that the currency's digits cannot show, or whose shown value would change
 /// the line amount, is better quoted per 1000 PCS; otherwise null.
 /// </summary>
 public static PricingBasis? Suggest(decimal unitPrice,string unit,int displayDigits,decimal qty,int currencyDigits)
  =>unit=="PCS"&&unitPrice is >0 and <1&&(decimal.Round(unitPrice,currencyDigits)!=unitPrice||decimal.Round(decimal.Round(unitPrice,displayDigits)*qty,currencyDigits)!=decimal.Round(unitPrice*qty,currencyDigits))?new PricingBasis("PCS",1000):null;
}
