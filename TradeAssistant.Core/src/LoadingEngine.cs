/*
 * Simulates how many packages fit into a caller-chosen set of containers, filling each container
 * front to back with a greedy rule. Calculate runs CalculateRaw twice. The first run uses raw
 * sizes to get a theoretical count. The second run enlarges every box by policy clearances and
 * shrinks every container by an operating clearance. The second run becomes the plan, and it
 * carries the raw weight and volume totals from the first. CalculateRaw validates input, walks
 * each container copy in order, and takes orientations from Directions that pass the door.
 * Unplaced counts are kept per package id, and questions and follow-up asks are gathered as
 * deduplicated sets.
 */
namespace TradeAssistant.Core;

public static class LoadingEngine
{
    public const string Version = "LP-1.0";

    /// <summary>
    /// Throws if any size, door, reference volume or payload is zero or less, if tare is negative,
    /// if the door is larger than the interior, or if code, version, source or verified date is
    /// missing.
    /// </summary>
    public static void Validate(ContainerSpec c){if(string.IsNullOrWhiteSpace(c.Code)||c.Version<1||new[]{c.Length,c.Width,c.Height,c.DoorWidth,c.DoorHeight,c.ReferenceCbm,c.PayloadKg}.Any(n=>n<=0)||c.TareKg<0||c.DoorWidth>c.Width||c.DoorHeight>c.Height||string.IsNullOrWhiteSpace(c.Source)||c.VerifiedDate==default)throw new ArgumentException("柜型尺寸、载荷、来源和核验日期必须完整有效。");}

    private static (decimal L,decimal W,decimal H,string K)[] Directions(LoadingBox b)
    {
        var r=b.Rule;
        // Any allows all six permutations, and Specified takes the rule's own list. Every other
        // orientation value allows only the two keys that keep height vertical.
        var keys=r.Orientation==LoadingOrientation.Any?new[]{"LWH","WLH","LHW","HLW","WHL","HWL"}:r.Orientation==LoadingOrientation.Specified?r.Allowed??Array.Empty<string>():new[]{"LWH","WLH"};
        if(keys.Length==0||keys.Any(k=>!new[]{"LWH","WLH","LHW","HLW","WHL","HWL"}.Contains(k)))throw new ArgumentException("请明确允许的包装方向。");
        // The third letter is the vertical axis, so a pallet may only use keys ending in H.
        if(b.Pallet&&keys.Any(k=>k[2]!='H'))throw new ArgumentException("托盘只允许保持直立；特殊侧放需专业方案。");
        // Any letter other than W or L maps to Height.
        decimal O(char c)=>c switch{'W'=>b.Width,'L'=>b.Length,_=>b.Height};
        // Distinct stops a repeated key in a Specified list from being tried twice.
        return keys.Distinct().Select(k=>(O(k[0]),O(k[1]),O(k[2]),k)).ToArray();
    }

