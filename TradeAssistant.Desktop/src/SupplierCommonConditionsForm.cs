/*
 * Lets a user copy condition evidence from another of the same supplier's proposals, for a
 * different item in the same order, onto the target proposal, and save it as a new version. The
 * candidate sources are the latest version of each offer. Refresh decides which fields may be
 * copied from the chosen source. Commit checks that the source has not changed since it was shown.
 * It then rewrites the target's fields and clears the price link and the price and
 * standard-included entries for the copied fields.
 */
using TradeAssistant.Core; namespace TradeAssistant.Desktop; public sealed class SupplierCommonConditionsForm:EditorForm{ public SupplierCommonConditionsForm(AppSession s,string order,SupplyProposal target):base("复用同厂家已经确认的条件","只勾选厂家明确确认也适用于本产品的条件。不会复制型号、数量、价格或客户接受状态。"){Name="SupplierCommonConditions:"+target.Id+":"+target.Version;if(target.OrderId!=order)throw new ArgumentException("厂家方案不属于当前业务。");var sources=s.Matching.Offers(order).GroupBy(x=>x.Id).Select(g=>g.MaxBy(x=>x.Version)!).Where(x=>x.SupplierId==target.SupplierId&&x.ItemId!=target.ItemId).ToArray();var items=s.Orders.Get(order).Items;
 var source=Choice("参考哪份厂家方案？","commonSource",sources.Select((x,i)=>items.Single(p=>p.Id==x.ItemId).Name+" / 方案"+(i+1)+" · V"+x.Version).ToArray());
 // Only these five condition kinds can be reused; model, quantity and price fields are never
 // offered.
 string[] allowed=["Color","Packing","Quality","Delivery","TradeTerm"];var fields=s.Matching.Fields(order,target.ItemId).Where(x=>allowed.Contains(x.Id)).ToArray();
 var choices=fields.ToDictionary(x=>x.Id,x=>new CheckBox{Name="common-"+x.Id,Text="厂家确认也适用于本产品",AutoSize=true});
 var values=new Dictionary<string,TextBox>();
 foreach(var f in fields){var value=Input(f.Chinese,"commonValue-"+f.Id,"",true,false);value.ReadOnly=true;value.Height=60;values[f.Id]=value;Field("确认适用",choices[f.Id]);}
 void Refresh(){foreach(var f in fields){
 // A field is enabled only if every evidence entry is confirmed and non-blank and all share one
 // (Value, Unit) pair. For example, two confirmed "red" entries enable it, while "red" plus "blue"
 // do not. Every checkbox is cleared on each refresh, so a ticked box never carries over to a
 // different source.
 RequirementEvidence[] evidence=source.SelectedIndex>=0?sources[source.SelectedIndex].Fields.GetValueOrDefault(f.Id)??Array.Empty<RequirementEvidence>():Array.Empty<RequirementEvidence>();var enabled=evidence.Length>0&&evidence.All(x=>x.Confirmed&&!string.IsNullOrWhiteSpace(x.Value))&&evidence.Select(x=>(x.Value,x.Unit)).Distinct().Count()==1;choices[f.Id].Checked=false;choices[f.Id].Enabled=enabled;values[f.Id].Text=enabled?evidence[0].Value+" "+evidence[0].Unit:"尚无可复用的明确条件";}}
 // The last source is preselected. The explicit Refresh covers an empty source list, where no
 // selection event fires.
 source.SelectedIndexChanged+=(_,_)=>Refresh();if(sources.Length>0)source.SelectedIndex=sources.Length-1;Refresh();var reason=Input("厂家如何确认适用？","commonReason","",false,false);SaveButton.Text="保存本产品的新方案版本";Commit=()=>{var selected=fields.Where(x=>choices[x.Id].Enabled&&choices[x.Id].Checked).ToArray();
 if(source.SelectedIndex<0||selected.Length==0)throw new ArgumentException("请只勾选厂家明确确认适用于本产品的条件。");
 if(string.IsNullOrWhiteSpace(reason.Text))throw new ArgumentException("请简要记录本次适用确认。");
 var from=sources[source.SelectedIndex];
 // The latest saved version is re-read. If the offer is gone, the result is null and also fails
 // the check below.
 var currentOffers=s.Matching.Offers(order).Where(x=>x.Id==from.Id).MaxBy(x=>x.Version)?.Version;
 if(currentOffers!=from.Version)throw new ArgumentException("参考方案已变化，请返回重新核对。");
 // A new dictionary is built, so the target's own Fields are left untouched.
 var fieldsCopy=target.Fields.ToDictionary(x=>x.Key,x=>x.Value);
 // Each selected field is replaced as a whole, and every copied entry's Source records the source
 // offer, its version and the reason.
 foreach(var f in selected)fieldsCopy[f.Id]=from.Fields[f.Id].Select(x=>x with{Source=x.Source+"；复用厂家条件 "+from.Id+" V"+from.Version+"；"+reason.Text.Trim()}).ToArray();
 // The price link is cleared, and the copied fields stop counting as standard-included.
 var keys=selected.Select(x=>x.Id).ToHashSet();var next=target with{Fields=fieldsCopy,PriceId=null,StandardIncludedFields=target.StandardIncludedFields.Where(x=>!keys.Contains(x)).ToArray()};
 next=next with{SamePriceEvidence=target.SamePriceEvidence.Where(x=>!keys.Contains(x.Key)).ToDictionary(x=>x.Key,x=>x.Value)};
 next=next with{DifferentPriceEvidence=target.DifferentPriceEvidence?.Where(x=>!keys.Contains(x.Key)).ToDictionary(x=>x.Key,x=>x.Value)};
 next=next with{Source=target.Source+"；明确复用同厂家条件："+reason.Text.Trim()};s.Matching.SaveOffer(next,target.Version);};}}
