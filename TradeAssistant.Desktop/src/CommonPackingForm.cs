/*
 * Builds an editor form for one product variant's common packing scheme: pack counts, unit,
 * dimensions, weights, supplier, confirmation flags and evidence. On commit, the current control
 * values become a CommonPacking that is saved through the session's product-spec service. Amount
 * turns empty numeric fields into null rather than zero.
 */
using System.Linq;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class CommonPackingForm:EditorForm{
 public CommonPackingForm(AppSession s,string product,string variant):base("常用包装 · 不是实际Cargo","可保存多方案。厂家确认且报价包含，并有依据时，才能用作报价临时方案。"){
  var name=Input("方案名称","packName");var type=Input("包装类型","packType");var bag=Input("每包数量（未知留空）","packBag");
  var count=Input("每箱数量（未知留空）","packCase");var unit=Input("货物数量单位","packUnit");
  var length=Input("长（未知留空）","packLength");var width=Input("宽","packWidth");var height=Input("高","packHeight");var dimension=Choice("尺寸单位","packDimension",["","mm","cm","m"]);
  var net=Input("净重（未知留空）","packNet");var gross=Input("毛重","packGross");var weight=Choice("重量单位","packWeightUnit",["","g","KG"]);
  var suppliers=s.Masters.Search("supplier").ToArray();
  // Index 0 is the "unknown" entry, so list index i maps to suppliers[i-1]; Commit relies on this
  // offset and stores an empty SupplierId for index 0.
  var supplier=Choice("提供厂家","packSupplier",new[]{"未知"}.Concat(suppliers.Select(x=>x.Name)).ToArray(),"未知");
  var confirmed=new CheckBox{Name="packConfirmed",Text="厂家已经确认",AutoSize=true};Field("确认状态",confirmed);
  var included=new CheckBox{Name="packIncluded",Text="厂家报价包含此包装",AutoSize=true};Field("费用范围",included);
  var evidence=Input("确认依据","packEvidence",multiline:true);
  // Commit runs when the editor saves, so it reads the controls' values at that moment, not the
  // values at construction time.
  Commit=()=>s.ProductSpecs.SavePacking(new CommonPacking{ProductId=product,VariantId=variant,Name=name.Text,Type=type.Text,
   PerBag=Amount(bag),PerCase=Amount(count),QuantityUnit=unit.Text,Length=Amount(length),Width=Amount(width),
   Height=Amount(height),DimensionUnit=dimension.Text,NetWeight=Amount(net),GrossWeight=Amount(gross),
   WeightUnit=weight.Text,SupplierId=supplier.SelectedIndex==0?"":suppliers[supplier.SelectedIndex-1].Id,
   SupplierConfirmed=confirmed.Checked,IncludedInPrice=included.Checked,Evidence=evidence.Text},0);
 }
 /// <summary>
 /// Empty text gives null, so an unknown value stays distinct from 0. Any other text, including
 /// spaces, goes to PricingUi.Number.
 /// </summary>
 internal static decimal? Amount(TextBox t)=>t.Text.Length==0?null:PricingUi.Number(t.Text,"包装数值");
}
