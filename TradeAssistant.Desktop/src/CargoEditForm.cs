/*
 * Records the actual packing of an order's cargo against the order's latest inspection. The
 * constructor refuses to open without an inspection. It pre-fills the package grid, the content
 * grid and the shipping-mark fields from the last cargo record, or seeds one template package when
 * there is none. Commit, run later, rebuilds nested packages from the grids and passes them, the
 * marks and the reason to ConfirmCargo, along with the previous record's id.
 */
using System.Windows.Forms; using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class CargoEditForm:EditorForm{
public CargoEditForm(AppSession s,string order):base("确认实际包装","每行件数是整批总数。父编号建立袋→箱→托盘；产品只填最内层。尾箱另列，混装在内容表增加产品。"){Width=1100;Height=780;
  // The inspection's baseline lines supply every selectable product; old is only used to pre-fill
  // the form and as the superseded id at commit.
  var i=s.Inspection.Inspections(order).LastOrDefault()??throw new InvalidOperationException("请先验货。");var old=s.Inspection.Cargo(order).LastOrDefault();
  var rows=new DataGridView{Name="cargoPackages",Height=180};foreach(var h in new[]{"编号","父编号（可空）","包装类型","件数","单包装净重","单包装毛重","重量单位 G/KG/TON","长","宽","高","尺寸单位 mm/cm/m"})rows.Columns.Add(h,h);rows.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.AllCells;
  // With no earlier record, one placeholder package P1 (count 1, zero weights, 1×1×1 m) gives the
  // user a row to edit.
  if(old!=null)foreach(var p in old.Packages)rows.Rows.Add(p.Id,p.ParentId??"",p.Type,p.Count,p.Net,p.Gross,p.WeightUnit,p.Length,p.Width,p.Height,p.LengthUnit);else rows.Rows.Add("P1","","纸箱 Carton",1,0,0,"KG",1,1,1,"m");Field("包装结构（类型可自行填写）",rows);
  // Products appear as "Name / first six Id characters", so each line Id needs six characters;
  // this same label is matched back with Single at commit, which throws unless exactly one line
  // matches.
  var contents=new DataGridView{Name="cargoContents",Height=120,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};contents.Columns.Add("package","包装编号");var prod=new DataGridViewComboBoxColumn{HeaderText="产品"};prod.Items.AddRange(i.Baseline.Terms.Lines.Select(l=>l.Name+" / "+l.Id[..6]).Cast<object>().ToArray());contents.Columns.Add(prod);contents.Columns.Add("quantity","每包装数量（订单单位）");
  // Single throws if a stored product is no longer among the inspection's baseline lines.
  if(old!=null)foreach(var p in old.Packages)foreach(var c in p.Contents){var l=i.Baseline.Terms.Lines.Single(x=>x.Id==c.ProductId);contents.Rows.Add(p.Id,l.Name+" / "+l.Id[..6],c.PerPackageQuantity);}
  Field("包装内容（混装可多行）",contents);var specified=Choice("客户是否指定唛头","markSpecified",["没有指定","已指定"],old?.Marks.CustomerSpecified==true?"已指定":"没有指定");
  var main=Input("正唛 / 自定义内容","markMain",old?.Marks.Main??"",true);var side=Input("侧唛","markSide",old?.Marks.Side??"");var boxes=Input("箱号","markBoxes",old?.Marks.BoxNumbers??"");
  var destination=Input("目的地","markDestination",old?.Marks.Destination??"");var model=Input("型号","markModel",old?.Marks.Model??"");var labels=Input("特殊标签 / 目的国语言要求（如有）","cargoLabels",old?.Marks.SpecialLabelRequirements??"");var reason=Input("与成交包装要求核对依据","cargoReason","",true);
  // EndEdit pushes any cell still being typed into its value before reading, and the blank new-row
  // placeholder is skipped. A content row whose package id matches no package row, compared as
  // exact text, aborts the commit.
  Commit=()=>{rows.EndEdit();contents.EndEdit();var cr=contents.Rows.Cast<DataGridViewRow>().Where(r=>!r.IsNewRow).ToArray();var pr=rows.Rows.Cast<DataGridViewRow>().Where(r=>!r.IsNewRow).ToArray();if(cr.Any(r=>!pr.Any(p=>InspectionEditForm.Cell(p,0)==InspectionEditForm.Cell(r,0))))throw new ArgumentException("包装内容引用的编号不存在。");
    // A blank or whitespace parent makes a top-level package. Count uses int.Parse and the
    // decimals use the invariant culture, so "1.5" parses but "1,5" throws. Every content row with
    // the same id attaches to that package; for example, two rows for P1 give it two contents.
    var packages=pr.Select(r=>{var id=InspectionEditForm.Cell(r,0);var parent=string.IsNullOrWhiteSpace(InspectionEditForm.Cell(r,1))?null:InspectionEditForm.Cell(r,1);var type=InspectionEditForm.Cell(r,2);var count=int.Parse(InspectionEditForm.Cell(r,3));var net=InspectionEditForm.Num(r,4);var gross=InspectionEditForm.Num(r,5);var wu=InspectionEditForm.Cell(r,6);var length=InspectionEditForm.Num(r,7);var width=InspectionEditForm.Num(r,8);var height=InspectionEditForm.Num(r,9);var lu=InspectionEditForm.Cell(r,10);var content=cr.Where(c=>InspectionEditForm.Cell(c,0)==InspectionEditForm.Cell(r,0)).Select(c=>new CargoContent(i.Baseline.Terms.Lines.Single(l=>l.Name+" / "+l.Id[..6]==InspectionEditForm.Cell(c,1)).Id,InspectionEditForm.Num(c,2))).ToArray();return new CargoPackage(id,parent,type,count,net,gross,wu,length,width,height,lu,content,"","");}).ToArray();
    // Index 1 is the second option; a first-time confirmation passes a null old id.
    s.Inspection.ConfirmCargo(order,i.Id,old?.Id,packages,new ShippingMarks(specified.SelectedIndex==1,main.Text,side.Text,boxes.Text,destination.Text,model.Text,labels.Text),reason.Text);};
}}
