/*
 * Two editor forms record what a manufacturer reports about packing and about loading. The
 * packaging form fills in from an existing confirmation. When a message id is given, it also lays
 * a manufacturer candidate over those values, and the candidate must belong to the same order. Its
 * Commit parses every field and then either saves through Freight, or goes through Loading with
 * the candidate's message id and the reviewer's explicit confirmation. The capability form reloads
 * six tri-state facts, place, source and date whenever the chosen supplier changes, and its Commit
 * writes them back under the loaded record's id and version.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class PackagingConfirmationForm:EditorForm {
 public PackagingConfirmationForm(AppSession s,string order,PackagingConfirmation?old=null,string? messageId=null):base("厂家包装确认","先填本产品外包装；托盘、堆叠和方向按需展开。厂家确认不等于实际Cargo。") {
  ManufacturerPackingCandidate? candidate=messageId is null?null:s.Loading.ManufacturerCandidate(messageId);
  // A candidate from another order is refused before any field is built.
  if(candidate is not null&&candidate.OrderId!=order) throw new ArgumentException("原文不属于当前业务。");
  // Disabled suppliers are dropped unless one is the supplier already on the edited record, so
  // reopening an old confirmation still shows its manufacturer.
  var items=s.Orders.Get(order).Items;var suppliers=s.Masters.Search("supplier","").Where(x=>x.Enabled||x.Id==old?.SupplierId).ToArray();
  item=Choice("产品","packingItem",items.Select(i=>i.Name).ToArray(),items.FirstOrDefault(i=>i.Id==old?.ItemId)?.Name??items[0].Name);
  // With no enabled suppliers and no supplier kept from the edited record, the list is empty and
  // nothing is selected. Commit then stops with the "create supplier first" message.
  supplier=Choice("厂家","packingSupplier",suppliers.Select(x=>x.Name).ToArray(),suppliers.FirstOrDefault(x=>x.Id==old?.SupplierId)?.Name??suppliers.FirstOrDefault()?.Name??"");
  type=Input("外包装类型","packingType",old?.Type??"纸箱（Carton）",false,false);
  per=Input("每外包装数量","packingPerCase",old?.PerCase?.ToString()??"",false,false);
  length=Input("长","packingLength",old?.Length?.ToString()??"",false,false);
  width=Input("宽","packingWidth",old?.Width?.ToString()??"",false,false);
  height=Input("高","packingHeight",old?.Height?.ToString()??"",false,false);du=Choice("尺寸单位","packingDimensionUnit",new[]{"mm","cm","m"},old?.DimensionUnit??"cm");
  net=Input("单包装净重","packingNet",old?.Net?.ToString()??"",false,false);gross=Input("单包装毛重","packingGross",old?.Gross?.ToString()??"",false,false);
  wu=Choice("重量单位","packingWeightUnit",new[]{"KG","G","TON"},old?.WeightUnit??"KG");
  // Only SupplierConfirmed opens on the second entry; every other stored state, including none,
  // opens as the estimate.
  state=Choice("资料状态","packingState",new[]{"🟡 厂家预估","✓ 厂家确认（非实际Cargo）"},old?.State==PackingEvidence.SupplierConfirmed?"✓ 厂家确认（非实际Cargo）":"🟡 厂家预估");
  source=Input("厂家依据","packingSource",old?.Source??"",false,false);date=DateInput("确认/提供日期","packingDate",old?.Date);
  more=new CheckBox{Text="展开内包装/托盘/堆叠与方向",AutoSize=true};Field("更多",more);
  // Each CloseTo and Tri call adds its control to advanced, which the loop below hides and the
  // More checkbox shows or hides as a group. Fields created before this point are never hidden.
  advanced=[];bag=CloseTo("每袋数量","packingBag",old?.PerBag);
  pallet=Tri("是否打托","packingPallet",old?.Palletized);pl=CloseTo("托盘长","palletLength",old?.PalletLength);pw=CloseTo("托盘宽","palletWidth",old?.PalletWidth);
  ph=CloseTo("打托后总高","palletHeight",old?.LoadedHeight);cases=CloseTo("每托包装数","palletCases",old?.CasesPerPallet);pg=CloseTo("单托总毛重","palletGross",old?.PalletGross);
  stack=Tri("允许堆叠","packingStack",old?.Stackable);layers=CloseTo("最大堆叠层数","packingLayers",old?.MaxLayers is null?null:old.MaxLayers);
  side=Tri("允许侧放","packingSide",old?.Sideways);invert=Tri("允许倒置","packingInvert",old?.Inverted);wood=Tri("木托/木箱","packingWood",old?.Wooden);
  foreach(var c in advanced) SetFieldVisible(c,false);
  more.CheckedChanged+=(_,_)=>{foreach(var c in advanced) SetFieldVisible(c,more.Checked);};
  // The list starts as a copy of the stored attachments. Each picked file goes through
  // ImportEvidence, and the value it returns is what the record keeps.
  attachments=(old?.Attachments??[]).ToList();var add=new Button{Text="添加厂家包装附件",AutoSize=true};Field("证据",add);add.Click+=(_,_)=>{using var dlg=new OpenFileDialog();if(WorkspaceAdapter.ShowWorkspace(dlg,this)==DialogResult.OK)attachments.Add(s.Freight.ImportEvidence(dlg.FileName));};
  if(candidate is not null) {
   Field("厂家原文 / 候选待确认",FlowUi.Label(candidate.Original+" · "+string.Join("；",candidate.Questions),10));
   // Candidate numbers replace the prefilled text only where they are present. For example, a
   // candidate with Length 40 and no Width leaves the width as loaded. The dimension unit is
   // always replaced.
   length.Text=candidate.Length?.ToString()??length.Text;width.Text=candidate.Width?.ToString()??width.Text;height.Text=candidate.Height?.ToString()??height.Text;du.Text=candidate.Unit;
   // Any candidate weight sets the unit to KG, and the state is reset to the estimate entry, so
   // adopted values start out unconfirmed.
   net.Text=candidate.Net?.ToString()??net.Text;gross.Text=candidate.Gross?.ToString()??gross.Text;if(candidate.Net is not null||candidate.Gross is not null) wu.Text="KG";state.SelectedIndex=0;source.Text="请核对原文对应产品和包装层级";
  }
  candidateConfirm=new CheckBox{Text="我已核对原文、产品及包装层级，采用这些候选",AutoSize=true};
  // The confirmation box appears only for candidate input; its checked value is handed to
  // ConfirmManufacturer.
  if(candidate is not null) Field("明确确认",candidateConfirm);
  Commit=()=>{
   if(supplier.SelectedIndex<0) throw new ArgumentException("请先建立厂家资料。");
   // Layers must be whole: "3.5" truncates to 3, which differs, so it is rejected, while "4"
   // becomes MaxLayers 4. A blank box leaves it null.
   if(Number(layers) is decimal layerCount&&decimal.Truncate(layerCount)!=layerCount) throw new ArgumentException("堆叠层数请输入整数。");
   // A new record carries an empty Id and Version 0, while an edit keeps the old ones. A blank
   // date throws here, before anything is saved.
   var p=new PackagingConfirmation{Id=old?.Id??"",Version=old?.Version??0,OrderId=order,ItemId=items[item.SelectedIndex].Id,SupplierId=suppliers[supplier.SelectedIndex].Id,Type=type.Text,PerCase=Number(per),PerBag=Number(bag),Length=Number(length),Width=Number(width),Height=Number(height),DimensionUnit=du.Text,Net=Number(net),Gross=Number(gross),WeightUnit=wu.Text,State=(PackingEvidence)state.SelectedIndex,Source=source.Text,Date=DateValue(date)??throw new ArgumentException("请填写来源日期。"),Palletized=Tri(pallet),PalletLength=Number(pl),PalletWidth=Number(pw),LoadedHeight=Number(ph),CasesPerPallet=Number(cases),PalletGross=Number(pg),Stackable=Tri(stack),MaxLayers=Number(layers) is decimal layerValue?(int)layerValue:null,Sideways=Tri(side),Inverted=Tri(invert),Wooden=Tri(wood),Attachments=attachments.ToArray()};
   // Without a candidate, the flag passed tells SavePacking whether the supplier-confirmed entry
   // was chosen.
   if(candidate is null) s.Freight.SavePacking(p,state.SelectedIndex==1);else s.Loading.ConfirmManufacturer(p,candidate.MessageId,candidateConfirm.Checked);};
 }
 /// <summary>
 /// Tri lists are ordered unknown, yes, no, which matches the index mapping in the static Tri
 /// helper.
 /// </summary>
 private TextBox CloseTo(string label,string id,decimal?v){var box=Input(label,id,v?.ToString()??"",false,false);advanced.Add(box);return box;}private ComboBox Tri(string label,string id,bool?v){var box=Choice(label,id,["待确认","是","否"],v is null?"待确认":(v.Value?"是":"否"));advanced.Add(box);return box;}
 private readonly List<Control> advanced=[];private readonly CheckBox more;private readonly List<string> attachments;private readonly ComboBox supplier;private readonly TextBox layers;
 private readonly ComboBox item,du,wu,state,pallet,stack,side,invert,wood;private readonly TextBox type,per,bag,length,width,height,net,gross,source,pl,pw,ph,cases,pg;private readonly DateTimePicker date;private readonly CheckBox candidateConfirm;
 /// <summary>
 /// Blank text yields null rather than zero. Tri maps index 0 to null, 1 to true, and any other
 /// index, including none selected, to false.
 /// </summary>
 internal static decimal? Number(TextBox t)=>string.IsNullOrWhiteSpace(t.Text)?null:PricingUi.Number(t.Text,"包装数值");internal static bool? Tri(ComboBox c)=>c.SelectedIndex==0?null:c.SelectedIndex==1;
}
public sealed class LoadingCapabilityForm:EditorForm{
 public LoadingCapabilityForm(AppSession s):base("厂家装货事实","未知留待确认。能力不是评分，需记录来源和日期。") {
  // Unlike the packaging form, this supplier list is not filtered by Enabled.
  this.s=s;suppliers=s.Masters.Search("supplier","");supplier=Choice("厂家","capabilitySupplier",suppliers.Select(x=>x.Name).ToArray(),suppliers.FirstOrDefault()?.Name??"");
  var labels=new[]{"可装柜","有叉车","可打托","可木箱","可称重","可提供准确箱规"};flags=labels.Select((l,i)=>Choice(l,"capability"+i,["待确认","是","否"],"待确认")).ToArray();
  place=Input("装货地点","capabilityPlace","",false,false);source=Input("来源","capabilitySource","",false,false);date=DateInput("日期","capabilityDate",null);LoadedCapability=null;
  // The handler is attached and then called once, so the first selection loads its stored facts.
  // Every control it writes must already exist at this point.
  supplier.SelectedIndexChanged+=(_,_)=>LoadSelected();LoadSelected();
  // Id and Version come from whatever LoadSelected last loaded for the current supplier, or are
  // empty and 0 when that supplier has no stored record.
  Commit=()=>{if(supplier.SelectedIndex<0)throw new ArgumentException("请先建立厂家。");var id=suppliers[supplier.SelectedIndex].Id;var loaded=LoadedCapability;s.Freight.SaveCapability(new LoadingCapability(loaded?.Id??"",loaded?.Version??0,id,Flag(0),Flag(1),Flag(2),Flag(3),Flag(4),Flag(5),place.Text,source.Text,DateValue(date)??throw new ArgumentException("日期待确认"),"",""));};
 }
 private readonly AppSession s;private LoadingCapability? LoadedCapability;private readonly ComboBox supplier;private readonly IReadOnlyList<MasterRecord> suppliers;private readonly ComboBox[] flags;private readonly TextBox place,source;private readonly DateTimePicker date;
 /// <summary>
 /// Stored booleans map back to indexes: null to 0, true to 1, false to 2. A supplier with no
 /// stored facts starts with the date unchecked.
 /// </summary>
 private void LoadSelected(){LoadedCapability=supplier.SelectedIndex<0?null:s.Freight.Capability(suppliers[supplier.SelectedIndex].Id);var values=new[]{LoadedCapability?.ContainerLoading,LoadedCapability?.Forklift,LoadedCapability?.Palletizing,LoadedCapability?.WoodenCase,LoadedCapability?.Weighing,LoadedCapability?.AccurateDimensions};for(var i=0;i<flags.Length;i++) flags[i].SelectedIndex=values[i]is null?0:(values[i]is true?1:2);place.Text=LoadedCapability?.Place??"";source.Text=LoadedCapability?.Source??"";date.Checked=LoadedCapability is not null;if(LoadedCapability is not null) date.Value=LoadedCapability.Date.ToDateTime(TimeOnly.MinValue);}
 private bool? Flag(int index)=>flags[index].SelectedIndex==0?null:flags[index].SelectedIndex==1;
}