    public static LoadingResult Calculate(LoadingInput input,ContainerChoice[] choices,LoadingSafetyPolicy? policy=null)
    {
        var p=policy??new LoadingSafetyPolicy("PLAN-1.0",0.01m,0.03m,0.03m,0.01m,0.05m,0.02m);
        // Estimated clearance may not be smaller than confirmed clearance.
        if(string.IsNullOrWhiteSpace(p.Version)||new[]{p.ConfirmedClearanceM,p.EstimatedClearanceM,p.PalletHeightAllowanceM,p.MixedSkuClearanceM,p.SoftIrregularClearanceM,p.OperatingClearanceM}.Any(x=>x<0)||p.EstimatedClearanceM<p.ConfirmedClearanceM)throw new ArgumentException("保守计划余量规则无效。");
        // The theoretical preview is useful to reveal oversizing; it is never the executable plan.
        var theoretical=CalculateRaw(input,choices);
        var basis=new List<string>{$"{p.Version}：以下为内部计划余量，不是承运人保证或工程安全结论。",$"柜内各方向及门尺寸保留操作余量 {p.OperatingClearanceM}m。"};
        // Mixing is judged across all boxes, so when it is true, every box gets the mixed-SKU
        // clearance.
        var multi=input.Boxes.SelectMany(b=>b.Contents.Keys).Distinct().Count()>1;
        var inflated=input.Boxes.Select(b=>{
            var common=new[]{"Carton","Wooden Case","Pallet","纸箱","木箱","托盘"}.Contains(b.Type,StringComparer.OrdinalIgnoreCase);
            var c=b.Trust==LoadingTrust.SupplierEstimated?p.EstimatedClearanceM:p.ConfirmedClearanceM;
            var mix=multi?p.MixedSkuClearanceM:0;
            var soft=common?0:p.SoftIrregularClearanceM;
            var palletHeight=b.Pallet?p.PalletHeightAllowanceM:0;
            basis.Add($"{b.Id}：原始 {b.Length}×{b.Width}×{b.Height}m；每尺寸加可信度余量{c}m、混装余量{mix}m、软/不规则外接框余量{soft}m；托盘高度另加{palletHeight}m。原始尺寸保持。");
            // Example with the default policy: an estimated, non-standard 0.40 m bag in a mixed
            // load becomes 0.40+0.03+0.01+0.05 = 0.49 m on every side.
            return b with{Length=b.Length+c+mix+soft,Width=b.Width+c+mix+soft,Height=b.Height+c+mix+soft+palletHeight};
        }).ToArray();
        // Only the interior and door sizes shrink, so payload and reference volume stay unchanged.
        var safeChoices=choices.Select(c=>c with{Container=c.Container with{Length=c.Container.Length-p.OperatingClearanceM,Width=c.Container.Width-p.OperatingClearanceM,Height=c.Container.Height-p.OperatingClearanceM,DoorWidth=c.Container.DoorWidth-p.OperatingClearanceM,DoorHeight=c.Container.DoorHeight-p.OperatingClearanceM}}).ToArray();
        var result=CalculateRaw(input with{Boxes=inflated},safeChoices);
        var warnings=result.Warnings.ToList();
        if(result.Loaded<theoretical.Loaded)warnings.Add($"🟡 理论排列参考{theoretical.Loaded}件，保守计划仅{result.Loaded}件；不要按理论上限安排实际装货。");
        // Warns when theoretical volume reaches 85% of total reference capacity, or weight reaches
        // 90% of total payload, or any raw box reaches 95% of a door's height or width.
        if(result.Loaded>0&&(theoretical.Cbm>=choices.Sum(c=>c.Count*c.Container.ReferenceCbm)*0.85m||theoretical.GrossKg>=choices.Sum(c=>c.Count*c.Container.PayloadKg)*0.9m||input.Boxes.Any(b=>choices.Any(c=>b.Height>=c.Container.DoorHeight*0.95m||b.Width>=c.Container.DoorWidth*0.95m))))
            warnings.Add("🟡 计划数量接近本次理论排列上限，请厂家/货代按实际包装核验；相同数字不代表现场保证。");
        if(multi)warnings.Add("🟡 多SKU混装已增加尺寸余量；请核对实际分区及装载顺序。");
        if(inflated.Any(b=>b.Pallet))warnings.Add("🟡 托盘高度已增加计划余量，请确认缠膜、鼓包和实际总高度。");
        // The plan run measured volume with inflated sizes, so the raw totals are restored from
        // the theoretical run.
        return result with{TheoreticalMaximum=theoretical.Loaded,PlanningBasis=basis.ToArray(),PlanningPolicy=p.Version,Warnings=warnings.ToArray(),NetKg=theoretical.NetKg,GrossKg=theoretical.GrossKg,Cbm=theoretical.Cbm};
    }

