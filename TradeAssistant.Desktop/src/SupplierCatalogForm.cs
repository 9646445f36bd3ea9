/*
 * Lets the user page through supplier catalog entries fifty at a time, filtered by an enabled
 * supplier and by search text, and add or change entries through a manual editor or an Excel
 * import. When an order id is given, the selected enabled rows are attached to that order: as a
 * batch of candidates, or, with an item id, as the one supplier option for that item. Every
 * data-changing action ends in Reload, which replaces the rows array bound to the grid, so a grid
 * row index maps straight into rows.
 */
using System.Linq;
using System.Windows.Forms;

namespace TradeAssistant.Desktop;
public sealed class SupplierCatalogForm : Form
{
    readonly Core.AppSession s;readonly string? order,targetItem;readonly ComboBox supplier=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=210,Name="catalogSupplier"};readonly TextBox search=new(){Width=240,Name="catalogSearch",PlaceholderText="产品名称 / 型号 / 规格"};
    readonly DataGridView grid=new(){Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=true,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells,ShowCellToolTips=true,Name="catalogRows"};
    /// <summary>
    /// offset is the zero-based position of the first row on the current page.
    /// </summary>
    readonly Label status=FlowUi.Label("",10);Core.MasterRecord[] suppliers;Core.SupplierCatalogVersion[] rows=System.Array.Empty<Core.SupplierCatalogVersion>();int offset;
    public bool SelectionMade{get;private set;}
    public SupplierCatalogForm(Core.AppSession session,string? orderId=null,string? itemId=null)
    {s=session;order=orderId;targetItem=itemId;Text="厂家产品资料库";Name="supplier-catalog";Size=new(950,640);UiAppearance.ApplyWindow(this);suppliers=s.Masters.Search("supplier","").Where(x=>x.Enabled).ToArray();
 // "All suppliers" sits at index 0, so combo index n maps to suppliers[n-1], and index 0 means no
 // supplier filter.
 supplier.Items.Add("全部厂家");supplier.Items.AddRange(suppliers.Select(x=>x.Name).ToArray());supplier.SelectedIndex=0;
 var top=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true};top.Controls.Add(supplier);top.Controls.Add(search);
 // Import and manual entry need a specific supplier because index 0 has no supplier id. Each
 // editor runs through ShowWorkspace and is followed by Reload so the grid shows any changes.
 FlowUi.Button(top,"搜索","catalogFind",()=>{offset=0;Reload();});FlowUi.Button(top,"导入Excel","catalogImport",()=>{if(supplier.SelectedIndex<1){status.Text="请先选择提供资料的厂家。";return;}using var f=new CatalogImportForm(s,suppliers[supplier.SelectedIndex-1].Id);WorkspaceAdapter.ShowWorkspace(f,this);Reload();});FlowUi.Button(top,"手工记录产品","catalogManual",()=>{if(supplier.SelectedIndex<1){status.Text="请先选择厂家。";return;}using var f=new CatalogManualForm(s,suppliers[supplier.SelectedIndex-1].Id);WorkspaceAdapter.ShowWorkspace(f,this);Reload();});FlowUi.Button(top,"更新选中产品","catalogEdit",()=>{if(grid.SelectedRows.Count!=1){status.Text="请选中一个产品。";return;}var row=rows[grid.SelectedRows[0].Index];using var f=new CatalogManualForm(s,row.SupplierId,row);WorkspaceAdapter.ShowWorkspace(f,this);Reload();});
 // Next advances only when the page came back full. For example, offset 50 with 23 rows stays put
 // because a short page is taken as the last. Previous clamps at zero.
 var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true};bottom.Controls.Add(status);FlowUi.Button(bottom,"上一页","catalogPrev",()=>{offset=System.Math.Max(0,offset-50);Reload();});FlowUi.Button(bottom,"下一页","catalogNext",()=>{if(rows.Length==50){offset+=50;Reload();}});
 // The select button exists only when an order is given, which is why SelectRows can use order!
 // safely.
 if(order is not null)WorkspaceStyle.Primary(FlowUi.Button(bottom,targetItem is null?"加入本次备选产品":"选为本产品的厂家方案","catalogSelect",SelectRows));
 // The change handler is attached after SelectedIndex was set to 0, so that first selection causes
 // no reload; the explicit Reload loads the first page.
 FlowUi.Button(bottom,"返回原任务","catalogReturn",Close);Controls.Add(grid);Controls.Add(top);Controls.Add(bottom);supplier.SelectedIndexChanged+=(_,_)=>{offset=0;Reload();};Reload();}
    void Reload(){rows=s.SupplierCatalog.Search(supplier.SelectedIndex>0?suppliers[supplier.SelectedIndex-1].Id:null,search.Text,offset,50);
 grid.DataSource=rows.Select(v=>new{SKU=v.Product.Sku,名称=v.Product.Name,规格=v.Product.Specification,价格=v.Product.Price,币种=v.Product.Currency,按此计价=v.Product.Unit,起订量=v.Product.Moq,包装=v.Product.Packing,交期=v.Product.LeadTime,状态=v.Product.Enabled?"待核对本次适用条件":"已停用"}).ToArray();
 // Offset 50 with 23 rows reads 51～73. Selection is cleared so no row starts out chosen.
 status.Text=$"第{offset+1}～{offset+rows.Length}条；目录价格不是本次已确认报价。";grid.ClearSelection();}
    /// <summary>
    /// Disabled products are dropped without notice. If none remain, the thrown message reaches the
    /// status label through the catch below.
    /// </summary>
    void SelectRows(){try{var products=grid.SelectedRows.Cast<DataGridViewRow>().Select(r=>rows[r.Index]).Where(v=>v.Product.Enabled).ToArray();if(products.Length==0)throw new System.ArgumentException("请选中本次要比较的产品。");
 // A target item takes exactly one product.
 if(targetItem is not null){if(products.Length!=1)throw new System.ArgumentException("为当前产品选择一个厂家方案；其他方案可稍后继续比较。");
 s.SupplierCatalog.Select(order!,targetItem,products[0].Id,products[0].Version);}else s.BusinessLines.AddCatalogCandidates(order!,products.Select(v=>(v.Id,v.Version)).ToArray());
 // SelectionMade becomes true only when the add succeeded.
 status.Text=$"✓ 已加入{products.Length}个备选产品；没有改成客户已确认需求。";SelectionMade=true;}catch(System.Exception e){status.Text=e.Message;}}
}
public sealed class CatalogManualForm : EditorForm
{public CatalogManualForm(Core.AppSession s,string supplier,Core.SupplierCatalogVersion? current=null):base("记录厂家产品","可直接记录电话或当面了解到的资料；之后报价时核对本次适用条件。"){var prior=current?.Product;
 // When editing, the model field is read-only, so only a new entry takes its model from the text
 // box.
 TextBox sku=Input("型号","catalogSku",prior?.Sku??"",false,false),name=Input("产品名称","catalogName",prior?.Name??""),spec=Input("规格","catalogSpec",prior?.Specification??""),unit=Input("价格按什么计算","catalogUnit",prior?.Unit??""),price=Input("价格（可以留空）","catalogPrice",prior?.Price?.ToString(System.Globalization.CultureInfo.InvariantCulture)??"");ComboBox currency=Choice("币种","catalogCurrency",s.Pricing.Catalog().Currencies.Select(x=>x.Code).ToArray(),prior?.Currency??"CNY");TextBox moq=Input("起订量（可以留空）","catalogMoq",prior?.Moq?.ToString(System.Globalization.CultureInfo.InvariantCulture)??""),packing=Input("包装","catalogPacking",prior?.Packing??"");sku.ReadOnly=current is not null;
 var enabled=new CheckBox{Text="允许用于新的业务备选",Checked=prior?.Enabled??true,AutoSize=true};Field("",enabled);
 // The review box is shown only when editing. For a new entry it stays unchecked, so reviewCodes
 // is null.
 var reviewed=new CheckBox{Text="已核对本次规格变化；历史版本继续保留",AutoSize=true};if(current is not null)Field("",reviewed);
 // A new entry starts from a blank enabled record. When editing, the prior record keeps any fields
 // the form doesn't set.
 Commit=()=>{var product=(prior??new(sku.Text,name.Text,"","","",null,null,"","","","","",true))with{Name=name.Text,Specification=spec.Text,Unit=unit.Text,Moq=Dec(moq),Price=Dec(price),Currency=currency.Text,Packing=packing.Text,Enabled=enabled.Checked};s.SupplierCatalog.Import(s.SupplierCatalog.Preview(supplier,new[]{product},ManualEntrySource.Record(s,"电话或手工记录"),reviewCodes:reviewed.Checked?new[]{sku.Text}:null),true);};}
 /// <summary>
 /// An empty box gives null. Other text is parsed with the invariant culture, so "." is the decimal
 /// separator.
 /// </summary>
 static decimal? Dec(TextBox t)=>t.Text.Length==0?null:decimal.Parse(t.Text,System.Globalization.CultureInfo.InvariantCulture);}
