/*
 * Holds one supplier's packaging details for an item on an order as an immutable record: counts
 * per bag and case, case size and weight, pallet layout, handling flags, and evidence and
 * provenance fields. Nullable values keep "not given" apart from zero or false.
 */
namespace TradeAssistant.Core;
public sealed record PackagingConfirmation
{
public string Id{get;init;}="";
public int Version{get;init;}
public string OrderId{get;init;}="";
public string ItemId{get;init;}="";
public string SupplierId{get;init;}="";
public decimal? PerBag{get;init;}
public decimal? PerCase{get;init;}
public string Type{get;init;}="Carton";
public decimal? Length{get;init;}
public decimal? Width{get;init;}
public decimal? Height{get;init;}
public string DimensionUnit{get;init;}="cm";
public decimal? Net{get;init;}
public decimal? Gross{get;init;}
public string WeightUnit{get;init;}="KG";
/// <summary>
/// Null means unknown, which differs from false. The same holds for every bool? below.
/// </summary>
public bool? Palletized{get;init;}
public decimal? PalletLength{get;init;}
public decimal? PalletWidth{get;init;}
public decimal? LoadedHeight{get;init;}
public decimal? CasesPerPallet{get;init;}
public decimal? PalletGross{get;init;}
public bool? Stackable{get;init;}
public int? MaxLayers{get;init;}
public bool? Sideways{get;init;}
public bool? Inverted{get;init;}
public bool? Wooden{get;init;}
public PackingEvidence State{get;init;}
public string Source{get;init;}="";
public DateOnly Date{get;init;}
/// <summary>
/// Defaults to an empty array rather than null. Record equality compares this array by reference,
/// not by its contents.
/// </summary>
public string[] Attachments{get;init;}=Array.Empty<string>();
public string Scope{get;init;}="";
public string Actor{get;init;}="";
/// <summary>
/// Kept as a plain string and not parsed here.
/// </summary>
public string Utc{get;init;}="";
public string Engine{get;init;}="PC-1.0";
}
