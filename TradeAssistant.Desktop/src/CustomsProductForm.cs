/*
 * Edits one declaration line of a clearance record and saves it back inside the record's full
 * product list. Less-used fields start hidden behind a checkbox. Files picked for evidence collect
 * in a list that only reaches storage when a new HS code is typed. Buttons for the other lines
 * reopen the form on a freshly loaded record and close this one once that form returns.
 */
using TradeAssistant.Core;namespace TradeAssistant.Desktop;
/// <summary>
/// 编辑单行具体产品的申报和归类资料。
/// </summary>
public sealed class CustomsProductForm:EditorForm
{
 public CustomsProductForm(AppSession s,ClearanceRecord r,string? selected=null)
  :base($"出口报关 · {r.Number}","申报名称、规格、材质、用途、品牌和产地由销售、资料员和报关员各自准备。"+(r.DocumentIds.Contains("service")?"出口报关单同时由服务电脑、后端和客户确认。":""))
 {
  // An unknown or null line id falls back to the first product.
  var product=r.Products.FirstOrDefault(p=>p.LineId==selected)??r.Products[0];
  var files=new List<string>();
  void browse()
  {
   using var dialog=new OpenFileDialog();
   // Each file is imported first and only the returned id is kept for the HS evidence.
   if(WorkspaceAdapter.ShowWorkspace(dialog,this)==DialogResult.OK)files.Add(s.Customs.ImportEvidence(dialog.FileName));
  }
  var others=new FlowLayoutPanel{AutoSize=true};
  Add("其他产品",others);
  foreach(var other in r.Products.Where(x=>x.LineId!=product.LineId))
   FlowUi.Button(others,other.ChineseName+" / "+other.LineId,"openProductLine",()=>
   {
    // The record is read again so the other line opens on its latest version rather than on r.
    using var form=new CustomsProductForm(s,s.Customs.Get(r.Id),other.LineId);
    WorkspaceAdapter.ShowWorkspace(form,this);
    Close();
   });
  // Official sources come first, so an official one is the default when the product has no HS
  // evidence source.
  SourceEntry[] sources=
  [
   .. s.Sources.List().Where(x=>x.SourceType=="Official"),
   .. s.Sources.List().Where(x=>x.SourceType!="Official")
  ];
  var source=Choice("申报输入来源机构","declarationSource",sources.Select(x=>x.Institution).ToArray(),(sources.FirstOrDefault(x=>x.Id==product.Hs?.Evidence.SourceId)??sources[0]).Institution);
  var attrs=Input("产品补充属性，每行一个“属性名=属性值”","productAttributes",string.Join("\r\n",product.Attributes.Select(x=>x.Key+"="+x.Value)),true);
  var cn=Input("产品中文名称","productChineseName",product.ChineseName);
  var en=Input("产品英文名称","productEnglishName",product.EnglishName);
  var spec=Input("规格，例如直径×高度×线径","productSpecification",product.Specification);
  var material=Input("材质或材料成分","productMaterial",product.Material);
  var use=Input("用途","productUsage",product.Usage);
  var brand=Input("品牌","productBrand",product.Brand);
  var origin=Input("文件或数据来源产地","productOrigin",product.Origin);
  var confidence=Choice("资料确认度","productConfidence",Enum.GetNames<EvidenceConfidence>(),product.Confidence.ToString());
  var unit=Input("法定计量单位","productLegalUnit",product.StatutoryUnit);
  var qty=Input("报验数量","productQuantity",product.StatutoryQuantity?.ToString(System.Globalization.CultureInfo.InvariantCulture)??"");
  var optional=new Control[]{attrs,cn,en,spec,material,use,brand,origin,unit,qty};
  // The code starts empty, so saving without entering one keeps any existing HS classification.
  var code=Input("专业复核后的统一编码","hsCode","");
  var hs=Choice("编码确认状态","hsConfirmation",Enum.GetNames<HsConfirmation>(),HsConfirmation.Candidate.ToString());
  var date=Date("专业复核日期");
  // Defaults to the second source in that order, or empty when there is only one.
  var who=Input("专业复核方","hsSpecialist",sources.ElementAtOrDefault(1)?.Institution??"");
  var basis=Input("编码依据或复核说明","hsBasis","",true);
  var expanded=new CheckBox{Name="toggleProductAdvanced",Text="展开更多填写项，只补充需要说明的内容",AutoSize=true};
  void toggle(){foreach(var field in optional)ShipmentFormFiles.ShowField(Fields,field,expanded.Checked);}
  expanded.CheckedChanged+=(_,_)=>toggle();
  Add("高级内容",expanded);
  var evidence=new FlowLayoutPanel{AutoSize=true};
  Add("编码依据附件",evidence);
  FlowUi.Button(evidence,"添加编码、检测或产品资料原件","addProductEvidence",browse);
  // Called once so the optional fields start hidden, matching the unchecked box.
  toggle();
  Commit=()=>
  {
   var selectedSource=sources[source.SelectedIndex];
   var attributes=new Dictionary<string,string>();
   foreach(var line in attrs.Lines.Where(l=>!string.IsNullOrWhiteSpace(l)))
   {
    // Splitting at the first '=' lets values contain '=': 'a=b=c' gives name 'a' and value 'b=c'.
    // A line without '=' or a repeated trimmed name aborts the save.
    var cell=line.Split('=',2);
    if(cell.Length!=2||!attributes.TryAdd(cell[0].Trim(),cell[1].Trim()))throw new ArgumentException("属性按名称=值填写，名称不能重复。");
   }
   // The enum casts treat the list position as the value, which holds when values run 0, 1, 2 in
   // order. Invariant culture means '12.5' parses and '12,5' throws. A new HS entry stores the
   // chosen source's id and version.
   var edited=product with
   {
    ChineseName=cn.Text,EnglishName=en.Text,Specification=spec.Text,Material=material.Text,
    Usage=use.Text,Brand=brand.Text,Origin=origin.Text,Confidence=(EvidenceConfidence)confidence.SelectedIndex,
    StatutoryUnit=unit.Text,StatutoryQuantity=string.IsNullOrWhiteSpace(qty.Text)?null:decimal.Parse(qty.Text,System.Globalization.CultureInfo.InvariantCulture),
    Attributes=attributes,
    Hs=string.IsNullOrWhiteSpace(code.Text)?product.Hs:new(code.Text,(HsConfirmation)hs.SelectedIndex,product.ProductVersionId,new(code.Text,selectedSource.Id,selectedSource.Version,DateValue(date),who.Text,basis.Text,files.ToArray()))
   };
   var next=edited;
   // Only the edited line is replaced, and the whole list goes out with the version the form was
   // opened with.
   s.Customs.SaveProducts(r.Id,r.Version,r.Products.Select(x=>x.LineId==product.LineId?next:x).ToArray(),"用户保存产品申报与编码依据");
  };
 }
}
