/*
 * Defines the frozen pricing fields for a document line and fills them from a price presentation.
 * It later checks that the stored quantity, per-base and unit price still reproduce the line
 * amount. Apply writes every key that MathValid reads. Numbers are stored in the invariant culture
 * so they parse back the same way.
 */
using System.Globalization;

namespace TradeAssistant.Core;
/// <summary>Structured reproducibility evidence; it carries no authority over mutable pricing inputs.</summary>
public static class PricingDocumentFields
{
    public static DocumentField[] Fields => [
        new("PRODUCT.PRICING_TOLERANCE", "金额核对容差", "Amount tolerance", "Frozen rounding protection", "text", "text", false, "", "CUSTOMER_ALLOWED"),
        new("PRODUCT.PRICE_BASIS", "计价依据", "Price basis", "Frozen pricing units", "text", "text", false, "", "CUSTOMER_ALLOWED"),
        new("PRODUCT.PRICING_UNIT", "计价单位", "Pricing unit", "Frozen pricing units", "text", "text", false, "", "CUSTOMER_ALLOWED"),
        new("PRODUCT.PRICING_PER", "计价基数", "Price per", "Frozen pricing units", "text", "text", false, "", "CUSTOMER_ALLOWED"),
        new("PRODUCT.PRICING_QUANTITY", "计价数量", "Pricing quantity", "Frozen pricing units", "text", "text", false, "", "CUSTOMER_ALLOWED"),
        new("PRODUCT.PRICING_PRICE", "计价单价", "Pricing price", "Frozen pricing units", "text", "text", false, "", "CUSTOMER_ALLOWED"),
        new("PRODUCT.SETTLEMENT", "结算方式", "Settlement", "Frozen settlement rule", "text", "text", false, "", "CUSTOMER_ALLOWED"),
        new("PRODUCT.PRICING_STATUS", "计价可信状态", "Pricing status", "Frozen conversion trust", "text", "text", false, "", "CUSTOMER_ALLOWED")];
    /// <summary>
    /// Formats without trailing zeros or grouping, keeping up to 28 decimals, so 2.50 becomes "2.5"
    /// and reads back through MathValid's parser.
    /// </summary>
    static string N(decimal d)=>d.ToString("0.############################",CultureInfo.InvariantCulture);
    public static void Apply(Dictionary<string,string> line,PricePresentation p,string currency)
    { line["PRODUCT.PRICING_TOLERANCE"]=N(p.AllowedDifference); line["PRODUCT.PRICE_BASIS"]=$"{currency} {N(p.DisplayPrice)} / {N(p.Per)} {p.Unit}; pricing quantity {N(p.Quantity)} {p.Unit}; base quantity and equivalent unit price shown separately"; line["PRODUCT.PRICING_UNIT"]=p.Unit; line["PRODUCT.PRICING_PER"]=N(p.Per); line["PRODUCT.PRICING_QUANTITY"]=N(p.Quantity); line["PRODUCT.PRICING_PRICE"]=N(p.DisplayPrice); line["PRODUCT.SETTLEMENT"]=p.Settlement; line["PRODUCT.PRICING_STATUS"]=p.Trust==UnitTrust.Confirmed ? "Confirmed / 已确认" : "Estimated / 预估"; }
    public static bool MathValid(Dictionary<string,string> l,decimal amount,int digits,MidpointRounding mode)
    {
        // A line without the per-base key carries no frozen pricing to check, so it passes.
        if(!l.ContainsKey("PRODUCT.PRICING_PER")) return true;
        // This default applies only when the line stores no tolerance. A stored tolerance must
        // parse and lie from 0 to 1, or the line fails.
        decimal tolerance=0.01m;
        if(l.ContainsKey("PRODUCT.PRICING_TOLERANCE")&&(!TryRead("PRODUCT.PRICING_TOLERANCE",out tolerance)||tolerance<0||tolerance>1)) return false;
        // Per, quantity and price must parse and be positive. Example: quantity 250, per 100 and
        // price 12.40 give 31.00 after rounding. An amount of 31.005 passes under the 0.01
        // default, but 31.02 fails.
        return TryRead("PRODUCT.PRICING_PER",out var per)&&per>0&&TryRead("PRODUCT.PRICING_QUANTITY",out var quantity)&&quantity>0&&TryRead("PRODUCT.PRICING_PRICE",out var price)&&price>0&&Math.Abs(decimal.Round(quantity/per*price,digits,mode)-amount)<=tolerance;
        bool TryRead(string k,out decimal v)=>decimal.TryParse(l.GetValueOrDefault(k),NumberStyles.Number,CultureInfo.InvariantCulture,out v);
    }
}
