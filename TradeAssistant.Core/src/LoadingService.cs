/*
 * Plans container loading for an order. It turns either inspected cargo packages or supplier
 * packaging confirmations into loading boxes, runs LoadingEngine over the chosen container types,
 * and stores container specs, plan versions and loading feedback as JSON rows in loading_records.
 * Every public method takes session.Gate and checks a permission first. Rows are only ever
 * inserted, so readers take the last row in rowid order for a code or id. Input is the shared
 * core: Save, Stale, AskManufacturer and ForwarderText rebuild it, and its Scope string lets later
 * calls detect that the packaging or shipment basis has changed.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace TradeAssistant.Core;

public sealed class LoadingService(AppSession session)
{
    /// <summary>
    /// Both strings are stamped into every saved plan.
    /// </summary>
    public const string Version="LP-1.0"; public const string RegistryVersion="CTR-1.0";

    public ManufacturerPackingCandidate ManufacturerCandidate(string id)
    {
        lock(session.Gate)
        {
            session.Auth.Require(Permission.ReadEnterprise);
            var m=session.SmartAssist.Message(id);
            // The lookbehind rejects a length preceded by a digit, dot, comma or minus sign. For
            // example, "50x40x30cm" yields l=50, w=40, h=30 and u=cm.
            var packs=Regex.Matches(m.Original,@"(?<![\d.,-])(?<l>\d+(?:\.\d+)?)\s*[x×*]\s*(?<w>\d+(?:\.\d+)?)\s*[x×*]\s*(?<h>\d+(?:\.\d+)?)\s*(?<u>mm|cm|m)\b",RegexOptions.IgnoreCase);
            // Dimensions are used only when exactly one L×W×H triple appears, because two or more
            // triples would be ambiguous.
            var p=packs.Count==1?packs[0]:null;
            // Accepts only positive invariant-culture numbers, so zero, negative or unparsable
            // text becomes null.
            decimal? N(string text)=>decimal.TryParse(text,NumberStyles.Number,CultureInfo.InvariantCulture,out var n)&&n>0?n:null;
            decimal? Weight(string label)
            {
                // The label is matched as a word followed by an optional ':' or '=' and a kg
                // value. For example, "GW: 12.5kg" gives 12.5. As with dimensions, more than one
                // match yields null.
                var matches=Regex.Matches(m.Original,@"\b"+label+@"\s*[:=]?\s*(\d+(?:\.\d+)?)\s*kg\b",RegexOptions.IgnoreCase);
                return matches.Count==1?N(matches[0].Groups[1].Value):null;
            }
            // The role check comes after the regex matches, but it still runs before any result is
            // built.
            if(m.Role!=MessageRole.Supplier) throw new ArgumentException("请选择厂家原始消息。");
            // The first two questions are always returned, whatever the message contains.
            var questions=new List<string>{"请确认尺寸属于单箱还是托盘外尺寸；软件不会自动判断。","请确认每箱数量、托盘、方向和堆叠限制。"};
            if(p==null)questions.Add("箱规缺失或多个尺寸含义不明，请分别确认。");
            var estimated=Regex.IsMatch(m.Original,@"\b(about|around|approx|estimated)\b|约|预估|大约",RegexOptions.IgnoreCase);
            // When no dimension triple was found, the unit defaults to "cm" and all three
            // dimensions are null.
            return new(id,m.OrderId,m.Original,p==null?null:N(p.Groups["l"].Value),p==null?null:N(p.Groups["w"].Value),p==null?null:N(p.Groups["h"].Value),p==null?"cm":p.Groups["u"].Value.ToLowerInvariant(),Weight("NW"),Weight("GW"),estimated,questions.ToArray());
        }
    }

    public PackagingConfirmation ConfirmManufacturer(PackagingConfirmation input,string messageId,bool explicitlyConfirmed)
    {
        lock(session.Gate)
        {
            session.Auth.Require(Permission.EditOrders);
            var c=ManufacturerCandidate(messageId);
            // The candidate is re-parsed from the stored message, so the caller can only confirm
            // against that message's own order.
            if(!explicitlyConfirmed||c.OrderId!=input.OrderId) throw new ArgumentException("请核对原文、对应产品和包装层级后明确确认。");
            // A message containing estimate wording forces the SupplierEstimated state whatever
            // state the caller passed in. Input later treats that state as unconfirmed.
            var saved=session.Freight.SavePacking(input with{State=c.Estimated?PackingEvidence.SupplierEstimated:input.State,Source="Message:"+messageId+" / "+c.Original+" / "+input.Source},true);
            return saved;
        }
    }
    static string Now=>DateTime.UtcNow.ToString("O");
    static string Id()=>Guid.NewGuid().ToString("N");

    /// <summary>
    /// Returns every row of the given kind in insertion order, including superseded versions.
    /// </summary>
    T[] Read<T>(string kind)=>session.Db.Query("SELECT data_json FROM loading_records WHERE kind=$k ORDER BY rowid",r=>OrderService.Decode<T>(r.GetString(0)),("$k",kind)).ToArray();
    void Append<T>(string kind,string id,int v,string? order,T value,UserInfo actor)
    {
        // Each call adds a new row with (kind, id, version, order, json), and the order column is
        // NULL for container specs.
        session.Db.Execute("INSERT INTO loading_records VALUES($k,$i,$v,$o,$j)",("$k",kind),("$i",id),("$v",v),("$o",(object?)order??DBNull.Value),("$j",OrderService.Json(value)));
        session.Audit.Append(actor,"装柜规划："+kind,id,null,value);
    }
    /// <summary>
    /// Orders that are completed, cancelled, paused or archived keep their loading records
    /// read-only.
    /// </summary>
    void Editable(string order){var st=session.Orders.Get(order).Status;if(st is OrderStatus.Completed or OrderStatus.Cancelled or OrderStatus.Paused or OrderStatus.Archived)throw new ArgumentException("历史结束/暂停业务保持，只能查看原装柜记录。");}

    internal void Initialize()
    {
        using var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("TradeAssistant.Core.Loading.containers-v1.json")!;
        var seed=JsonSerializer.Deserialize<ContainerSpec[]>(stream)!;
        // The spec is validated before insert, and the inserts run in a single Write. INSERT OR
        // IGNORE skips seed rows that a table constraint rejects instead of failing the whole
        // seed.
        session.Db.Write(()=>{foreach(var c in seed){LoadingEngine.Validate(c);session.Db.Execute("INSERT OR IGNORE INTO loading_records VALUES('container',$i,$v,NULL,$j)",("$i",c.Code),("$v",c.Version),("$j",OrderService.Json(c)));}return 0;});
    }

    /// <summary>
    /// Groups the spec rows by Code and keeps the last row of each group, so a later registered
    /// version hides the earlier ones.
    /// </summary>
    public ContainerSpec[] Containers(){lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return Read<ContainerSpec>("container").GroupBy(c=>c.Code).Select(g=>g.Last()).ToArray();}}
    /// <summary>
    /// Registration must move exactly one version past the latest one. A new code starts at 1, and
    /// 40HQ at version 2 only accepts version 3; anything else means another edit happened first.
    /// </summary>
    public ContainerSpec Register(ContainerSpec c){lock(session.Gate){var actor=session.Auth.Require(Permission.EditEnterprise);LoadingEngine.Validate(c);if(c.Version!=(Containers().SingleOrDefault(x=>x.Code==c.Code)?.Version??0)+1)throw new ArgumentException("柜型版本已变化，请刷新。");return session.Db.Write(()=>{Append("container",c.Code,c.Version,null,c,actor);return c;});}}
    public LoadingPlan[] History(string order)
    {
        // Returns every version of every plan for the order, oldest first.
        lock(session.Gate){session.Auth.Require(Permission.ReadEnterprise);return Read<LoadingPlan>("plan").Where(p=>p.OrderId==order).ToArray();}
    }
    public LoadingFeedback[] Feedbacks(string order)
    {
        lock(session.Gate)
        {
            session.Auth.Require(Permission.ReadEnterprise);
            // Feedback rows hold no order id, so they are filtered by the plan ids belonging to
            // this order.
            var ids=History(order).Select(p=>p.Id).ToHashSet();
            return Read<LoadingFeedback>("feedback").Where(f=>ids.Contains(f.PlanId)).ToArray();
        }
    }

    /// <summary>
    /// Builds the boxes to load from the latest cargo record if one exists, and otherwise from the
    /// supplier packaging per order item. Problems that can still be planned around become
    /// questions, while missing or conflicting data throws ArgumentException.
    /// </summary>
    public LoadingInput Input(string order,string? shipment=null,LoadingRule[]? rules=null)
    {
        lock(session.Gate)
        {
        session.Auth.Require(Permission.ReadEnterprise);
        var o=session.Orders.Get(order);var registry=session.Units.Registry();var questions=new List<string>();
        var boxes=new List<LoadingBox>();
        // All lengths are converted to metres through the unit registry, so boxes carry no unit of
        // their own.
        decimal Len(decimal n,string u)=>UnitEngine.Convert(n,u.ToUpperInvariant(),"M",registry).Output;
        // A zero weight skips conversion and stays 0.
        decimal Wt(decimal n,string u)=>n==0?0:UnitEngine.Convert(n,u.ToUpperInvariant(),"KG",registry).Output;
        var cargo=session.Inspection.Cargo(order).LastOrDefault();
        var ship=shipment==null?null:session.Shipments.Get(shipment);
        if(ship!=null&&ship.OrderId!=order)throw new ArgumentException("Shipment不属于当前业务。");
        object basis;
        if(cargo!=null)
        {
            var it=session.Inspection.Inspections(order).Last();
            // A ⚠ question is added if the cargo no longer matches the latest passed inspection or
            // the current baseline. Confirm rejects any plan whose questions start with ⚠.
            if(it.Id!=cargo.InspectionId||it.Status!=InspectionStatus.Pass||cargo.BaselineId!=session.Baselines.Current(order)?.Data.Id)questions.Add("⚠ Cargo对应的验货或成交依据已变化；只能作历史尺寸参考，不能确认装柜方案。");
            // With a shipment, its actual packing is used if recorded, otherwise its planned
            // packing. Without a shipment, the cargo's own packages are used.
            var packs=ship==null?cargo.Packages:((ship.Actual?.Packing??ship.Packing).Select(p=>p.Package)).ToArray();
            CargoMath.Calculate(packs);var map=packs.ToDictionary(p=>p.Id);
            // Follows ParentId links up to the outermost package, so nested contents are credited
            // to the package that actually gets loaded.
            string ExternalId(CargoPackage p){while(p.ParentId!=null)p=map[p.ParentId];return p.Id;}
            foreach(var p in packs.Where(p=>p.ParentId==null))
            {
                // Sums PerPackageQuantity × Count per product over the whole package tree. A flat
                // package divides the sum by its own Count, so 10 cartons holding 12 each give
                // 120/10 = 12 per carton. A nested package keeps the total.
                var nested=packs.Any(x=>x.ParentId==p.Id);var contents=packs.Where(x=>ExternalId(x)==p.Id).SelectMany(x=>x.Contents.Select(c=>(c.ProductId,q:c.PerPackageQuantity*x.Count))).GroupBy(x=>x.ProductId).ToDictionary(g=>g.Key,g=>g.Sum(x=>x.q)/(nested?1:p.Count));
                if(nested)questions.Add("🟡 "+p.Id+"为多层包装；产品数量保留合计，不宣称每托平均数是实际分配。");
                // A package counts as a pallet when its type contains "Pallet" or "托". The final
                // argument tells readers whether the contents are totals.
                boxes.Add(new(p.Id,p.Count,Len(p.Length,p.LengthUnit),Len(p.Width,p.LengthUnit),Len(p.Height,p.LengthUnit),Wt(p.Net,p.WeightUnit),Wt(p.Gross,p.WeightUnit),contents,"Cargo:"+(ship?.CargoId??cargo.Id),LoadingTrust.ActualCargo,p.Type.Contains("Pallet",StringComparison.OrdinalIgnoreCase)||p.Type.Contains("托"),Rule(p.Id,null,rules,ref questions),p.Type,nested));
            }
            basis=new{cargo=cargo.Id,inspection=it.Id,shipment=ship,packages=packs,baseline=session.Baselines.Current(order)?.Data.Id};
        }
        else
        {
            var packings=session.Freight.Packings(order);var issues=session.Freight.PackingIssues(order);
            // Issues mentioning conflict, inconsistency or change block planning outright, and
            // every issue is listed in the message.
            if(issues.Any(x=>x.Contains("冲突")||x.Contains("不一致")||x.Contains("变化")))throw new ArgumentException(string.Join("；",issues));
            foreach(var it in o.Items)
            {
                var current=packings.Where(p=>p.ItemId==it.Id).ToArray();
                var confirmed=current.Where(p=>p.State==PackingEvidence.SupplierConfirmed).ToArray();
                // Supplier-confirmed packings take precedence. If none are confirmed, every
                // current packing competes, and anything other than exactly one candidate throws.
                var candidates=confirmed.Length==0?current:confirmed;
                if(candidates.Length!=1)throw new ArgumentException("请先明确当前厂家包装方案，避免多个方案自动择一。");
                var p=candidates[0];
                if(!session.Freight.CurrentPacking(p))throw new ArgumentException("厂家包装依据已经变化，请重新确认。");
                // All of these fields must be present, and quantity and per-case count must be
                // positive, before any box is built.
                if(it.Quantity is not {} itemQty||itemQty<=0|| p.PerCase is not {} full||full<=0||p.Net is not {} packageNetKg||p.Gross is not {} packageGrossKg||p.Length is not {} length||p.Width is not {} width||p.Height is not {} height||p.Palletized is not {} isPallet)throw new ArgumentException("当前还缺厂家包装数据：数量、箱规、净毛重或是否托盘。请生成厂家确认内容。");
                var net=packageNetKg;var gross=packageGrossKg;var l=length;var w=width;var h=height;
                if(p.Palletized.Value)
                {
                    if(p.PalletLength is not {} palletLength||p.PalletWidth is not {} palletWidth||p.LoadedHeight is not {} loadedHeight||p.PalletGross is not {} palletGrossKg||p.CasesPerPallet is not {} casesPerPallet)throw new ArgumentException("请确认托盘外尺寸、装后高度、每托箱数和单托毛重。");
                    // A pallet becomes the loading unit. Its quantity is per-case ×
                    // cases-per-pallet, it takes the pallet dimensions and gross weight, and its
                    // net weight is per-case net × cases.
                    full*=casesPerPallet;l=palletLength;w=palletWidth;h=loadedHeight;gross=palletGrossKg;net*=casesPerPallet;
                }
                // Example: 1000 units at 24 per case gives 41 full cases holding 984 units and a
                // remainder of 16. Palletised at 40 cases, the full unit is 960, giving 1 full
                // pallet and a remainder of 40.
                var count=decimal.Floor(itemQty/full);var rem=itemQty-count*full;var trust=p.State==PackingEvidence.SupplierConfirmed?LoadingTrust.SupplierConfirmed:LoadingTrust.SupplierEstimated;
                void AddBox(string suffix,int c,decimal qty)
                {
                    // The box id is the packing id plus "-full" or "-tail", and Rule looks up
                    // caller rules by that id.
                    var id=p.Id+suffix;var rule=Rule(id,p,rules,ref questions);var nested=p.Palletized.GetValueOrDefault();boxes.Add(new(id,c,Len(l,p.DimensionUnit),Len(w,p.DimensionUnit),Len(h,p.DimensionUnit),Wt(net,p.WeightUnit),Wt(gross,p.WeightUnit),new(){[it.Id]=qty},"PackagingConfirmation:"+p.Id+":V"+p.Version,trust,nested,rule,nested?"Pallet":p.Type,false));
                }
                if(count>0)AddBox("-full",(int)count,full);
                // The tail box reuses the full package's dimensions and weights and carries only
                // the remaining quantity.
                if(rem>0){AddBox("-tail",1,rem);questions.Add("🟡 尾包/尾托货量按余数，尺寸重量保守按整包参考；请确认实际重量。");}
            }
            basis=new{products=o.Items,packages=packings,baseline=session.Baselines.Current(order)?.Data.Id};
        }
        // Scope is the JSON of the source data plus the registry version. Rules are not part of
        // it, which is why Stale can rebuild Input without them.
        var scope=OrderService.Json(new{basis,registry.Version});
        return new(order,shipment,scope,boxes.ToArray(),questions.Distinct().ToArray(),registry.Version);
        }
    }

    public LoadingPlan Save(string order,string? shipment,ContainerChoice[] choices,LoadingRule[]? rules=null,string? id=null,int expected=0)
    {
        lock(session.Gate)
        {
        var actor=session.Auth.Require(Permission.EditOrders);Editable(order);
        var input=Input(order,shipment,rules);
        // A booked shipment weight limit caps every chosen container's payload.
        if(shipment!=null&&session.Shipments.Get(shipment).Plan.WeightLimitKg is {} bookedLimit&&choices.Any(c=>c.Container.PayloadKg>bookedLimit))throw new ArgumentException("Booking已有更低重量限制，请使用本次实际设备限制，不能按参考载荷忽略。");
        foreach(var choice in choices)
        {
            var stored=Read<ContainerSpec>("container").SingleOrDefault(c=>c.Code==choice.Container.Code&&c.Version==choice.Container.Version)??throw new ArgumentException("柜型参考版本未登记。");
            // Unless ActualLimits is set, a chosen container must compare equal to its registered
            // spec of the same code and version.
            if(!choice.ActualLimits&&stored!=choice.Container)throw new ArgumentException("参考参数不能被静默改变，请记录本次实际限制。");
        }
        var previous=id==null?null:History(order).LastOrDefault(p=>p.Id==id)??throw new ArgumentException("装柜方案不存在。");
        // This is an optimistic check. A new plan expects version 0, an existing one expects its
        // latest version, and the shipment link cannot change between versions.
        if((previous?.Version??0)!=expected||(previous!=null&&previous.ShipmentId!=shipment))throw new ArgumentException("方案版本或Shipment已变化。");
        var res=LoadingEngine.Calculate(input,choices);
        var plan=new LoadingPlan(id??Id(),expected+1,order,shipment,input,choices,res,LoadingState.SoftwareEstimate,"","",actor.Id,Now,Version,RegistryVersion);
        return session.Db.Write(()=>{Append("plan",plan.Id,plan.Version,order,plan,actor);if(input.Questions.Length==0&&input.Boxes.All(b=>b.Trust!=LoadingTrust.SupplierEstimated))session.Orders.CompleteLoadingPacking(order,actor);if(previous!=null&&OrderService.Json(previous.Choices)!=OrderService.Json(choices))Todo(order,"装柜方案变化：重新核对运费与当前预计利润","请通过货代报价确认新柜型/柜量费用；旧报价利润保持。",actor);return plan;});
        }
    }
    void Todo(string order,string title,string text,UserInfo actor){session.Orders.LoadingTodo(order,title,text,actor);}
    /// <summary>
    /// If Input now throws because the basis has changed, the exception propagates instead of
    /// returning true.
    /// </summary>
    public bool Stale(LoadingPlan p)=>Input(p.OrderId,p.ShipmentId).Scope!=p.Input.Scope;

    public LoadingPlan Confirm(string order,string id,int version,string person,string evidence)
    {
        lock(session.Gate)
        {
        var actor=session.Auth.Require(Permission.EditOrders);Editable(order);
        var p=History(order).Last(p=>p.Id==id);
        // A plan can be confirmed only if it is the latest SoftwareEstimate version, its scope is
        // still current, nothing is left unloaded, it has no ⚠ question and no supplier-estimated
        // box, and both the forwarder confirmer and the evidence are filled in.
        if(p.Version!=version||p.State!=LoadingState.SoftwareEstimate||Stale(p)||p.Result.Remaining.Values.Any(n=>n>0)||p.Input.Questions.Any(q=>q.StartsWith("⚠"))||p.Input.Boxes.Any(b=>b.Trust==LoadingTrust.SupplierEstimated)||string.IsNullOrWhiteSpace(person)||string.IsNullOrWhiteSpace(evidence))throw new ArgumentException("请先解决未装入、预估/待确认或来源变化，并填写货代确认人和依据。");
        var next=p with{Version=version+1,State=LoadingState.ForwarderConfirmed,ConfirmedBy=person,Evidence=evidence,Actor=actor.Id,Utc=Now};
        return session.Db.Write(()=>{Append("plan",id,next.Version,order,next,actor);return next;});
        }
    }
    public string AskManufacturer(string order,string? shipment=null)
    {
        lock(session.Gate)
        {
        var actor=session.Auth.Require(Permission.EditOrders);
        string q;
        // When Input cannot be built, its error message stands in for the question list.
        try{q=string.Join("；",Input(order,shipment).Questions);}
        catch(ArgumentException e){q=e.Message;}
        var text="请确认本批包装外尺寸及单位、净毛重、每包数量、托盘外尺寸/装后高度/重量、是否可叠放、最大层数及允许方向。"+q+"\nPlease confirm outer dimensions and units, NW/GW, quantity per package, pallet dimensions/loaded height/weight, stacking limits and permitted orientation.";
        session.Db.Write(()=>{Todo(order,"装柜前厂家包装确认",text,actor);return 0;});return text;
        }
    }

    public string ForwarderText(LoadingPlan p)
    {
        lock(session.Gate)
        {
        session.Auth.Require(Permission.ReadEnterprise);
        // Reloads the exact stored version so the text reflects persisted data, not the caller's
        // copy.
        p=History(p.OrderId).Single(x=>x.Id==p.Id&&x.Version==p.Version);
        var products=session.Orders.Get(p.OrderId).Items.ToDictionary(i=>i.Id,i=>i.Name+" / "+i.ProductSnapshot?.Value("EnglishName")+" ["+i.Unit+"]");
        if(Stale(p))throw new ArgumentException("包装/Shipment已变化，请重新生成方案。");
        // Product ids without a matching order item are printed as raw ids. Quantities are
        // labelled per outer package or as group totals according to ContentsAreTotals.
        return $"装柜确认参考 / Loading reference · {p.Id} V{p.Version}\n🟡 基础模拟，不是已确认装柜结果 / Software estimate\n{string.Join("\n",p.Input.Boxes.Select(b=>$"{b.Id}: {string.Join(" / ",b.Contents.Select(c=>products.GetValueOrDefault(c.Key,c.Key)+(b.ContentsAreTotals?" total quantity for this packing group=":" quantity per outer package=")+c.Value))}; {b.Count} packages; {b.Length}×{b.Width}×{b.Height} m; NW {b.NetKg} kg / GW {b.GrossKg} kg per package; {b.Source}; {b.Trust}; pallet={b.Pallet}; orientation={b.Rule.Orientation}; stack={b.Rule.Stackable}/{b.Rule.MaxLayers}"))}\nGW {p.Result.GrossKg} KG; CBM {p.Result.Cbm}; {string.Join(" + ",p.Choices.Select(c=>$"{c.Count}×{c.Container.Code}"))}; Planning Load {p.Result.Loaded} packages; Theoretical Maximum (basic lattice reference) {p.Result.TheoreticalMaximum}; remaining {p.Result.Remaining.Values.Sum()} packages\n{string.Join("\n",p.Result.Warnings)}\n{string.Join("\n",p.Result.PlanningBasis??Array.Empty<string>())}\n请根据实际承运人、设备和操作条件确认。Please confirm against actual carrier, equipment and operating conditions.";
        }
    }
    public LoadingFeedback RecordActual(string order,string planId,string reason,int? expectedVersion=null)
    {
        lock(session.Gate)
        {
        var actor=session.Auth.Require(Permission.EditOrders);Editable(order);
        var p=History(order).Last(p=>p.Id==planId);
        if(expectedVersion is {} expected&&p.Version!=expected)throw new ArgumentException("装柜方案已更新，请选择当前版本后记录实际反馈。");
        if(p.ShipmentId==null)throw new ArgumentException("请使用关联Shipment的装柜方案。");
        var ship=session.Shipments.Get(p.ShipmentId);
        if(ship.Actual==null)throw new ArgumentException("尚未由Shipment确认实际装货。");
        // Feedback is recorded once per plan and shipment version. A repeat call returns the
        // existing record before the reason is checked.
        var existing=Feedbacks(order).SingleOrDefault(b=>b.PlanId==planId&&b.ShipmentVersion==ship.Version);if(existing!=null)return existing;
        var t=CargoMath.Calculate(ship.Actual.Packing.Select(p=>p.Package).ToArray());
        if(string.IsNullOrWhiteSpace(reason))throw new ArgumentException("请记录差异原因或明确说明尚待核实，不自动猜测。");
        // The actual totals come from the shipment's recorded packing, and the plan's Scope is
        // kept for later comparison.
        var fb=new LoadingFeedback(Id(),planId,p.Version,ship.Id,ship.Version,t.Packages,t.NetKg,t.GrossKg,t.Cbm,ship.Plan.ContainerType,ship.Actual.Containers.Length,reason,p.Input.Scope,actor.Id,Now);
        return session.Db.Write(()=>{Append("feedback",fb.Id,1,order,fb,actor);Todo(order,"实际装柜反馈：核对物流费用与当前预计利润",reason,actor);return fb;});
        }
    }

    /// <summary>
    /// Returns the caller's rule for this package id, or otherwise a conservative default built
    /// from the packaging confirmation.
    /// </summary>
    static LoadingRule Rule(string id,PackagingConfirmation? p,LoadingRule[]? rules,ref List<string> q)
    {
        var c=rules?.SingleOrDefault(r=>r.PackageId==id);
        // A caller rule is used as given but must name a source and a date. Duplicate rules for
        // one id make SingleOrDefault throw.
        if(c!=null){if(string.IsNullOrWhiteSpace(c.Source)||c.Date==null)throw new ArgumentException("方向/堆叠限制需来源和日期。");return c;}
        // Cargo boxes have no confirmation, so without a caller rule they always get this ⚠
        // question, which blocks Confirm.
        if(p==null||p.Stackable==null||p.Sideways==null||p.Inverted==null)q.Add("⚠ "+id+"：堆叠或方向尚未完整确认，暂按直立、不堆叠。请厂家确认。");
        // Any orientation is allowed only when both sideways and inverted are explicitly true and
        // the package is not palletised. Stacking needs an explicit true, and max layers defaults
        // to 1.
        return new(id,p?.Sideways==true&&p.Inverted==true&&p.Palletized!=true?LoadingOrientation.Any:LoadingOrientation.Upright,null,p?.Stackable==true,p?.MaxLayers??1,null,p?.Source??"未确认，保守处理",p?.Date);
    }
}
