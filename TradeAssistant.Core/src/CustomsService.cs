/*
 * Keeps an append-only, versioned customs-preparation record for each shipment, built from the
 * shipment's actual or planned cargo and the order's trade baseline, and turns a chosen version
 * into a document package or a list of tax-refund links. Most edits go through Change, which takes
 * app.Gate, checks that the order is still open, rereads the latest version inside a database
 * write, compares the caller's version number and then calls Save. Save inserts the next version,
 * audits it and syncs the order. A SHA-256 fingerprint of the source shipment fields, together
 * with the current baseline id, lets Stale and SourceChanged detect cargo or deal changes, so that
 * Reconcile can rebuild the products.
 */
namespace TradeAssistant.Core;
public sealed partial class CustomsService{private AppSession app;public CustomsService(AppSession session)=>app=session;private static string Hash<T>(T value)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(OrderService.Json(value))));private static string Now=>DateTime.UtcNow.ToString("O");private static DateOnly Today=>DateOnly.FromDateTime(DateTime.Today);
/// <summary>
/// Returns every stored version of one record, oldest first; an unknown id yields an empty array
/// rather than an error. When Change or Get calls this under the same lock, the nested lock does
/// not block, because a C# lock is reentrant on the same thread.
/// </summary>
public ClearanceRecord[] History(string id){lock(app.Gate){app.Auth.Require(Permission.ReadEnterprise);return app.Db.Query("SELECT data_json FROM customs_records WHERE id=$i ORDER BY version",r=>OrderService.Decode<ClearanceRecord>(r.GetString(0)),("$i",id)).ToArray();}}
/// <summary>
/// The latest version is the last element because History sorts by version; the ReadEnterprise
/// check and the lock happen inside History.
/// </summary>
public ClearanceRecord Get(string id)=>History(id).LastOrDefault()??throw new ArgumentException("报关档案不存在。");
/// <summary>
/// Rows for all records of the order come back sorted by version, and grouping keeps that order
/// within each group, so g.Last() is each record's newest version; versions 1, 2 and 3 of A plus
/// version 1 of B yield A v3 and B v1.
/// </summary>
public ClearanceRecord[] List(string order){lock(app.Gate){app.Auth.Require(Permission.ReadEnterprise);return app.Db.Query("SELECT data_json FROM customs_records WHERE order_id=$o ORDER BY version",r=>OrderService.Decode<ClearanceRecord>(r.GetString(0)),("$o",order)).GroupBy(r=>r.Id).Select(g=>g.Last()).ToArray();}}
/// <summary>
/// The hash changes when any of these change: the packing (the actual packing when present), marks,
/// origins, consignee, route or mode, cancellation, the arrival of actual data, or the order's
/// current baseline. Fields outside this anonymous object do not affect it.
/// </summary>
private string Fingerprint(ShipmentRecord s)=>Hash(new{s.Id,s.BaselineId,Current=app.Baselines.Current(s.OrderId)?.Data.Id,s.CargoId,Packing=s.Actual?.Packing??s.Packing,s.Actual?.Marks,s.Origins,s.Consignee,s.ConsigneeAddress,s.Plan.Mode,s.Plan.Origin,s.Plan.Destination,Cancel=s.Status==ShipmentStatus.Cancelled,Actual=s.Actual!=null});
/// <summary>
/// A record is stale when it is already flagged, when the order's current baseline differs from the
/// one it was built on, or when the shipment hash taken now differs from the one stored at creation
/// or at the last Reconcile.
/// </summary>
public bool Stale(ClearanceRecord r)=>r.NeedsRecheck||r.BaselineId!=app.Baselines.Current(r.OrderId)?.Data.Id||r.SourceFingerprint!=Fingerprint(app.Shipments.Get(r.ShipmentId));
/// <summary>
/// Returns the editing user only for orders that are not completed, cancelled, archived or paused;
/// the permission check runs before the order is loaded.
/// </summary>
private UserInfo Actor(string order){var a=app.Auth.Require(Permission.EditOrders);var o=app.Orders.Get(order);if(o.Status is OrderStatus.Completed or OrderStatus.Cancelled or OrderStatus.Archived or OrderStatus.Paused)throw new InvalidOperationException("已结束或暂停的订单不可修改报关资料。");return a;}
// 候选来自批次实际货物和成交事实；不做自动归类。
private DeclarationProduct[] Candidates(ShipmentRecord s){var b=app.Baselines.Get(s.BaselineId).Data;var q=CargoMath.Calculate((s.Actual?.Packing??s.Packing).Select(p=>p.Package).ToArray()).Quantities;var history=app.Db.Query("SELECT data_json FROM customs_records ORDER BY rowid DESC",r=>OrderService.Decode<ClearanceRecord>(r.GetString(0))).SelectMany(r=>r.Products).ToArray();return q.Select(x=>{var l=b.Terms.Lines.Single(l=>l.Id==x.Key);var px=s.Actual==null?null:app.PricingExperience.ShipmentPrice(s.Id,l.Id);var candidate=new DeclarationProduct(l.Id,l.ProductVersionId??"",l.Name,l.EnglishName,l.ProductSnapshot?.Value("Model")??"",l.Specification,l.ProductSnapshot?.Value("Material")??"",l.ProductSnapshot?.Value("Usage")??"","",x.Value,l.Unit,px==null?l.UnitPrice:px.ExactAmount/x.Value,px?.ExactAmount??decimal.Round(x.Value*l.UnitPrice,b.CurrencyDigits,b.Terms.Precision?.Rounding.Mode??MidpointRounding.AwayFromZero),b.Terms.Currency,s.Origins.GetValueOrDefault(l.Id,""),"",null,null,new(),s.Actual==null?EvidenceConfidence.Unverified:EvidenceConfidence.Confirmed);var old=string.IsNullOrEmpty(candidate.ProductVersionId)?null:history.FirstOrDefault(p=>p.ProductVersionId==candidate.ProductVersionId);
// Prevent a copied confirmation from leaking across an actual product/specification change.
return old==null?candidate:candidate with{Material=old.Material,Usage=old.Usage,Brand=old.Brand,Attributes=old.Attributes,Hs=old.Hs==null?null:old.Hs with{Status=HsConfirmation.Candidate}};}).ToArray();}
/// <summary>
/// Versions are never updated in place: each call inserts a new row whose version is one more than
/// the old (1 when old is null, so version 3 becomes 4). It stamps the actor, UTC time, reason and
/// the order's current fulfillment source versions. The audit entry keeps both old and new
/// versions, and the order is then synced with the new one.
/// </summary>
private ClearanceRecord Save(ClearanceRecord old,ClearanceRecord next,UserInfo a,string reason){if(string.IsNullOrWhiteSpace(reason))throw new ArgumentException("请填写依据或原因。");next=next with{Version=(old?.Version??0)+1,Actor=a.Id,Utc=Now,Reason=reason,FulfillmentReferences=app.Fulfillment.SourceVersions(next.OrderId)};app.Db.Execute("INSERT INTO customs_records VALUES($i,$v,$o,$s,$j)",("$i",next.Id),("$v",next.Version),("$o",next.OrderId),("$s",next.ShipmentId),("$j",OrderService.Json(next)));app.Audit.Append(a,"报关："+reason,next.Id,old,next);app.Orders.SyncCustoms(next,a);return next;}
/// <summary>
/// The first Get and Actor run outside the write only to find the order and check permission. The
/// record is read again inside the write so that a concurrent save is caught: if a user opened
/// version 4 and someone else saved 5, the resubmit is rejected. Exported and cancelled records are
/// frozen for every edit routed through here, and if the change delegate throws, Save is never
/// reached.
/// </summary>
private ClearanceRecord Change(string id,int version,string reason,Func<ClearanceRecord,ClearanceRecord> change){lock(app.Gate){var old=Get(id);var a=Actor(old.OrderId);return app.Db.Write(()=>{old=Get(id);if(old.Version!=version)throw new InvalidOperationException("资料已经变化，请重新打开，不能重复提交。");if(old.Status is ClearanceStatus.EXPORTED or ClearanceStatus.CANCELLED)throw new InvalidOperationException("已出口或取消的档案不可修改，历史证据保留。");return Save(old,change(old),a,reason);});}}
/// <summary>
/// The duplicate check runs inside the write against the latest version of each record, so Create
/// never makes a second record for a shipment; order guidance is refreshed first. The new record
/// starts at version 1, with the shipment number plus "-CUS", products from Candidates and the
/// current fingerprint.
/// </summary>
public ClearanceRecord Create(string shipmentId){lock(app.Gate){var s=app.Shipments.Get(shipmentId);var a=Actor(s.OrderId);if(s.Status==ShipmentStatus.Cancelled)throw new InvalidOperationException("已取消批次不能建报关档案。");app.Orders.RefreshGuidance(s.OrderId);return app.Db.Write(()=>{if(List(s.OrderId).Any(r=>r.ShipmentId==s.Id))throw new InvalidOperationException("本批已有报关档案，请打开现有档案。");return Save(null,new ClearanceRecord{Id=Guid.NewGuid().ToString("N"),OrderId=s.OrderId,ShipmentId=s.Id,Number=s.Number+"-CUS",Shipment=s,BaselineId=s.BaselineId,SourceFingerprint=Fingerprint(s),Products=Candidates(s)},a,"建立本批报关准备资料");});}}
/// <summary>
/// Duplicate attachment ids are caught by comparing the distinct count with the length; each id is
/// then passed to ReadAttachment before anything is saved.
/// </summary>
private void Files(string[] ids){if(ids.Distinct().Count()!=ids.Length)throw new ArgumentException("证据附件重复。");foreach(var id in ids)app.Masters.ReadAttachment(id);}
/// <summary>
/// Delegates to the inspection service and returns its result, so customs and inspection evidence
/// share one import path.
/// </summary>
public string ImportEvidence(string path)=>app.Inspection.ImportEvidence(path);
/// <summary>
/// A confirmation needs a non-blank result, confirmer and basis, and a query date no later than
/// today. The cited source is looked up by id and version; for official verification it must be of
/// type "Official" and carry a verified date. Attachments are checked last.
/// </summary>
private void Evidence(ProfessionalEvidence e,bool official=false){if(string.IsNullOrWhiteSpace(e.Result)||string.IsNullOrWhiteSpace(e.ConfirmedBy)||string.IsNullOrWhiteSpace(e.Basis)||e.QueryDate==null||e.QueryDate>Today)throw new ArgumentException("确认需要结果、真实查询日期、确认人和依据。");var s=app.Sources.Get(e.SourceId,e.SourceVersion);if(official&&(s.SourceType!="Official"||s.VerifiedDate==null))throw new ArgumentException("官方核验必须引用已登记核验的官方来源。");Files(e.Attachments);}
/// <summary>
/// Once a record reaches CONFIRMED or any later status, field edits are refused; Transition,
/// Reconcile and SourceChanged do not call this.
/// </summary>
private static void Editable(ClearanceRecord r){if(r.Status is not (ClearanceStatus.PREPARING or ClearanceStatus.READY_FOR_REVIEW))throw new InvalidOperationException("已确认或发生申报的内容不可直接修改，请建立新的复核版本。");}
/// <summary>
/// The key must match exactly one issue. On a first report (replied false) for a key such as
/// "product:L1:hs" whose product has a code, the code drops back to Candidate; for "product:L1" the
/// product becomes Unverified. Either way a new PREPARING version is saved. Non-product keys and
/// replies only notify the order.
/// </summary>
public void Pending(string id,string issueKey,bool replied=false){lock(app.Gate){var r=Get(id);var actor=Actor(r.OrderId);var issue=Issues(id).Single(i=>i.Key==issueKey);app.Db.Write(()=>{if(!replied){Editable(r);if(issueKey.StartsWith("product:")){var parts=issueKey.Split(':');var products=r.Products.Select(p=>p.LineId!=parts[1]?p:parts.Length>2&&p.Hs!=null?p with{Hs=p.Hs with{Status=HsConfirmation.Candidate}}:p with{Confidence=EvidenceConfidence.Unverified}).ToArray();r=Save(r,r with{Products=products,Status=ClearanceStatus.PREPARING},actor,"标记申报资料暂时不知道");}}app.Orders.CustomsWaiting(r,issue,actor,replied);return 0;});}}
/// <summary>
/// Products are replaced as a whole list. The count must equal the existing count and line ids must
/// be distinct, so for a record with three lines, a list of three with one repeated id is rejected.
/// </summary>
public ClearanceRecord SaveProducts(string id,int version,DeclarationProduct[] products,string reason)=>Change(id,version,reason,r=>{Editable(r);if(Stale(r))throw new InvalidOperationException("货物或成交条件已变化，请先重新核对来源。");if(products.Length!=r.Products.Length||products.Select(h=>h.LineId).Distinct().Count()!=products.Length)throw new ArgumentException("产品必须对应本批来源，不得增加或漏行。");
// Each submitted line is matched to its current counterpart by LineId; a line that is not in the
// record stops the save.
foreach(var p in products){var old=r.Products.SingleOrDefault(s=>s.LineId==p.LineId)??throw new ArgumentException("产品不属于本批。");
// Shipment quantities/prices are single sources of truth.
if(p.ProductVersionId!=old.ProductVersionId||p.Quantity!=old.Quantity||p.Unit!=old.Unit||p.UnitPrice!=old.UnitPrice||p.Amount!=old.Amount||p.Currency!=old.Currency)throw new ArgumentException("数量、单位、价格或版本与Shipment/成交不一致，请从来源处理差异。");
// Statutory quantity and unit are stored as a pair. A null quantity with a blank unit means
// unknown, and 5 with "kg" is accepted, while 0, -1, a quantity without a unit or a unit without a
// quantity are rejected. The confidence must be a defined enum member.
if(!Enum.IsDefined(p.Confidence)||(p.StatutoryQuantity<=0&&p.StatutoryQuantity!=null)||(p.StatutoryQuantity!=null&&string.IsNullOrWhiteSpace(p.StatutoryUnit))||(p.StatutoryQuantity==null&&!string.IsNullOrWhiteSpace(p.StatutoryUnit)))throw new ArgumentException("法定单位/数量必须成对保存，数量为正；未知时留空。");
// The code must be 6 to 12 ASCII digits and tied to this product version, so "8471300000" passes
// and "8471.30" fails. Candidate codes skip the evidence rules; any other status needs full
// evidence. A confirmed code identical by hash to the old one cannot be kept once material, usage
// or specification has changed.
var h=p.Hs;if(h!=null){if(!Enum.IsDefined(h.Status)||h.Code.Length<6||h.Code.Length>12||h.Code.Any(c=>c<'0'||c>'9')||h.ProductVersionId!=p.ProductVersionId)throw new ArgumentException("请核对编码格式和适用产品版本，格式校验不代表归类正确。");Files(h.Evidence.Attachments);if(h.Status!=HsConfirmation.Candidate)Evidence(h.Evidence,h.Status==HsConfirmation.OfficialVerified);if(h.Status!=HsConfirmation.Candidate&&old.Hs!=null&&Hash(old.Hs)==Hash(h)&&(old.Material!=p.Material||old.Usage!=p.Usage||old.Specification!=p.Specification))throw new ArgumentException("材质、用途或规格改变后必须重新核验编码，不得复用原确认。");}}
// Any accepted product edit returns the record to PREPARING, so a record that was waiting for
// review must be submitted again.
return r with{Products=products,Status=ClearanceStatus.PREPARING};});
/// <summary>
/// Accepts at most two distinct ids, each a CI or PL of this order and shipment with no type
/// repeated, so at most one invoice and one packing list are linked; an empty array clears the
/// links.
/// </summary>
public ClearanceRecord LinkDocuments(string id,int version,string[] documentIds,string reason)=>Change(id,version,reason,r=>{Editable(r);if(documentIds.Length>2||documentIds.Distinct().Count()!=documentIds.Length)throw new ArgumentException("只选择本批一份商业发票和一份装箱单。");var docs=documentIds.Select(app.Documents.Get).ToArray();if(docs.Any(d=>d.OrderId!=r.OrderId||d.Options.ShipmentId!=r.ShipmentId||(d.Type!=DocumentType.CI&&d.Type!=DocumentType.PL))||docs.Select(d=>d.Type).Distinct().Count()!=docs.Length)throw new ArgumentException("文件类型、订单或Shipment不匹配。");return r with{DocumentIds=documentIds,Status=ClearanceStatus.PREPARING};});
/// <summary>
/// Only an enabled agency whose id matches exactly once is accepted; unlike the other edits, the
/// status is left unchanged.
/// </summary>
public ClearanceRecord SetAgency(string id,int version,string agencyId,string reason)=>Change(id,version,reason,r=>{Editable(r);return r with{Agency=app.Sources.Agencies().SingleOrDefault(a=>a.Id==agencyId&&a.Enabled)??throw new ArgumentException("请选择有效报关服务方。")};});
/// <summary>
/// Checks are upserted by Id: an existing check with the same id is removed and the new one
/// appended at the end. Kind must be "CountryRequirement" or "TradeRestriction". Any non-Pending
/// status needs evidence that passes the HS confirmation rules, without the official-source
/// requirement.
/// </summary>
public ClearanceRecord SaveCheck(string id,int version,RegulatoryCheck check,string reason)=>Change(id,version,reason,r=>{Editable(r);if(check.Kind is not "CountryRequirement"and not "TradeRestriction"||string.IsNullOrWhiteSpace(check.Id)||string.IsNullOrWhiteSpace(check.Country)||string.IsNullOrWhiteSpace(check.Question)||!Enum.IsDefined(check.Status))throw new ArgumentException("请填写核验类型、地区和问题。");if(check.Status!=RegulatoryCheckStatus.Pending){if(check.Evidence==null)throw new ArgumentException("核验结论必须有来源和依据。");Evidence(check.Evidence);}return r with{Checks=r.Checks.Where(c=>c.Id!=check.Id).Append(check).ToArray(),Status=ClearanceStatus.PREPARING};});
// Recheck uses current actual goods, but prior product identities are reused only by product version id,
// never across different technical specifications.
public ClearanceRecord Reconcile(string id,int version,string reason)=>Change(id,version,reason,r=>{var s=app.Shipments.Get(r.ShipmentId);if(s.Status==ShipmentStatus.Cancelled||s.BaselineId!=app.Baselines.Current(r.OrderId)?.Data.Id)throw new InvalidOperationException("请先核对当前Shipment与成交变更。");var p=Candidates(s).Select(p=>{var o=r.Products.SingleOrDefault(x=>x.LineId==p.LineId);return o!=null&&o.ProductVersionId==p.ProductVersionId&&o.Specification==p.Specification?p with{ChineseName=o.ChineseName,EnglishName=o.EnglishName,Material=o.Material,Usage=o.Usage,Brand=o.Brand,Attributes=o.Attributes,Hs=o.Hs,Confidence=EvidenceConfidence.Unverified}:p;}).ToArray();return r with{Shipment=s,BaselineId=s.BaselineId,SourceFingerprint=Fingerprint(s),Products=p,DocumentIds=Array.Empty<string>(),Checks=r.Checks.Select(c=>c with{Status=RegulatoryCheckStatus.Pending,Evidence=null}).ToArray(),Status=ClearanceStatus.PREPARING,NeedsRecheck=false};});
/// <summary>
/// Saves a new version with NeedsRecheck for each latest record that is not cancelled, not yet
/// flagged, and currently stale. Exported records are included, because Save does not look at
/// status. This method takes no lock and opens no write itself.
/// </summary>
internal void SourceChanged(string order,UserInfo actor){foreach(var r in List(order).Where(r=>!r.NeedsRecheck&&r.Status!=ClearanceStatus.CANCELLED&&Stale(r)))Save(r,r with{NeedsRecheck=true},actor,"成交或实际货物变化，需要重新核验；历史申报/放行事实保留");}
/// <summary>
/// The table lists the only allowed moves; EXPORTED and CANCELLED have none, so PREPARING to
/// CONFIRMED or a repeat of the current status is refused. Moves other than to PREPARING, CANCELLED
/// or EXCEPTION require every issue to be Confirmed. Declaration, release and export need at least
/// one attachment, and a release after INSPECTION needs a result. Event dates may not go backwards,
/// and export cannot predate departure.
/// </summary>
public ClearanceRecord Transition(string id,int version,ClearanceStatus state,DateOnly date,string confirmedBy,string reference,string notice,string result,string nextAction,string[] evidence,string reason)=>Change(id,version,reason,r=>{if(!Enum.IsDefined(state)||date==default||date>Today||string.IsNullOrWhiteSpace(confirmedBy)||string.IsNullOrWhiteSpace(reference))throw new ArgumentException("请记录实际日期、确认人和资料/状态依据，不能使用未来计划日期。");var allowed=r.Status switch{ClearanceStatus.PREPARING=>new[]{ClearanceStatus.READY_FOR_REVIEW,ClearanceStatus.CANCELLED},ClearanceStatus.READY_FOR_REVIEW=>new[]{ClearanceStatus.CONFIRMED,ClearanceStatus.PREPARING,ClearanceStatus.CANCELLED},ClearanceStatus.CONFIRMED=>new[]{ClearanceStatus.DECLARED,ClearanceStatus.CANCELLED},ClearanceStatus.DECLARED=>new[]{ClearanceStatus.INSPECTION,ClearanceStatus.RELEASED,ClearanceStatus.EXCEPTION},ClearanceStatus.INSPECTION=>new[]{ClearanceStatus.RELEASED,ClearanceStatus.EXCEPTION},ClearanceStatus.RELEASED=>new[]{ClearanceStatus.EXPORTED,ClearanceStatus.EXCEPTION},ClearanceStatus.EXCEPTION=>new[]{ClearanceStatus.INSPECTION,ClearanceStatus.RELEASED,ClearanceStatus.CANCELLED},_=>Array.Empty<ClearanceStatus>()};if(!allowed.Contains(state))throw new InvalidOperationException("不能跳过确认步骤或重复登记状态。");if(state is ClearanceStatus.READY_FOR_REVIEW or ClearanceStatus.CONFIRMED)app.Readiness.CheckReady(r.OrderId,"shipping_ready");if(state is not (ClearanceStatus.PREPARING or ClearanceStatus.CANCELLED or ClearanceStatus.EXCEPTION)){var issues=Issues(r.Id).Where(i=>i.Confidence!=EvidenceConfidence.Confirmed).ToArray();if(issues.Length>0)throw new InvalidOperationException("请先处理："+string.Join("；",issues.Select(i=>i.Title)));}Files(evidence);if(state is ClearanceStatus.DECLARED or ClearanceStatus.RELEASED or ClearanceStatus.EXPORTED&&evidence.Length==0)throw new ArgumentException("实际申报、放行和出口需要证据附件。");if(state==ClearanceStatus.RELEASED&&r.Status==ClearanceStatus.INSPECTION&&string.IsNullOrWhiteSpace(result))throw new ArgumentException("请保存查验结果，不能推测查验结论。");if(r.Events.Length>0&&date<r.Events.Last().Date)throw new ArgumentException("实际状态日期不能早于上一事件。");if(state==ClearanceStatus.EXPORTED){var d=app.Shipments.Get(r.ShipmentId).DepartedDate;if(d==null||date<d)throw new InvalidOperationException("请先确认本批实际发运；出口时间不能早于发运。");}return r with{Shipment=app.Shipments.Get(r.ShipmentId),Status=state,Events=r.Events.Append(new(Guid.NewGuid().ToString("N"),state,date,confirmedBy,reference,notice,result,nextAction,evidence,app.Auth.Require(Permission.ReadEnterprise).Id,Now)).ToArray()};});
/// <summary>
/// Works on one stored version rather than the latest, with the read check inside History. Each
/// missing piece is listed by name: an EXPORTED event, two linked documents, a non-candidate code
/// on every product, a supply reference, and a transfer whose latest referenced version is
/// bank-confirmed.
/// </summary>
public CustomsTaxLinks TaxLinks(string id,int version){lock(app.Gate){var r=History(id).SingleOrDefault(r=>r.Version==version)??throw new ArgumentException("报关版本不存在。");var sources=r.FulfillmentReferences;var missing=new List<string>();if(!r.Events.Any(e=>e.Status==ClearanceStatus.EXPORTED))missing.Add("实际出口证据");if(r.DocumentIds.Length<2)missing.Add("本批CI/PL");if(r.Products.Any(p=>p.Hs==null||p.Hs.Status==HsConfirmation.Candidate))missing.Add("已确认商品编码");if(!sources.Any(v=>v.Kind=="supply"))missing.Add("采购/备货资料引用");if(!sources.Where(v=>v.Kind=="transfer").GroupBy(v=>v.Id).Select(g=>g.Last()).Any(v=>OrderService.Decode<Transfer>(app.Fulfillment.ReadSourceVersion(v)).Status==TransferStatus.BankConfirmed))missing.Add("银行确认到账资料");
// Attachments from all status events and from the shipment's transport documents are merged
// without duplicates; products without a code are left out of the code list.
return new CustomsTaxLinks(new BusinessSourceVersion("customs",r.Id,r.Version,r.OrderId,r.BaselineId),new BusinessSourceVersion("shipment",r.ShipmentId,r.Shipment.Version,r.OrderId,r.BaselineId),r.BaselineId,r.DocumentIds,r.Products.Where(p=>p.Hs!=null).Select(p=>p.Hs).ToArray(),sources,r.Events.SelectMany(e=>e.Attachments).Concat(r.Shipment.TransportDocuments.SelectMany(d=>d.Attachments)).Distinct().ToArray(),missing.ToArray());}}
/// <summary>
/// Uses invariant culture, up to twelve decimals and no trailing zeros, so 12.500 prints as "12.5"
/// and 3 as "3".
/// </summary>
private static string D(decimal d)=>d.ToString("0.############",System.Globalization.CultureInfo.InvariantCulture);
/// <summary>
/// Blank values print as the bilingual pending marker instead of empty text.
/// </summary>
private static string Known(string value)=>string.IsNullOrWhiteSpace(value)?"待专业确认 / PENDING":value;
/// <summary>
/// Null and Candidate both fall through to the candidate label.
/// </summary>
private static string CodeStatus(HsConfirmation? status)=>status switch{HsConfirmation.ProfessionalConfirmed=>"报关专业人员确认 / Professional confirmed",HsConfirmation.OfficialVerified=>"已记录官方核验 / Official verification recorded",HsConfirmation.UserConfirmed=>"用户确认，待专业核对 / User confirmed, review required",_=>"候选，待专业确认 / Candidate, pending review"};
public const string Version="CUS-1.0";
/// <summary>
/// Builds the package for an exact stored version, so the same version can be rebuilt later.
/// </summary>
public CustomsPackage Package(string id,int version,string language="zh"){lock(app.Gate){app.Auth.Require(Permission.ReadEnterprise);var r=History(id).SingleOrDefault(r=>r.Version==version)??throw new ArgumentException("报关版本不存在。");
// Language "en" uses the English baseline snapshot and every other value uses the bilingual one;
// cargo totals come from the actual packing when it is recorded, otherwise from the planned
// packing.
var b=app.Baselines.Get(r.BaselineId).Data;var cp=app.Documents.BaselineSnapshot(b.Id,language=="en"?"en":"zh-en");var cargo=CargoMath.Calculate((r.Shipment.Actual?.Packing??r.Shipment.Packing).Select(p=>p.Package).ToArray());
// Canonical values reused; bilingual/enterprise commercial fields are not re-keyed.
var s=cp.Fields.Where(k=>new[]{"SELLER.NAME","SELLER.ADDRESS","BUYER.NAME","BUYER.ADDRESS","TRADE.TERM"}.Contains(k.Key)).ToDictionary(k=>k.Key,k=>k.Value);
// Number "S1-CUS" at version 3 becomes "S1-CUS-V3"; the date is the first ten characters of the
// round-trip UTC stamp, the yyyy-MM-dd part of the save time.
s["DOCUMENT.NUMBER"]=r.Number+"-V"+r.Version;s["DOCUMENT.DATE"]=r.Utc[..10];s["CUSTOMS.REFERENCE"]=r.Id+" / V"+r.Version+" / "+r.BaselineId;
// The status text gains a recheck mark when the record is stale at print time. The transport label
// is picked by the mode's integer value, so the array order must follow the enum order. The total
// is the sum of the stored product amounts.
s["CUSTOMS.STATUS"]=r.Shipment.Actual==null?"预估/暂用：计划货物 / ESTIMATED PLANNED CARGO":"实际装货资料，申报结论待专业核对 / ACTUAL CARGO, REVIEW REQUIRED";if(Stale(r))s["CUSTOMS.STATUS"]+="；需要重新检查 / NEEDS RECHECK";s["SHIPMENT.REFERENCE"]=r.Shipment.Number;s["CUSTOMS.TRANSPORT"]=new[]{"海运 / Sea","空运 / Air","国际快递 / Courier","铁路 / Rail","公路 / Road","多式联运或其他 / Multimodal"}[(int)r.Shipment.Plan.Mode];s["QUOTE.CURRENCY"]=b.Terms.Currency;s["QUOTE.TOTAL"]=D(r.Products.Sum(p=>p.Amount));s["PACKING.PACKAGES"]=string.Join("\n",(r.Shipment.Actual?.Packing??r.Shipment.Packing).Select(p=>$"{p.Package.Id}: {p.Package.Type} x {p.Package.Count}; {p.Package.Net}/{p.Package.Gross} {p.Package.WeightUnit} each; {p.Package.Length} x {p.Package.Width} x {p.Package.Height} {p.Package.LengthUnit}; {p.Package.Number}"));s["PACKING.TOTALS"]=$"Packages {cargo.Packages}; NW {D(cargo.NetKg)} kg; GW {D(cargo.GrossKg)} kg; {D(cargo.Cbm)} m³";s["CUSTOMS.EVIDENCE"]=string.Join("\n",r.Products.Select(p=>p.Hs==null?p.ChineseName+": 编码待专业确认 / HS pending professional confirmation":p.ChineseName+": "+p.Hs.Status+"; "+p.Hs.Evidence.Result+"; "+p.Hs.Evidence.SourceId+" V"+p.Hs.Evidence.SourceVersion+"; "+p.Hs.Evidence.QueryDate+"; "+p.Hs.Evidence.ConfirmedBy+"; "+p.Hs.Evidence.Basis));
// "en" prints the English name or a placeholder, "zh-en" prints Chinese and English joined by a
// slash, and any other language prints Chinese only.
var items=r.Products.Select(p=>{var l=new Dictionary<string,string>();l["PRODUCT.NAME"]=language=="en"?(string.IsNullOrWhiteSpace(p.EnglishName)?"English name pending confirmation":p.EnglishName):p.ChineseName+(language=="zh-en"?" / "+p.EnglishName:"");l["PRODUCT.MODEL"]=p.Model;l["PRODUCT.SPECIFICATION"]=p.Specification;l["PRODUCT.QUANTITY"]=D(p.Quantity);l["PRODUCT.UNIT"]=p.Unit;l["PRODUCT.PRICE"]=D(p.UnitPrice);l["PRODUCT.AMOUNT"]=D(p.Amount);
// Shows the confidence, the descriptive fields with pending markers for blanks, the HS code and
// its status label, the statutory pair and the free attributes.
l["PRODUCT.DECLARATION"]=p.Confidence+" / "+(p.Confidence==EvidenceConfidence.Confirmed?"已记录确认":"待专业确认 / PENDING")+"\n材质/Material: "+Known(p.Material)+"; 用途/Use: "+Known(p.Usage)+"; 品牌/Brand: "+Known(p.Brand)+"; 原产地/Origin: "+Known(p.Origin)+"\nHS: "+(p.Hs?.Code??"待专业确认 / PENDING")+" ("+CodeStatus(p.Hs?.Status)+"); 法定单位与数量/Statutory: "+(p.StatutoryQuantity?.ToString(System.Globalization.CultureInfo.InvariantCulture)??"待专业确认 / PENDING")+" "+p.StatutoryUnit+"\n"+string.Join("; ",p.Attributes.Select(a=>a.Key+": "+a.Value));return l;}).ToArray();
// The snapshot id is a hash of the record id and version alone, so rebuilding the same version
// yields the same id; the snapshot is validated as a customs-preparation document before the
// language template is attached.
var snap=new DocumentSnapshot(s,items,cp.Logo,b.SourceQuoteId,cp.QuoteVersion,null,null,Hash(new{r.Id,r.Version}));DocumentDictionary.ValidateSnapshot(snap,DocumentType.CustomsPreparation);return new(snap,CustomsPackageDictionary.Template(language));}}
/// <summary>
/// The target folder must lie outside the install directory and the data root; appending a
/// separator before the root prefix test keeps a sibling such as "Root2" from matching "Root".
/// Files are named by document number, language and extension. Existence is checked for all files
/// before any is written, and each file is opened with CreateNew, so no copy is overwritten. The
/// audit stores a SHA-256 hash of each file.
/// </summary>
public void ExportPackage(string id,int version,string directory,IDocumentExporter exporter,string language="zh"){lock(app.Gate){var a=app.Auth.Require(Permission.EditOrders);var full=Path.GetFullPath(directory)+Path.DirectorySeparatorChar;if(full.StartsWith(Path.GetFullPath(app.Paths.Root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||full.StartsWith(Path.GetFullPath(AppContext.BaseDirectory),StringComparison.OrdinalIgnoreCase))throw new ArgumentException("请选择业务管理目录和安装目录以外的导出文件夹。");var p=Package(id,version,language);var files=exporter.Render(p.Snapshot,p.Template,true);Directory.CreateDirectory(directory);if(files.Any(f=>File.Exists(Path.Combine(directory,p.Snapshot.Fields["DOCUMENT.NUMBER"]+"-"+language+"."+f.Extension))))throw new IOException("目标资料包已经存在，请选择新文件夹；不会覆盖已有副本。");foreach(var f in files)using(var s=new FileStream(Path.Combine(directory,p.Snapshot.Fields["DOCUMENT.NUMBER"]+"-"+language+"."+f.Extension),FileMode.CreateNew))s.Write(f.Bytes);app.Audit.Append(a,"导出报关准备资料",id,null,new{version,language,files=files.Select(f=>new{f.Extension,Hash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f.Bytes))})});}}
}
