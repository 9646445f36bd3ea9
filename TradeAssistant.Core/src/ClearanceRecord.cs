/*
 * Immutable clearance snapshot linking an order and shipment to products, documents, fulfillment
 * references, agency, checks and event history. Every string, array and Shipment starts non-null,
 * so a bare instance is usable; Agency alone stays null until set. Init-only members mean changes
 * are made by copying with a with-expression.
 */
using System;

namespace TradeAssistant.Core;
public sealed record ClearanceRecord{
    public string Id{get;init;}="";
    public string OrderId{get;init;}="";
    public string ShipmentId{get;init;}="";
    public string Number{get;init;}="";
    public int Version{get;init;}
    public ShipmentRecord Shipment{get;init;}=new();
    public string BaselineId{get;init;}="";
    public string SourceFingerprint{get;init;}="";
    public ClearanceStatus Status{get;init;}
    public bool NeedsRecheck{get;init;}
    public DeclarationProduct[] Products{get;init;}=Array.Empty<DeclarationProduct>();
    public string[] DocumentIds{get;init;}=Array.Empty<string>();
    public BusinessSourceVersion[] FulfillmentReferences{get;init;}
        =Array.Empty<BusinessSourceVersion>();
    public CustomsAgency? Agency{get;init;}
    public RegulatoryCheck[] Checks{get;init;}=Array.Empty<RegulatoryCheck>();
    public ClearanceEvent[] Events{get;init;}=Array.Empty<ClearanceEvent>();
    public string Reason{get;init;}="";
    public string Actor{get;init;}="";
    public string Utc{get;init;}="";
    /// <summary>
    /// A new record carries this model tag unless an initializer sets another.
    /// </summary>
    public string ModelVersion{get;init;}="CUS-1.0";
}
