/*
 * Builds the customs checklist for one record under the app gate, adding one CustomsIssue per
 * check in a fixed order: an optional staleness conflict, the shipment, two items per product
 * line, documents, absent check kinds, each recorded check, and the agency. Each item carries a
 * confidence, what is on file, why it matters, who should answer, the question to ask, a source id
 * and a target area, and all items share one deadline text.
 */
namespace TradeAssistant.Core;
public sealed partial class CustomsService
{
    /// <summary>
    /// Every item of the checklist, confirmed ones included; Transition needs all of them Confirmed
    /// before a forward step. Keys: "source", "shipment", "product:&lt;lineId&gt;" (declaration
    /// elements), "product:&lt;lineId&gt;:hs" (code and statutory unit), "documents",
    /// "checks:&lt;kind&gt;" (no check of that kind yet), "check:&lt;id&gt;" and "agency". An HS code
    /// counts as confirmed once it is past Candidate, as in TaxLinks. Latest is the shipment's
    /// document deadline when one is planned. Only reads, so it can run inside a write.
    /// </summary>
    public CustomsIssue[] Issues(string recordId)
    {
        // When no document deadline is planned, a fixed phrase stands in for the date; the order's
        // country is used only in the country-requirement question.
        lock(app.Gate){var r=Get(recordId);var latest=r.Shipment.Plan.DocumentDeadline?.ToString("yyyy-MM-dd")??"实际申报前";var list=new List<CustomsIssue>();var country=app.Orders.Get(r.OrderId).Country;
            void Add(string key,EvidenceConfidence c,string title,string existing,string why,string who,string ask,string source,string target)=>list.Add(new(key,c,title,existing,why,who,ask,source,latest,target));
            // Only when Stale reports the record out of step is a Conflict added, pointing at the
            // shipment so the sources get checked again.
            if(Stale(r))Add("source",EvidenceConfidence.Conflict,"货物或成交条件已变化，需要重新核对本批报关资料","档案基于 "+r.Shipment.Number+" V"+r.Shipment.Version+"；成交版本 "+r.BaselineId,"申报资料必须与当前实际货物和成交条件一致。","本企业业务人员","请核对本批货物和成交变更后重新核对来源。",r.ShipmentId,"shipment");
            var actual=r.Shipment.Actual!=null;
            // Recorded actual loading makes this Confirmed and shows its date and place; otherwise
            // it is Estimated and lists the planned packages as "type x count".
            Add("shipment",actual?EvidenceConfidence.Confirmed:EvidenceConfidence.Estimated,actual?"本批实际装货资料已确认":"本批实际装货资料尚未确认，目前按计划货物准备",actual?"实际装货 "+r.Shipment.Actual!.LoadedDate.ToString("yyyy-MM-dd")+" "+r.Shipment.Actual.LoadingPlace:"计划货物："+string.Join("；",r.Shipment.Packing.Select(p=>p.Package.Type+" x "+p.Package.Count)),"数量、件数和毛净重须按实际装货申报。","厂家 / 货代","请提供本批实际装货的件数、毛净重和唛头。",r.ShipmentId,"shipment");
            foreach(var p in r.Products)
            {
                var name=p.ChineseName.Length>0?p.ChineseName:p.EnglishName;
                var missing=new[]{("中文品名",p.ChineseName),("英文品名",p.EnglishName),("规格",p.Specification),("材质",p.Material),("用途",p.Usage),("品牌",p.Brand),("原产地",p.Origin)}.Where(x=>string.IsNullOrWhiteSpace(x.Item2)).Select(x=>x.Item1).ToArray();
                // Any blank element makes the item Unverified unless the product is already in
                // Conflict, which stays Conflict; with nothing blank the product's own confidence
                // is used, and the title reads confirmed only for Confirmed.
                Add("product:"+p.LineId,missing.Length>0&&p.Confidence!=EvidenceConfidence.Conflict?EvidenceConfidence.Unverified:p.Confidence,name+"：申报要素"+(missing.Length>0?"缺少"+string.Join("、",missing):p.Confidence==EvidenceConfidence.Confirmed?"已确认":"待确认"),
                    $"型号 {p.Model}；规格 {p.Specification}；材质 {p.Material}；用途 {p.Usage}；品牌 {p.Brand}；原产地 {p.Origin}","品名、材质、用途、品牌和原产地是申报要素，软件不推测。","厂家 / 报关专业人员",$"请确认{name}（{p.Model}）的材质、用途、品牌和原产地，用于本批出口申报。",p.ProductVersionId,"product");
                var hs=p.Hs;var statutory=p.StatutoryQuantity!=null&&!string.IsNullOrWhiteSpace(p.StatutoryUnit);
                // No HS record gives Unverified; a record made for another product version gives
                // Conflict; Candidate gives Estimated; past Candidate it is Confirmed only when
                // both the statutory quantity and unit are present, otherwise Unverified.
                var code=hs==null?EvidenceConfidence.Unverified:hs.ProductVersionId!=p.ProductVersionId?EvidenceConfidence.Conflict:hs.Status==HsConfirmation.Candidate?EvidenceConfidence.Estimated:statutory?EvidenceConfidence.Confirmed:EvidenceConfidence.Unverified;
                Add("product:"+p.LineId+":hs",code,name+"："+(hs==null?"商品编码尚未确认":hs.Status==HsConfirmation.Candidate?"商品编码仅为候选":!statutory?"法定单位及数量待确认":"商品编码已记录确认"),
                    hs==null?"暂无编码":$"{hs.Code} · {hs.Status} · {hs.Evidence.Result}；法定单位 {p.StatutoryQuantity} {p.StatutoryUnit}","商品编码决定监管条件、退税和法定单位，须由专业人员或官方来源确认。","报关专业人员",$"请确认{name}（{p.Model} {p.Specification}）的商品编码、法定单位及依据。",hs?.Evidence.SourceId??"","product");
            }
            var docs=r.DocumentIds.Select(app.Documents.Get).ToArray();
            // Fewer than two linked documents is Unverified whatever their state; otherwise any
            // VOID document or one with shipment warnings gives Conflict, all FINAL or SENT gives
            // Confirmed, and anything else Estimated, e.g. two FINAL documents where one has a
            // warning still give Conflict.
            var docState=docs.Length<2?EvidenceConfidence.Unverified:docs.Any(d=>d.State==DocumentState.VOID||app.Documents.ShipmentWarnings(d.Id).Length>0)?EvidenceConfidence.Conflict:docs.All(d=>d.State is DocumentState.FINAL or DocumentState.SENT)?EvidenceConfidence.Confirmed:EvidenceConfidence.Estimated;
            Add("documents",docState,docState switch{EvidenceConfidence.Unverified=>"尚未关联本批商业发票和装箱单",EvidenceConfidence.Conflict=>"关联的发票或装箱单已作废或基于旧货物资料",EvidenceConfidence.Estimated=>"本批发票和装箱单尚未生成正式文件",_=>"本批发票和装箱单已关联"},
                docs.Length==0?"暂无关联文件":string.Join("；",docs.Select(d=>d.Number+" · "+d.State)),"报关资料须与本批正式商业发票、装箱单一致。","本企业单证人员","请生成并核对本批商业发票和装箱单。",string.Join(",",r.DocumentIds),"documents");
            // Both kinds must have at least one check on record; a pending check of a kind is
            // enough to suppress this item, and that check is then reported by its own entry
            // below.
            foreach(var (kind,title) in new[]{("CountryRequirement","目的国进口要求尚未核验"),("TradeRestriction","出口管制 / 贸易限制尚未核验")})
                if(!r.Checks.Any(c=>c.Kind==kind))Add("checks:"+kind,EvidenceConfidence.Unverified,title,"暂无核验记录","特殊要求或限制须以官方或专业来源核验，软件不作结论。","报关专业人员 / 客户",kind=="CountryRequirement"?$"请确认本批货物进口到{country}需要的证书、标签或许可。":"请确认本批货物是否涉及出口管制、制裁或其他贸易限制。","","checks");
            // Keyed by check id, so several checks of one kind each get an item: Checked is
            // Confirmed, Problem is Conflict, and any other status is Unverified when critical,
            // else Estimated.
            foreach(var c in r.Checks)Add("check:"+c.Id,c.Status switch{RegulatoryCheckStatus.Checked=>EvidenceConfidence.Confirmed,RegulatoryCheckStatus.Problem=>EvidenceConfidence.Conflict,_=>c.Critical?EvidenceConfidence.Unverified:EvidenceConfidence.Estimated},
                c.Country+"："+c.Question+(c.Status==RegulatoryCheckStatus.Problem?"（有问题）":c.Status==RegulatoryCheckStatus.Pending?"（待核验）":""),c.Evidence==null?"暂无核验依据":c.Evidence.Result+"；"+c.Evidence.Basis,"核验结论须有来源、日期和确认人。","报关专业人员 / 客户",c.Question,c.Evidence?.SourceId??"","checks");
            // Choosing an agency is enough for Confirmed; nothing else about it is checked here.
            Add("agency",r.Agency==null?EvidenceConfidence.Unverified:EvidenceConfidence.Confirmed,r.Agency==null?"尚未选择报关服务方":"报关服务方："+r.Agency.Name,r.Agency==null?"暂无":r.Agency.Name+" · "+r.Agency.Ports,"实际申报由报关服务方办理，软件不代为申报。","本企业业务人员","请确认本批由哪家报关服务方办理申报。",r.Agency?.Id??"","agency");
            return list.ToArray();}
    }
}
