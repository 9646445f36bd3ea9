/*
 * Lets the user compare one order item's customer requirement with the supplier proposals for that
 * item, and find the next issue to resolve at a chosen stage. The constructor builds the fields,
 * then local functions share the captured `offers` array and the selected indexes. `Refresh`
 * reloads the requirement and the proposals. `Check` asks `s.Matching` for a match and adjusts its
 * primary field, and `RefreshPrimary` shows that field. The save action (`ContinueWithoutClosing`)
 * sends the user to whichever sub-form fits the current issue. Every sub-form is shown through
 * `WorkspaceAdapter` and followed by `Refresh`, so the lists match what the sub-form saved.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

/// <summary>
/// Editor form whose whole behaviour is set up by wiring closures in the constructor.
/// </summary>
public sealed class RequirementMatchingForm:EditorForm{
    public RequirementMatchingForm(AppSession s,string order,string? itemId=null,string? offerId=null,bool allowProposedPreview=true):base("客户需求与厂家方案核对","客户要什么与厂家提供什么分别保存；有值不等于匹配。"){Name="RequirementMatching:"+(itemId??"all")+":"+(offerId??"select");
        // Assumes the order has at least one item, because `items[0]` is read for the default
        // choice.
        var items=s.Orders.Get(order).Items;
        var item=Choice("产品","matchItem",items.Select(i=>i.Name).ToArray(),items[0].Name);
        var offers=Array.Empty<SupplyProposal>();
        // Entry 0 is always the "请选择" placeholder, so offer combo index N maps to `offers[N-1]`.
        var offer=Choice("厂家方案","matchOffer",new[]{"请选择"},"请选择");
        var summary=Input("现在先处理","matchSummary","",true,false);
        summary.ReadOnly=true;
        summary.Height=150;
        // The stage index is cast straight to `SpecStage`, so this list must stay in that enum's
        // order; the default is index 1.
        var stage=Choice("核对阶段","matchStage",new[]{"现在","报价前","成交前","生产前","发货前"},"报价前");
        var buttons=new FlowLayoutPanel{AutoSize=true};Field("需要时",buttons);
        SetFieldVisible(buttons,false);
        var moreButton=new Button { Text="管理需求、厂家方案与完整对照", Name="matchMore", AutoSize=true };
        Field("资料与历史",moreButton);
        moreButton.Click+=(_,_)=>SetFieldVisible(buttons,!buttons.Visible);
        var proposed=new CheckBox{Name="guidedProposedQuote",Text="先按厂家已核实的推荐方案报价，客户尚未接受",AutoSize=true};
        Field("客户还没有选具体方案？",proposed);
        // The checkbox is only offered while the order has no current baseline, and `Check` tests
        // the baseline again, so a checked box has no effect once a baseline exists.
        SetFieldVisible(proposed,allowProposedPreview&&s.Baselines.Current(order)==null);
        proposed.CheckedChanged+=(_,_)=>RefreshPrimary();
        var unitReview=new Button{Text="核对单位对应（不确认采购数量）",Name="matchUnitReview",AutoSize=true};
        Field("单位对应",unitReview);
        // Calls `Selected()`, so clicking with the placeholder selected raises the "请选择厂家方案"
        // error.
        unitReview.Click+=(_,_)=>{using var w=new QuantityUnitReviewForm(s,order,Selected());WorkspaceAdapter.ShowWorkspace(w,this);Refresh();};
        // The quantity text only changes while a real proposal is selected and the match has a
        // `Quantity` row; otherwise the previous text stays.
        var quantities=FlowUi.Label("请选择厂家方案查看数量对应",10);quantities.Name="matchQuantitySummary";Field("数量与单位",quantities);Action refreshQuantities=()=>{if(offer.SelectedIndex>0){var row=Check().Rows.FirstOrDefault(r=>r.Field=="Quantity");if(row!=null){quantities.Text="客户数量："+row.Customer+"\n厂家报价："+row.Supplier+"\n"+row.Why.Replace("NEEDS_RECHECK：","需要重新确认：");}}};offer.SelectedIndexChanged+=(_,_)=>refreshQuantities();stage.SelectedIndexChanged+=(_,_)=>refreshQuantities();
        string ItemId()=>items[item.SelectedIndex].Id;
        // Keeps the last entry for each proposal Id and keeps the order in which the Ids first
        // appear. It then preselects the last proposal: with 3 proposals the combo has 4 entries
        // and index 3 picks `offers[2]`. With 0 proposals the placeholder stays selected and
        // `RefreshPrimary` is skipped.
        void Refresh(){var req=s.Matching.Current(order,ItemId());offers=s.Matching.Offers(order).Where(p=>p.ItemId==ItemId()).GroupBy(p=>p.Id).Select(g=>g.Last()).ToArray();offer.Items.Clear();offer.Items.Add("请选择");offer.Items.AddRange(offers.Select((p,index)=>s.Masters.Get(p.SupplierId).Name+" / 方案"+(index+1)+" · V"+p.Version).ToArray());offer.SelectedIndex=offers.Length;SaveButton.Text=req==null?"建立客户需求":offers.Length==0?"新增厂家方案":"处理当前问题";summary.Text=req==null?"先建立客户需求；可以从当前资料导入候选再逐项核对。":"需求V"+req.Version+"已保留；请选择厂家方案。";if(offers.Length>0)RefreshPrimary();}
        // Throws when the placeholder is selected; most buttons and the save action rely on this
        // to stop early.
        SupplyProposal Selected(){if(offer.SelectedIndex<=0)throw new ArgumentException("请选择厂家方案。");return offers[offer.SelectedIndex-1];}
        RequirementMatch Check()
        {
            var match=s.Matching.Check(order,Selected().Id,(SpecStage)stage.SelectedIndex,proposed.Checked&&s.Baselines.Current(order)==null);
            // Forces the primary field to `Quantity` when prices need rechecking or quantity is
            // already primary, unless the proposal has exactly one quantity entry with a unit.
            var quantity=Selected().Fields.GetValueOrDefault("Quantity")??Array.Empty<RequirementEvidence>();
            // 数量无单位时必须先核对数量/单位。
            if((match.PriceNeedsRecheck||match.PrimaryField=="Quantity")&&(quantity.Length!=1||string.IsNullOrWhiteSpace(quantity[0].Unit)))return match with{PrimaryField="Quantity"};
            // Example: `PriceNeedsRecheck` is true and the proposal has one quantity entry with
            // unit "pcs", so the quantity test fails and `PriceConditions` becomes primary.
            return match.PriceNeedsRecheck?match with{PrimaryField="PriceConditions"}:match;
        }
        void RefreshPrimary()
        {
            if(offer.SelectedIndex<=0)return;
            var match=Check();
            // Only rows that are neither Equal nor NotApplicable count as problems, so the count
            // can include rows that do not block.
            var problems=match.Rows.Where(r=>r.Status!=MatchStatus.Equal&&r.Status!=MatchStatus.NotApplicable).ToArray();
            var row=match.Rows.FirstOrDefault(r=>r.Field==match.PrimaryField);
            // The colour is success when there is no primary row, error for a conflict, and
            // warning for any other status.
            summary.ForeColor=row==null?UiAppearance.Current.Palette.Success:row.Status==MatchStatus.Conflict?UiAppearance.Current.Palette.Error:UiAppearance.Current.Palette.Warning;
            SaveButton.Text=match.Rows.All(row=>!row.Blocking)?(Selected().PriceId==null?"录入此方案的厂家价格":"继续填写成本并报价"):match.PrimaryField=="MOQ"?"核对本次数量与起订量":match.PrimaryField=="PriceConditions"?"按当前条件重新确认厂家报价":"确认："+(row?.Name??"厂家方案条件");
            summary.Text=$"厂家方案与客户需求有{problems.Length}项需要处理。\r\n"+
                (row==null?"✓ 当前阶段逐项一致。":$"现在先解决：{row.Name}\r\n{MatchingEngine.Label(row.Status)}\r\n{row.Why.Replace("NEEDS_RECHECK：","需要重新确认：")}");
        }
        // The offer combo also drives `refreshQuantities`, which was attached earlier, so both
        // handlers run on each change.
        item.SelectedIndexChanged+=(_,_)=>Refresh();offer.SelectedIndexChanged+=(_,_)=>RefreshPrimary();stage.SelectedIndexChanged+=(_,_)=>RefreshPrimary();
        // Refuses to overwrite an existing requirement; candidates taken from current data become
        // version 1 only when none exists.
        FlowUi.Button(buttons,"建立需求候选","matchInitialize",()=>{if(s.Matching.Current(order,ItemId())!=null)throw new ArgumentException("已有需求，请修改并保留版本。");s.Matching.SaveRequirement(order,ItemId(),s.Matching.ExistingCandidates(order,ItemId()),"用户明确从当前资料建立需求候选");Refresh();});
        FlowUi.Button(buttons,"补充/修订客户需求","matchRequirement",()=>{using var w=new MatchFieldForm(s,order,ItemId(),null);WorkspaceAdapter.ShowWorkspace(w,this);Refresh();});
        FlowUi.Button(buttons,"客户已确认哪些方案条件","matchAcceptConditions",()=>{using var w=new CustomerOfferConfirmationForm(s,order,ItemId(),Selected());WorkspaceAdapter.ShowWorkspace(w,this);Refresh();});FlowUi.Button(buttons,"新增厂家方案","matchNewOffer",()=>{using var w=new MatchOfferForm(s,order,ItemId());WorkspaceAdapter.ShowWorkspace(w,this);Refresh();});
        FlowUi.Button(buttons,"补充/修订厂家方案","matchEditOffer",()=>{using var w=new MatchFieldForm(s,order,ItemId(),Selected());WorkspaceAdapter.ShowWorkspace(w,this);Refresh();});FlowUi.Button(buttons,"复用同厂家已确认条件","matchCommonConditions",()=>{using var w=new SupplierCommonConditionsForm(s,order,Selected());WorkspaceAdapter.ShowWorkspace(w,this);Refresh();});
        FlowUi.Button(buttons,"按此方案确认厂家价格","matchPrice",()=>{using var w=new SupplierPriceForm(s,order,ItemId(),"",null,Selected().Id);WorkspaceAdapter.ShowWorkspace(w,this);Refresh();});
        // Lists every requirement version saved for this item, with each field's values and
        // sources.
        FlowUi.Button(buttons,"查看原始需求与历史","matchHistory",()=>{using var w=new FreightTextForm("需求与厂家方案历史",string.Join("\r\n",s.Matching.Requirements(order).Where(r=>r.ItemId==ItemId()).Select(r=>$"需求V{r.Version} / {r.Utc} / {r.Reason}\r\n{string.Join("；",r.Fields.Select(x=>x.Key+"："+string.Join(" / ",x.Value.Select(e=>e.Value+"（"+e.Source+"）"))))}")));WorkspaceAdapter.ShowWorkspace(w,this);});
        // `r.Latest` indexes the same five stage labels as the stage combo.
        FlowUi.Button(buttons,"查看完整对照","matchDetail",()=>{var match=Check();using var w=new FreightTextForm("完整需求对照",s.Matching.OfferFacts(order,Selected().Id)+"\r\n\r\n"+string.Join("\r\n",match.Rows.Select(r=>$"{r.Name}：{MatchingEngine.Label(r.Status)}；客户【{r.Customer}】↔厂家【{r.Supplier}】；{r.Why}；最晚：{new[]{"现在","报价前","成交前","生产前","发货前"}[(int)r.Latest]}")));WorkspaceAdapter.ShowWorkspace(w,this);});
        // Writes the success text only after `EnsureCandidate` returns.
        FlowUi.Button(buttons,"检查可成交候选资格","matchGate",()=>{s.Matching.EnsureCandidate(order,Selected().Id);summary.Text="✓ 本次核对无必须解决项；这不是成交确认，请继续“方案与客户反馈”。";});
        SaveButton.Text="处理当前问题";
        // Each branch handles one kind of issue and returns, in priority order: missing
        // requirement, missing proposal, no blocking row, not hosted in a workspace, unit
        // problems, MOQ, price conditions, then field-specific repair.
        ContinueWithoutClosing=()=>
        {
            // With no requirement yet, saves the existing candidates first, so the field form
            // opens on a stored version.
            if(s.Matching.Current(order,ItemId())==null)
            {
                s.Matching.SaveRequirement(order,ItemId(),s.Matching.ExistingCandidates(order,ItemId()),"用户从当前资料建立待核对需求");
                using var startForm=new MatchFieldForm(s,order,ItemId(),null);WorkspaceAdapter.ShowWorkspace(startForm,this);Refresh();return true;
            }
            if(offers.Length==0)
            {
                // Uses the guided plan form when hosted in a workspace and the plain offer form
                // otherwise.
                if(WorkspaceAdapter.Find(this)!=null)using(var guidedOffer=new GuidedSupplyPlanForm(s,order,ItemId()))WorkspaceAdapter.ShowWorkspace(guidedOffer,this);
                else using(var offerForm=new MatchOfferForm(s,order,ItemId()))WorkspaceAdapter.ShowWorkspace(offerForm,this);
                Refresh();return true;
            }
            // Returns true after opening the price form. When nothing is pending and no price form
            // is needed, the result is whether the form is not hosted in a workspace.
            var m=Check();if(m.PrimaryField==null||m.Rows.All(row=>!row.Blocking)){
                if(WorkspaceAdapter.Find(this)!=null&&Selected().PriceId==null){using var pricing=new SupplierPriceForm(s,order,ItemId(),"",null,Selected().Id);WorkspaceAdapter.ShowWorkspace(pricing,this);Refresh();return true;}
                summary.Text="本阶段暂无待核对差异。";return WorkspaceAdapter.Find(this)==null;
            }
            // Outside a workspace, only the question text for the primary field is shown.
            if(WorkspaceAdapter.Find(this)==null)
            {using var detail=new FreightTextForm("确认问题与解决方向",s.Matching.Question(order,Selected().Id,m.PrimaryField!,(SpecStage)stage.SelectedIndex));WorkspaceAdapter.ShowWorkspace(detail,this);return true;}
            // Opens the guided unit form when the item's unit, after `NormalizeUnit`, is not a
            // catalog unit code.
            if(WorkspaceAdapter.Find(this)!=null&&m.PrimaryField=="Quantity"&&!s.Pricing.Catalog().Units.Any(u=>u.Code==PricingService.NormalizeUnit(s.Orders.Get(order).Items.Single(i=>i.Id==ItemId()).Unit)))
            {using var unitForm=new GuidedQuantityUnitForm(s,order,ItemId());WorkspaceAdapter.ShowWorkspace(unitForm,this);Refresh();return true;}
            // Applies only when both customer and supplier have a single quantity entry and their
            // units differ.
            if(WorkspaceAdapter.Find(this)!=null&&m.PrimaryField is "Quantity" or "MOQ"&&s.Matching.Current(order,ItemId())!.Fields.GetValueOrDefault("Quantity") is{Length:1}cqty&&Selected().Fields.GetValueOrDefault("Quantity") is{Length:1}sqty&&cqty[0].Unit!=sqty[0].Unit)
            {using var unitForm=new QuantityUnitReviewForm(s,order,Selected());WorkspaceAdapter.ShowWorkspace(unitForm,this);Refresh();return true;}
            // An MOQ issue is handled by editing the customer quantity, since `null` is passed in
            // place of a proposal.
            if(m.PrimaryField=="MOQ"){using var moq=new GuidedMatchFieldForm(s,order,ItemId(),null,"Quantity");WorkspaceAdapter.ShowWorkspace(moq,this);Refresh();return true;}
            if(m.PrimaryField=="PriceConditions"){using var pricing=new SupplierPriceForm(s,order,ItemId(),"",null,Selected().Id);WorkspaceAdapter.ShowWorkspace(pricing,this);Refresh();return true;}
            // `Single` throws unless exactly one row has the primary field; by this point
            // `PrimaryField` is non-null.
            var row=m.Rows.Single(r=>r.Field==m.PrimaryField);
            if(row.Field=="Material"&&SpecificationMaterialForm.CanReview(s.Matching.Current(order,ItemId()),Selected()))
            {using var material=new SpecificationMaterialForm(s,order,Selected());WorkspaceAdapter.ShowWorkspace(material,this);Refresh();return true;}
            var supplierEvidence=Selected().Fields.GetValueOrDefault(row.Field)??Array.Empty<RequirementEvidence>();
            // When the proposal has no evidence for this field, suggestions for the same supplier
            // are used instead.
            if(supplierEvidence.Length==0)supplierEvidence=s.Matching.Suggestions(order,ItemId(),Selected().SupplierId,row.Field);
            // Opens the guided field form directly when the field is Quantity, or when all
            // evidence agrees on one value and unit with at least one non-blank value.
            if(row.Field=="Quantity"||supplierEvidence.Select(e=>e.Value+"|"+e.Unit).Distinct().Count()==1&&supplierEvidence.Any(e=>!string.IsNullOrWhiteSpace(e.Value))){using var guided=new GuidedMatchFieldForm(s,order,ItemId(),Selected(),row.Field);WorkspaceAdapter.ShowWorkspace(guided,this);Refresh();return true;}
            // The resolution card gets `Repair` so it can reopen the guided field form. Its target
            // comes from `row.Latest`: up to BeforeQuote gives "pricing_ready", up to BeforeDeal
            // gives "confirmation_ready", and later stages give "goods_ready".
            void Repair()
            {
                using var repair=new GuidedMatchFieldForm(s,order,ItemId(),Selected(),row.Field);
                WorkspaceAdapter.ShowWorkspace(repair,this);
            }
            using var resolution=new GuidedResolutionForm(s,order,new ResolutionCard(row.Field,row.Name,
                row.Why,"客户："+row.Customer+"；厂家："+row.Supplier,row.Question,MessageRole.Other,
                row.Latest<=SpecStage.BeforeQuote?"pricing_ready":row.Latest<=SpecStage.BeforeDeal?"confirmation_ready":"goods_ready",
                row.Blocking,"matching"),Repair,s.Masters.Get(Selected().SupplierId).Name);
            WorkspaceAdapter.ShowWorkspace(resolution,this);Refresh();
            return true;
        };
        // `Refresh` runs once before any preselection. Picking a different item fires `Refresh`
        // again, and an unknown item Id throws.
        Refresh();if(itemId!=null){int itemIndex=Array.FindIndex(items,x=>x.Id==itemId);if(itemIndex<0)throw new ArgumentException("本业务中没有对应产品。");item.SelectedIndex=itemIndex;}
        // Searches the proposals of the item that is now selected, and adds 1 to skip the
        // placeholder.
        if(offerId!=null){int offerIndex=Array.FindIndex(offers,x=>x.Id==offerId);if(offerIndex<0)throw new ArgumentException("所选厂家方案不属于当前产品。");offer.SelectedIndex=offerIndex+1;}
    }
}
