/*
 * Formats specification fields and values for display. It also provides the dialog that links one
 * order line to a specification schema, and optionally to a stored specification version, before
 * opening the specification workspace for that link. The dialog rebuilds its version list whenever
 * the chosen line changes. It reuses an existing link for the line instead of creating another.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public static class SpecUi
{public static readonly string[] Stages={"现在需要","报价前确认","成交前确认","生产前准备","发货前准备"};
 public static readonly string[] States={"⚠ 待确认","🟡 候选 / 可能","🟡 临时方案","✓ 已确认","🔴 冲突 / 高风险"};
 public static string Name(SpecField f)=>f.Chinese+"（"+f.English+(f.Aliases.Length>0?"，"+f.Aliases[0]:"")+"）";
 /// <summary>
 /// An absent or empty value shows the first state label. Otherwise the value, its optional unit
 /// and the label at the confidence's ordinal are shown, and that ordinal must fall in 0–4.
 /// </summary>
 public static string Value(SpecValue? v)=>v==null||v.Value.Length==0?States[0]:v.Value+(string.IsNullOrEmpty(v.Unit)?"":" "+v.Unit)+" · "+States[(int)v.Confidence];
 public static string Stage(SpecField f)=>Stages[(int)f.Due];}
public sealed class OrderSpecHubForm:EditorForm
{public OrderSpecHubForm(AppSession s,string order):base("产品规格 · 现在需要确认什么？","先选本订单产品和类别模板。旧资料不会因选择模板而被自动改写。")
 {var items=s.Orders.Get(order).Items;
 // The default selection reads items[0], so the order needs at least one item.
 var item=Choice("本订单产品","specOrderItem",items.Select((i,n)=>(n+1)+". "+i.Name).ToArray(),"1. "+items[0].Name);
 // Keeps one schema per Id, taking the last of each group in the order the service returned them.
 var schemas=s.ProductSpecs.Schemas().GroupBy(x=>x.Id).Select(g=>g.Last()).ToArray();
 var schema=Choice("业务资料类别（非法规分类）","specSchema",schemas.Select(x=>x.Chinese+" V"+x.Version).ToArray(),schemas[0].Chinese+" V"+schemas[0].Version);
 var variants=Choice("采用型号规格版本（只作候选来源）","orderSpecVariant",new[]{"暂不采用"},"暂不采用");
 var specVersions=Array.Empty<SpecificationVersion>();
 void Reload()
 {var line=items[item.SelectedIndex];
  specVersions=line.ProductId==null?Array.Empty<SpecificationVersion>():s.ProductSpecs.Variants(line.ProductId).SelectMany(v=>s.ProductSpecs.Versions(v.Id)).ToArray();
  // Entry 0 is always the placeholder, so list index n maps to specVersions[n-1].
  variants.Items.Clear();variants.Items.Add("暂不采用");variants.Items.AddRange(specVersions.Select(v=>s.ProductSpecs.Variants(v.ProductId).Single(x=>x.Id==v.VariantId).Name+" / 规格V"+v.Version).ToArray());
  variants.SelectedIndex=0;}
 item.SelectedIndexChanged+=(_,_)=>Reload();Reload();
 SaveButton.Text="继续";ContinueWithoutClosing=()=>{var line=items[item.SelectedIndex];
  // An existing binding for the line takes precedence, and the schema and version choices are then
  // ignored. SingleOrDefault throws if the line already has more than one binding.
  var binding=s.ProductSpecs.Bindings(order).SingleOrDefault(b=>b.ItemId==line.Id)??(variants.SelectedIndex==0?s.ProductSpecs.Bind(order,line.Id,schemas[schema.SelectedIndex].Id,schemas[schema.SelectedIndex].Version,null):s.ProductSpecs.Bind(order,line.Id,specVersions[variants.SelectedIndex-1].SchemaId,specVersions[variants.SelectedIndex-1].SchemaVersion,specVersions[variants.SelectedIndex-1].Id));
  using var f=new SpecWorkspaceForm(s,binding.Id);WorkspaceAdapter.ShowWorkspace(f,this);return true;};}
}
