/*
 * Keeps a versioned history of inspection records and confirmed cargo snapshots for each order,
 * and answers whether shipping preparation may go ahead. Record checks a new inspection against
 * the current baseline terms, the production tasks and the previous record, then stores it.
 * ConfirmCargo accepts packing only against the latest PASS inspection. It also re-checks the
 * baseline, the production tasks and the attachment hashes that were stored with that inspection.
 * CreateDocument and Prepared turn stored records into document inputs. ShippingBlock repeats
 * these checks and returns the first blocking message, or null.
 */
using System.Globalization; using System.Security.Cryptography; using System.Text.Json;
namespace TradeAssistant.Core;
/// <summary>
/// Every stored inspection record is stamped with Version; cargo snapshots get their own literal
/// tag instead.
/// </summary>
public sealed class InspectionService{public const string Version="INSP-1.0";private AppSession session;
public InspectionService(AppSession session){this.session=session;}
/// <summary>
/// Importing needs EditOrders, but it does not go through Actor, so it is allowed whatever the
/// order's status.
/// </summary>
public string ImportEvidence(string path){lock(session.Gate){session.Auth.Require(Permission.EditOrders);return session.Masters.ImportInspectionEvidence(path);}}
/// <summary>
/// Rows are sorted by version, so the last element is the latest record, which is what
/// LastOrDefault reads throughout.
/// </summary>
private T[] Read<T>(string order,string kind)=>session.Db.Query("SELECT data_json FROM inspection_records WHERE order_id=$o AND kind=$k ORDER BY version",r=>OrderService.Decode<T>(r.GetString(0)),("$o",order),("$k",kind)).ToArray();
public InspectionRecord[] Inspections(string order){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return Read<InspectionRecord>(order,"inspection");}}
public CargoSnapshot[] Cargo(string order){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return Read<CargoSnapshot>(order,"cargo");}}
/// <summary>
/// Returns the acting user only if they hold EditOrders and the order is not Cancelled, Completed
/// or Paused; every write path goes through here first.
/// </summary>
private UserInfo Actor(string order){var actor=session.Auth.Require(Permission.EditOrders);var o=session.Orders.Get(order);if(o.Status is OrderStatus.Cancelled or OrderStatus.Completed or OrderStatus.Paused)throw new InvalidOperationException("已结束或暂停的业务不能修改货物资料。");return actor;}
/// <summary>
/// Rows are inserted by position (id, order, kind, version, JSON) and each one gets an audit entry
/// that carries the given reason.
/// </summary>
private void Save<T>(string id,string order,string kind,int version,T data,UserInfo actor,string reason){session.Db.Execute("INSERT INTO inspection_records VALUES($i,$o,$k,$v,$d)",("$i",id),("$o",order),("$k",kind),("$v",version),("$d",OrderService.Json(data)));session.Audit.Append(actor,reason,id,null,data);}
/// <summary>
/// expectedPrevious must equal the latest record's Id (null when there is none), which rejects
/// stale edits. Allowed moves: none→Preparing, Preparing→Preparing/Inspecting, Inspecting or
/// Reinspection→Inspecting/Pass/Conditional/Fail, Fail→Rectifying,
/// Rectifying→Rectifying/Reinspection, any other status→Preparing/Reinspection. If the baseline
/// differs from the previous record's, only Preparing is allowed. Calling Inspections also requires
/// ReadEnterprise.
/// </summary>
public InspectionRecord Record(string order,string expectedPrevious,InspectionStatus status,InspectionCheck[] checks,InspectedQuantity[] quantities,string[] attachments,string note){lock(session.Gate){var actor=Actor(order);var previous=Inspections(order).LastOrDefault();if(previous?.Id!=expectedPrevious)throw new InvalidOperationException("验货记录已变化，请重新打开当前版本。");if(!Enum.IsDefined(status)||string.IsNullOrWhiteSpace(note))throw new ArgumentException("请选择验货状态并填写依据。");var allowed=previous?.Status switch{null=>new[]{InspectionStatus.Preparing},InspectionStatus.Preparing=>new[]{InspectionStatus.Preparing,InspectionStatus.Inspecting},InspectionStatus.Inspecting or InspectionStatus.Reinspection=>new[]{InspectionStatus.Inspecting,InspectionStatus.Pass,InspectionStatus.Conditional,InspectionStatus.Fail},InspectionStatus.Fail=>new[]{InspectionStatus.Rectifying},InspectionStatus.Rectifying=>new[]{InspectionStatus.Rectifying,InspectionStatus.Reinspection},_=>new[]{InspectionStatus.Preparing,InspectionStatus.Reinspection}};var baselineRecord=session.Baselines.Current(order)?.Data;if(previous!=null&&baselineRecord?.Id!=previous.Baseline.Id)allowed=new[]{InspectionStatus.Preparing};if(!allowed.Contains(status))throw new InvalidOperationException("请按准备、验货、结果的顺序操作；失败后必须记录整改并另建复验。");var baseline=session.Baselines.Current(order)?.Data??throw new InvalidOperationException("请先确认成交条件。");if(previous!=null&&previous.Baseline.Id!=baseline.Id&&status!=InspectionStatus.Preparing)throw new InvalidOperationException("成交条件已改变，请重新准备验货依据。");var tasks=session.Fulfillment.Tasks(order).Where(t=>t.Status!=SupplyStatus.Superseded).ToArray();if(tasks.Any(t=>t.BaselineId!=baseline.Id))throw new InvalidOperationException("生产任务使用旧成交条件，请先核对承接。");
// There must be exactly one quantity entry per baseline line. With two lines, two entries for the
// same product give one distinct id, which is not two, so the call is rejected.
if(quantities.Select(q=>q.ProductId).Distinct().Count()!=quantities.Length||quantities.Length!=baseline.Terms.Lines.Length)throw new ArgumentException("请逐项填写全部成交产品的验货数量，不得重复。");
// produced is the sum of Completed over active tasks for the product. For example, tasks of 60 and
// 40 give 100, so 95 qualified + 3 rejected + 2 pending passes. For result statuses, a qualified
// count that differs from the contracted quantity needs a DifferenceReason.
foreach(var q in quantities){var line=baseline.Terms.Lines.SingleOrDefault(l=>l.Id==q.ProductId)??throw new ArgumentException("验货产品不属于本次成交。");var produced=tasks.Where(t=>t.Product.Id==q.ProductId).Sum(t=>t.Completed);if(q.Produced!=produced||q.Qualified<0||q.Rejected<0||q.Pending<0||q.Qualified+q.Rejected+q.Pending!=produced)throw new ArgumentException("实际合格、不合格、待处理数量之和必须等于生产实际完成数量。");if(status is InspectionStatus.Pass or InspectionStatus.Conditional or InspectionStatus.Fail&&q.Qualified!=line.Quantity&&string.IsNullOrWhiteSpace(q.DifferenceReason))throw new ArgumentException("数量有差异，请记录补产、待客户确认少发或后续分批等处理依据。");}
// Each check must name a baseline product and have a name, and (product, name) pairs must be
// unique.
if(checks.Any(c=>!baseline.Terms.Lines.Any(l=>l.Id==c.ProductId)||string.IsNullOrWhiteSpace(c.Name))||checks.Select(c=>(c.ProductId,c.Name)).Distinct().Count()!=checks.Length)throw new ArgumentException("检查项目无效或重复。");
// An empty Result is accepted here; it is only refused for result statuses below.
if(checks.Any(c=>c.Result.Length>0&&!new[]{"PASS","FAIL","NOT_APPLICABLE","UNKNOWN"}.Contains(c.Result)))throw new ArgumentException("检查结果请选择通过、不通过、不适用或待确认，具体观察写在说明中。");
if(checks.Any(c=>c.Result=="NOT_APPLICABLE"&&string.IsNullOrWhiteSpace(c.Note)))throw new ArgumentException("不适用的检查项请填写原因。");
// Result statuses need at least one check per baseline line and no empty results. Pass also needs
// zero pending quantities and every check PASS or NOT_APPLICABLE.
if(status is InspectionStatus.Pass or InspectionStatus.Conditional or InspectionStatus.Fail){if(baseline.Terms.Lines.Any(l=>!checks.Any(c=>c.ProductId==l.Id))||checks.Any(c=>string.IsNullOrWhiteSpace(c.Result)))throw new ArgumentException("请记录每件产品的实际检查结果。");if(status is InspectionStatus.Pass&&(quantities.Any(q=>q.Pending>0)||checks.Any(c=>c.Result is not "PASS" and not "NOT_APPLICABLE")))throw new ArgumentException("存在不合格、待处理或失败项目，不能标为 PASS。");}
// Each attachment's SHA-256 is fixed now as hex, so ConfirmCargo can detect a later change.
// Samples kept are those both Approved and listed in the baseline terms.
if(attachments.Distinct().Count()!=attachments.Length)throw new ArgumentException("附件重复。");var evidence=attachments.Select(id=>new InspectionEvidence(id,Convert.ToHexString(SHA256.HashData(session.Masters.ReadAttachment(id).Item2)))).ToArray();var samples=session.Fulfillment.Samples(order).Where(s=>s.Status==SampleStatus.Approved&&baseline.Terms.Samples.Contains(s.Id)).ToArray();
// Each task's specification must equal its baseline line's, and every sample approved on a task
// must be among the samples kept above.
foreach(var t in tasks)if(t.Product.Specification!=baseline.Terms.Lines.Single(l=>l.Id==t.Product.Id).Specification||t.ApprovedSamples.Any(id=>!samples.Any(s=>s.Id==id)))throw new InvalidOperationException("生产规格或客户确认样品与成交依据不一致，请先核对。");
// The version is the previous one plus 1, starting at 1. The baseline, tasks and samples are
// copied into the record as the evidence that later checks compare against.
var next=new InspectionRecord(Guid.NewGuid().ToString("N"),order,(previous?.Version??0)+1,previous?.Id,status,baseline,tasks,samples,checks,quantities,evidence,note,actor.Id,DateTime.UtcNow.ToString("O"),Version);
// Saving and syncing cargo run inside the same Write callback.
return session.Db.Write(()=>{Save(next.Id,order,"inspection",next.Version,next,actor,"记录验货新版本："+status);session.Orders.SyncCargo(order,"验货状态或实际数量变化",false,actor);return next;});}}
/// <summary>
/// Only the latest inspection can be used, and only with Pass; an older PASS fails the Id
/// comparison.
/// </summary>
public CargoSnapshot ConfirmCargo(string order,string inspectionId,string expectedPrevious,CargoPackage[] packages,ShippingMarks marks,string differenceReason){lock(session.Gate){var actor=Actor(order);var inspection=Inspections(order).LastOrDefault()??throw new InvalidOperationException("请先完成验货。");if(inspection.Id!=inspectionId||inspection.Status!=InspectionStatus.Pass)throw new InvalidOperationException("只有当前 PASS 验货才能确认货物；有条件通过须处理并复验。");
// The baseline must still be current, the latest cargo Id must match expectedPrevious, and every
// evidence file must still hash to its recorded value.
if(inspection.Baseline.Id!=session.Baselines.Current(order)?.Data.Id)throw new InvalidOperationException("成交条件已变化，请重新验货。");if(Cargo(order).LastOrDefault()?.Id!=expectedPrevious)throw new InvalidOperationException("货物快照已更新，请重新打开。");foreach(var e in inspection.Evidence)if(Convert.ToHexString(SHA256.HashData(session.Masters.ReadAttachment(e.AttachmentId).Item2))!=e.Sha256)throw new InvalidDataException("验货附件已变化。");
// Tasks are compared with the stored production snapshot by serialized JSON. Packed totals must
// equal qualified per product; a missing product counts as 0, so 90 packed against 95 qualified is
// rejected.
var tasks=session.Fulfillment.Tasks(order).Where(t=>t.Status!=SupplyStatus.Superseded).ToArray();if(OrderService.Json(tasks)!=OrderService.Json(inspection.Production))throw new InvalidOperationException("生产资料已变化，请重新核对验货。");var totals=CargoMath.Calculate(packages);if(totals.Quantities.Keys.Any(id=>!inspection.Quantities.Any(q=>q.ProductId==id)))throw new ArgumentException("包装含非本订单产品。");foreach(var q in inspection.Quantities)if(totals.Quantities.GetValueOrDefault(q.ProductId)!=q.Qualified)throw new ArgumentException("包装数量必须等于实际合格数量，不得把不合格或尚未生产的货物装入。");
if(string.IsNullOrWhiteSpace(differenceReason))throw new ArgumentException("请记录包装与成交要求的核对依据；重大差异请先办理订单变更。");
if(marks.CustomerSpecified&&string.IsNullOrWhiteSpace(marks.Main)&&string.IsNullOrWhiteSpace(marks.Side))throw new ArgumentException("客户指定唛头时，请填写实际内容。");
// The cargo version is the latest cargo version plus 1, read again here.
var next=new CargoSnapshot(Guid.NewGuid().ToString("N"),order,(Cargo(order).LastOrDefault()?.Version??0)+1,inspectionId,inspection.Baseline.Id,packages,marks,totals,differenceReason,actor.Id,DateTime.UtcNow.ToString("O"),"CARGO-1.0");
// The third SyncCargo argument is true when a package type contains "Wood" in any case or the
// character 木. It is also true when a product snapshot's wood-packaging attribute has a value
// other than blank, "否" or "false".
return session.Db.Write(()=>{Save(next.Id,order,"cargo",next.Version,next,actor,"确认实际货物新版本");session.Orders.SyncCargo(order,"包装、重量、尺寸及唛头已核对",packages.Any(p=>p.Type.Contains("Wood",StringComparison.OrdinalIgnoreCase)||p.Type.Contains("木"))||inspection.Baseline.Terms.Lines.Any(l=>l.ProductSnapshot is{} f&&f.Fields.Any(f=>f.Key=="Attribute:木质包装"&&!string.IsNullOrWhiteSpace(f.Value)&&f.Value is not("否" or "false"))),actor);
// A label reminder is raised when the marks carry special label requirements or any product
// attribute whose key contains 标签 has a value.
if(!string.IsNullOrWhiteSpace(marks.SpecialLabelRequirements)||inspection.Baseline.Terms.Lines.Any(l=>l.ProductSnapshot is{} f&&f.Fields.Any(f=>f.Key.StartsWith("Attribute:")&&f.Key.Contains("标签")&&!string.IsNullOrWhiteSpace(f.Value))))session.Orders.CargoLabelReminder(order,marks.SpecialLabelRequirements,actor);
return next;});}}
/// <summary>
/// The template chosen is the highest-version ACTIVE inspection template for the language, and
/// First throws if none exists. The document date is today's local date; the inspection date is
/// parsed from the stored timestamp.
/// </summary>
public DocumentRecord CreateDocument(string order,string inspectionId,string language="zh-en"){lock(session.Gate){Actor(order);var inspection=Inspections(order).Single(x=>x.Id==inspectionId);var template=session.Documents.Templates().Where(t=>t.DocumentType==DocumentType.InspectionRecord&&t.Language==language&&t.Status=="ACTIVE").OrderByDescending(t=>t.Version).First();return session.Documents.Create(inspection.Baseline.SourceQuoteId,template.TemplateId,template.Version,new DocumentOptions{Date=DateOnly.FromDateTime(DateTime.Today),InspectionId=inspection.Id,BaselineId=inspection.Baseline.Id,EnglishConfirmed=true,Packing=inspection.Baseline.Terms.Packing,Delivery=inspection.Baseline.Terms.Delivery,Payment=inspection.Baseline.Terms.Payment,Internal=new InternalDocumentDetails("Actual inspection record",inspection.Actor,inspection.Baseline.Terms.Quality,inspection.Note,string.Join(";",inspection.Evidence.Select(e=>e.AttachmentId)),DateOnly.FromDateTime(DateTime.Parse(inspection.Utc)),true)});}}
/// <summary>
/// Only top-level packages become document rows. Weights are converted to kilograms and volume to
/// cubic metres (L×W×H), each times Count. For example, 10 cartons of 0.5×0.4×0.3 m give 0.6 m³.
/// Contents come from the whole subtree found through RootId, using each package's own Count, and
/// are summed per product.
/// </summary>
public PreparedCargoSource Prepared(string order,string cargoId){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);var cargo=Cargo(order).Single(c=>c.Id==cargoId);var map=cargo.Packages.ToDictionary(p=>p.Id);string RootId(CargoPackage p){while(p.ParentId!=null)p=map[p.ParentId];return p.Id;}PackingPackage[] packages=cargo.Packages.Where(p=>p.ParentId==null).Select(p=>new PackingPackage(p.Id,p.Type,p.Count,CargoMath.Kilograms(p.Net,p.WeightUnit)*p.Count,CargoMath.Kilograms(p.Gross,p.WeightUnit)*p.Count,CargoMath.Metres(p.Length,p.LengthUnit),CargoMath.Metres(p.Width,p.LengthUnit),CargoMath.Metres(p.Height,p.LengthUnit),CargoMath.Metres(p.Length,p.LengthUnit)*CargoMath.Metres(p.Width,p.LengthUnit)*CargoMath.Metres(p.Height,p.LengthUnit)*p.Count,string.Join("\n",new[]{cargo.Marks.Main,cargo.Marks.Side,cargo.Marks.BoxNumbers,cargo.Marks.Destination,cargo.Marks.Model}.Where(x=>x.Length>0)),cargo.Packages.Where(x=>RootId(x)==p.Id).SelectMany(x=>x.Contents.Select(y=>new PackageContent(y.ProductId,y.PerPackageQuantity*x.Count))).GroupBy(x=>x.ItemId).Select(g=>new PackageContent(g.Key,g.Sum(x=>x.Quantity))).ToArray())).ToArray();
// The result is paired with the inspection that this cargo snapshot was confirmed against.
return new(cargo,Inspections(order).Single(i=>i.Id==cargo.InspectionId),false){DocumentPackages=packages};}}
/// <summary>
/// Returns null when nothing blocks. With no inspections it blocks only if active tasks exist.
/// Otherwise checks run in order and the first failure's message is returned.
/// </summary>
public string ShippingBlock(string order){var all=Inspections(order);if(all.Length==0)return session.Fulfillment.Tasks(order).Any(t=>t.Status!=SupplyStatus.Superseded)?"请先完成验货，再确认实际包装和货物。":null;
var inspection=all[^1];if(inspection.Status!=InspectionStatus.Pass)return "请完成验货并取得 PASS；FAIL 必须整改复验，不能继续发货准备。";
// The latest cargo must belong to the latest inspection and to the current baseline.
var cargo=Cargo(order).LastOrDefault();if(cargo==null||cargo.InspectionId!=inspection.Id||cargo.BaselineId!=session.Baselines.Current(order)?.Data.Id)return "请按当前验货和成交条件确认包装及实际货物。";
if(OrderService.Json(session.Fulfillment.Tasks(order).Where(t=>t.Status!=SupplyStatus.Superseded).ToArray())!=OrderService.Json(inspection.Production))return "生产资料已变化，请重新检查验货与包装。";
// Any qualified quantity that differs from the contract blocks shipping, even though Record
// accepted it with a reason.
if(inspection.Quantities.Any(q=>q.Qualified!=inspection.Baseline.Terms.Lines.Single(l=>l.Id==q.ProductId).Quantity))return "实际合格数量与成交数量有差异，请先确认补产、改单或后续分批安排；不能把差异当作已经确认少发。";
// Attachments are only read here, not re-hashed. IO, invalid-data and argument exceptions become
// the message; other exceptions propagate.
foreach(var e in inspection.Evidence)try{session.Masters.ReadAttachment(e.AttachmentId);}catch(Exception ex)when(ex is IOException or InvalidDataException or ArgumentException){return "验货证据缺失或损坏，请从备份恢复后重新核对。";}
return null;}}
