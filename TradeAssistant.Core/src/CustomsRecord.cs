/*
 * Defines the record shapes for customs issues and for the sources a customs package links to.
 * Also defines a schema that stores customs records and registry entries as versioned JSON rows
 * that can only be added to, and a fixed template and field catalogue for a customs-preparation
 * document in Chinese, English or both.
 */
using System.Text.Json;
namespace TradeAssistant.Core;
public sealed record CustomsIssue(string Key,EvidenceConfidence Confidence,string Title,string Existing,string Why,string Who,string Ask,string SourceId,string Latest,string Target);
public sealed record CustomsTaxLinks(BusinessSourceVersion Customs,BusinessSourceVersion Shipment,string BaselineId,string[] Documents,HsEvidence[] Codes,BusinessSourceVersion[] ProcurementAndPayments,string[] Evidence,string[] Missing);
/// <summary>
/// The triggers abort every UPDATE or DELETE on both tables, so a change must be inserted as a new
/// version row. The keys reject a repeated id and version pair, and UNIQUE(shipment_id, version)
/// allows one record per shipment per version.
/// </summary>
public static class CustomsMigration{public static readonly Migration Schema=new(17,"""
CREATE TABLE customs_records(id TEXT NOT NULL,version INTEGER NOT NULL,order_id TEXT NOT NULL REFERENCES orders(id),shipment_id TEXT NOT NULL,data_json TEXT NOT NULL,PRIMARY KEY(id,version),UNIQUE(shipment_id,version));
CREATE TRIGGER customs_update BEFORE UPDATE ON customs_records BEGIN SELECT RAISE(ABORT,'报关历史不可覆盖'); END;
CREATE TRIGGER customs_delete BEFORE DELETE ON customs_records BEGIN SELECT RAISE(ABORT,'报关历史不可删除'); END;
CREATE TABLE customs_registry(kind TEXT NOT NULL,id TEXT NOT NULL,version INTEGER NOT NULL,data_json TEXT NOT NULL,PRIMARY KEY(kind,id,version));
CREATE TRIGGER customs_registry_update BEFORE UPDATE ON customs_registry BEGIN SELECT RAISE(ABORT,'来源及代理历史不可覆盖'); END;
CREATE TRIGGER customs_registry_delete BEFORE DELETE ON customs_registry BEGIN SELECT RAISE(ABORT,'来源及代理历史不可删除'); END;
""");}
public sealed record CustomsPackage(DocumentSnapshot Snapshot,DocumentTemplate Template);
public static class CustomsPackageDictionary
{
    /// <summary>
    /// Only "zh", "en" and "zh-en" pass the check; any other value, null included, throws. The
    /// language is appended to the template id, so "en" yields "customs-preparation-en". Only "en"
    /// gets the English title, while "zh-en" takes the Chinese one.
    /// </summary>
    public static DocumentTemplate Template(string language)=>language is "zh" or "en" or "zh-en"?
        new("customs-preparation-"+language,DocumentType.CustomsPreparation,1,language,"ACTIVE",new(2026,9,20),language=="en"?"CUSTOMS PREPARATION / NOT A DECLARATION":"给报关人员的资料 / 待专业确认",["DOCUMENT.NUMBER","DOCUMENT.DATE","SELLER.NAME","SELLER.ADDRESS","BUYER.NAME","BUYER.ADDRESS","CUSTOMS.REFERENCE","CUSTOMS.STATUS","SHIPMENT.REFERENCE","CUSTOMS.TRANSPORT","TRADE.TERM"],["PRODUCT.NAME","PRODUCT.MODEL","PRODUCT.SPECIFICATION","PRODUCT.DECLARATION","PRODUCT.QUANTITY","PRODUCT.UNIT","PRODUCT.PRICE","PRODUCT.AMOUNT"],["QUOTE.CURRENCY","QUOTE.TOTAL","PACKING.PACKAGES","PACKING.TOTALS","CUSTOMS.EVIDENCE"],"System","Shipment / frozen Baseline / user-recorded professional evidence",new(2026,9,20),"CUS-PACK-1.0",10):
        throw new ArgumentException("不支持的资料语言。");
    /// <summary>
    /// Each of these five keys also appears in one of the key lists of the template returned by
    /// Template.
    /// </summary>
    public static readonly DocumentField[]Fields=[new("CUSTOMS.STATUS","资料状态","Preparation status","customs","text","text",false,"","CUSTOMER_ALLOWED"),new("CUSTOMS.EVIDENCE","来源与待确认清单","Sources and pending checks","customs","text","text",false,"","CUSTOMER_ALLOWED"),new("PRODUCT.DECLARATION","申报资料 / 待专业确认","Declaration details / professional review required","customs","text","text",false,"","CUSTOMER_ALLOWED"),new("CUSTOMS.TRANSPORT","运输方式","Transport mode","customs","text","text",false,"","CUSTOMER_ALLOWED"),new("CUSTOMS.REFERENCE","报关资料版本","Customs preparation reference","customs","text","text",false,"","CUSTOMER_ALLOWED")];
}
