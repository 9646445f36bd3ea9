/*
 * Immutable sealed records for a customs declaration: product lines with pricing, origin and HS
 * evidence, regulatory checks with their status, and customs contacts.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TradeAssistant.Core;
/// <summary>
/// Amount is supplied by the caller rather than computed from Quantity and UnitPrice, and
/// Confidence defaults to Unverified; record equality compares Attributes by reference.
/// </summary>
public sealed record DeclarationProduct(string LineId,string ProductVersionId,string ChineseName,string EnglishName,string Model,string Specification,string Material,string Usage,string Brand,decimal Quantity,string Unit,decimal UnitPrice,decimal Amount,string Currency,string Origin,string StatutoryUnit,decimal? StatutoryQuantity,HsEvidence Hs,Dictionary<string,string> Attributes,EvidenceConfidence Confidence=EvidenceConfidence.Unverified);
/// <summary>
/// Critical defaults to false when omitted.
/// </summary>
public sealed record RegulatoryCheck(string Id,string Kind,string Country,string Question,RegulatoryCheckStatus Status,ProfessionalEvidence Evidence,bool Critical=false);
public sealed record CustomsContact(string Name,string Phone,string Wechat,string Email,string Note="");