    private static LoadingResult CalculateRaw(LoadingInput input,ContainerChoice[] choices)
    {
        // Allows 1 to 500 package lines, and each id must be unique.
        if(input.Boxes.Length<1||input.Boxes.Length>500||input.Boxes.Select(x=>x.Id).Distinct().Count()!=input.Boxes.Length)throw new ArgumentException("包装为空、重复或超过基础规划上限。");
        // Allows 1 to 20 choices, with each count from 1 to 100 and at most 100 containers in
        // total.
        if(choices.Length<1||choices.Length>20||choices.Any(c=>c.Count<1||c.Count>100)||choices.Sum(c=>c.Count)>100)throw new ArgumentException("请明确1至100个候选柜，不会自动替您选择。");
        foreach(var c in choices)
        {
            Validate(c.Container);
            if(c.Container.EquipmentClass!="Closed")throw new ArgumentException("特殊设备资料仅登记，当前基础排列不自动提供特殊柜方案；请专业人员确认。");
            if(c.ActualLimits&&(string.IsNullOrWhiteSpace(c.ConfirmedBy)||string.IsNullOrWhiteSpace(c.Evidence)||c.Date==null))throw new ArgumentException("本次实际限制需要确认人、日期和依据。");
        }
        foreach(var b in input.Boxes)
        {
            // A null top-load limit passes this check.
            if(b.Count<1||b.Count>10000000||new[]{b.Length,b.Width,b.Height,b.GrossKg}.Any(x=>x<=0)||b.NetKg<0||b.NetKg>b.GrossKg||b.Contents.Count==0||b.Contents.Values.Any(x=>x<=0)||!Enum.IsDefined(b.Trust)||!Enum.IsDefined(b.Rule.Orientation)||b.Rule.MaxLayers<1||b.Rule.MaxTopLoadKg is <0)throw new ArgumentException("包装尺寸、重量、件数、货量或堆叠限制无效。");
            // Called only so that an invalid orientation rule throws before any placement.
            Directions(b);
        }
        var remaining=input.Boxes.ToDictionary(b=>b.Id,b=>b.Count);
        var bins=new List<LoadingBin>();
        // Sets keep a warning that repeats across container copies to a single entry.
        var q=new HashSet<string>(input.Questions);
        var ask=new HashSet<string>();
        if(input.Boxes.Any(b=>b.Trust==LoadingTrust.SupplierEstimated))q.Add("🟡 使用厂家预估包装，整个模拟结果属于预估。");
        q.Add("🟡 基础装载模拟/参考方案；不代表最优方案或现场一定可装。请确认重量分布、固定和实际操作空间。");
        foreach(var choice in choices)for(var copy=0;copy<choice.Count;copy++)
        {
            var c=choice.Container;var x=0m;var z=0m;var cbm=0m;var placs=new List<LoadingPlacement>();
            // Largest volume goes first, and ordinal id breaks ties, so placement is
            // deterministic.
            foreach(var b in input.Boxes.OrderByDescending(n=>n.Length*n.Width*n.Height).ThenBy(n=>n.Id,StringComparer.Ordinal))
            {
                if(remaining[b.Id]==0)continue;
                var dirs=Directions(b).Where(o=>o.W<=c.DoorWidth&&o.H<=c.DoorHeight).ToArray();
                if(dirs.Length==0){q.Add($"🔴 {b.Id}：包装尺寸与柜门尺寸存在冲突。");ask.Add("向厂家核对包装方向/尺寸，向货代确认设备或特殊方案。");continue;}
                int bestN=0,bestC=0,bestL=0;decimal bestLength=0;var chosen=dirs[0];
                foreach(var o in dirs)
                {
                    // a is columns across the width and s is layers; a non-stackable box is held
                    // to one layer.
                    var a=Math.Floor(c.Width/o.W);var s=Math.Floor(c.Height/o.H);s=Math.Min(s,b.Rule.Stackable?b.Rule.MaxLayers:1);
                    // Each box can carry floor(limit/gross) boxes above it. Example: a 100 kg
                    // limit with 30 kg boxes gives 3+1 = 4 layers.
                    if(b.Rule.MaxTopLoadKg is{} to)s=Math.Min(s,Math.Floor(to/b.GrossKg)+1);
                    var l=Math.Floor((c.Length-x)/o.L);if(a<=0||s<=0||l<=0)continue;
                    // The count is capped by units left, grid capacity in the remaining length,
                    // and remaining payload.
                    var n=(int)Math.Min(remaining[b.Id],Math.Min(a*s*l,Math.Floor((c.PayloadKg-z)/b.GrossKg)));
                    // Only whole rows used count toward length. Example: n=10, a=2, s=3 gives
                    // ceil(10/6) = 2 rows.
                    if(n<=0)continue;var len=Math.Ceiling(n/(a*s))*o.L;
                    // More pieces wins; on a tie, the shorter occupied length wins.
                    if(n>bestN||(n==bestN&&len<bestLength)){bestN=n;bestLength=len;chosen=o;bestC=(int)Math.Min(a,int.MaxValue);bestL=(int)Math.Min(s,int.MaxValue);}
                }
                // Each package line gets one contiguous block per container, and x moves on so the
                // next line starts behind it.
                if(bestN>0){placs.Add(new(b.Id,bestN,x,chosen.L,chosen.W,chosen.H,bestC,bestL,chosen.K));x+=bestLength;z+=b.GrossKg*bestN;cbm+=b.Length*b.Width*b.Height*bestN;remaining[b.Id]-=bestN;}
                // These weight checks run whether or not anything was placed.
                if(b.GrossKg>c.PayloadKg){q.Add($"🔴 {b.Id}：单包装超过当前柜载荷限制。");ask.Add("核对单件重量，向货代确认特殊运输方案。");}
                if(b.GrossKg>c.PayloadKg/10)q.Add($"🟡 {b.Id}为相对重的单件货物，请专业人员确认重量集中和地板承载。");
            }
            bins.Add(new(bins.Count+1,c,placs.ToArray(),placs.Sum(p=>input.Boxes.First(b=>b.Id==p.PackageId).NetKg*p.Count),placs.Sum(p=>input.Boxes.First(b=>b.Id==p.PackageId).GrossKg*p.Count),cbm,x));
        }
        if(remaining.Values.Any(n=>n>0)){ask.Add("增加柜量或比较其他柜型；也可确认调整包装/托盘方案或分批Shipment。");ask.Add("保守分区模拟可能留白，请货代或装柜人员进一步核对排列；软件不自动改变客户包装约定。");}
        // Loaded is the total count minus what remains. Calculate later replaces the theoretical
        // maximum, planning basis and policy version.
        return new(bins.ToArray(),remaining,input.Boxes.Sum(b=>b.Count)-remaining.Values.Sum(),input.Boxes.Sum(b=>b.Count),input.Boxes.Sum(b=>b.NetKg*b.Count),input.Boxes.Sum(b=>b.GrossKg*b.Count),input.Boxes.Sum(b=>b.Length*b.Width*b.Height*b.Count),q.ToArray(),ask.ToArray(),Version,0,null,"PLAN-1.0");
    }
}
