/*
 * Models a shipment as an immutable record and defines the schema that stores its versions, each
 * as a JSON row keyed by id and version. Database triggers abort any update or delete of those
 * rows, so a changed shipment has to be saved as a new version row.
 */
namespace TradeAssistant.Core;
public sealed record ShipmentRecord{
 public string Id{get;init;}="";
 public string OrderId{get;init;}="";
 public string Number{get;init;}="";
 /// <summary>
 /// Forms the primary key together with Id, and a unique index pairs it with Number, so the same
 /// shipment number cannot appear twice with one version.
 /// </summary>
 public int Version{get;init;}
 public string BaselineId{get;init;}="";
 public string CargoId{get;init;}="";
 public ShipmentStatus Status{get;init;}
 public ShipmentPacking[] Packing{get;init;}=[];
 public ShipmentPlan Plan{get;init;}=new();
 /// <summary>
 /// Nullable, unlike Plan, which defaults to a new instance, so readers must check it before use.
 /// </summary>
 public ShipmentActual? Actual{get;init;}
 public DateOnly? DepartedDate{get;init;}
 public string[] DepartureEvidence{get;init;}=[];
 public LogisticsQuote[] Quotes{get;init;}=[];
 public LogisticsCost[] Costs{get;init;}=[];
 public TransportDocument[] TransportDocuments{get;init;}=[];
 public Dictionary<string,string> Origins{get;init;}=new();
 public string Consignee{get;init;}="";
 public string ConsigneeAddress{get;init;}="";
 public string Reason{get;init;}="";
 public string Actor{get;init;}="";
 public string Utc{get;init;}="";
 public string ModelVersion{get;init;}="SHIP-1.0";
 public string LogisticsVersion{get;init;}="LOG-1.0";
}
/// <summary>已下单数、已规范合格数、占用数、已发运数、可发运数、未发运数。</summary>
public sealed record ShipmentBalance(string ProductId,string Unit,decimal Ordered,decimal Qualified,decimal Allocated,decimal Shipped,decimal Available,decimal Remaining);
public static class ShipmentMigration{public static readonly Migration Schema=new(16,"CREATE TABLE shipment_versions(id TEXT NOT NULL,version INTEGER NOT NULL,order_id TEXT NOT NULL REFERENCES orders(id),number TEXT NOT NULL,data_json TEXT NOT NULL,PRIMARY KEY(id,version));\r\nCREATE UNIQUE INDEX shipment_number_version ON shipment_versions(number,version);\r\nCREATE TRIGGER shipment_update BEFORE UPDATE ON shipment_versions BEGIN SELECT RAISE(ABORT,'运输历史不可覆盖'); END;\r\nCREATE TRIGGER shipment_delete BEFORE DELETE ON shipment_versions BEGIN SELECT RAISE(ABORT,'运输历史不可删除'); END;");}
/// <summary>订单已分配与已发运金额。</summary>
public sealed record ShipmentAmount(string Currency,decimal Allocated,decimal Shipped);
