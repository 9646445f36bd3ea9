/*
 * Builds the screens for managing an order's product lines: a main window that lists each item
 * with its supplier-offer state, and small editor dialogs for adding, editing, removing, shared
 * packing and choosing what to quote. The main window rebuilds all its controls in Reload after
 * each child dialog closes, so it shows the session's current state. An embedded line-item grid
 * and the per-item checkboxes keep each other's selection in step. Buttons made through
 * DetailButton are blocked while the grid holds unsaved edits. The final step saves the grid,
 * records the checked items as the quotation scope and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows.Forms;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class BusinessLinesForm:Form
{
    /// <summary>
    /// The grid from the latest Reload; DetailButton reads it because Reload clears and replaces
    /// the grid, so unsaved edits must be stopped before any action that reloads.
    /// </summary>
    LineItemGrid? currentGrid;
    readonly AppSession s;readonly string order;readonly FlowLayoutPanel body;readonly Label status;readonly FlowLayoutPanel actions;
    public BusinessLinesForm(AppSession session,string id)
    {
        body=new(){Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};
        status=FlowUi.Label("");
        actions=new(){Dock=DockStyle.Bottom,AutoSize=true};
        s=session;order=id;Text="这次业务有哪些产品？";Name="business-lines";Size=new(800,650);UiAppearance.ApplyWindow(this);
        Controls.Add(body);Controls.Add(actions);
        Reload();
    }
    /// <summary>
    /// When the current grid has unsaved changes, the wrapped action does not run and the status
    /// label explains why; nothing is reloaded, so the grid's inputs stay.
    /// </summary>
    Button DetailButton(Control parent,string text,string name,Action action)=>FlowUi.Button(parent,text,name,()=>
    {
        if(currentGrid?.HasUnsavedChanges==true){status.Text="表格有尚未保存的修改，请先点击对应行的保存。输入会保留。";return;}
        action();
    });
    void Reload()
    {
        // Clearing both panels lets Reload run again after every dialog. The status label is added
        // back, not recreated, so its last message stays visible.
        body.Controls.Clear();actions.Controls.Clear();
        body.Controls.Add(FlowUi.Label(Text,20));
        body.Controls.Add(FlowUi.Label("各产品分别补齐。只把本次选中的产品加入报价；其他产品仍保留。"));
        body.Controls.Add(status);
        DetailButton(body,"＋ 添加产品 / 型号","linesAdd",()=>{using(var f=new BusinessLineEditForm(s,order,null)){WorkspaceAdapter.ShowWorkspace(f,this);Reload();}});
        DetailButton(body,"从厂家资料库多选产品","linesCatalog",()=>{using(var f=new SupplierCatalogForm(s,order,null)){WorkspaceAdapter.ShowWorkspace(f,this);Reload();}});
        var ord=s.Orders.Get(order);
        // A null list means no saved selection, and then every item starts checked.
        var preferred=s.Pricing.Workspace(order).Input.SelectedItemIds;
        var selections=new Dictionary<string,CheckBox>();
        var grid=new LineItemGrid(s,order);
        currentGrid=grid;
        grid.SaveFeedback+=message=>status.Text=message;
        // Keeps the grid within the scrolling body, with a 360 minimum: a client width of 800
        // gives 772, while 300 gives 360 rather than 272.
        body.SizeChanged+=(_,_)=>{if(!grid.IsDisposed)grid.Width=Math.Max(360,body.ClientSize.Width-28);};
        body.Controls.Add(grid);
        // Grid-to-checkbox half of the sync; the checkbox-to-grid half is wired at the item
        // checkbox. Setting Checked to a value it already has raises no CheckedChanged, so a round
        // trip stops after one pass.
        grid.SelectionChangedForItem+=(itemId,value)=>{if(selections.TryGetValue(itemId,out var c))c.Checked=value;};
        foreach(var item in ord.Items)
        {
            var g=new FlowLayoutPanel{AutoSize=true,MaximumSize=new(750,0)};
            var supply=s.Matching.Offers(order).Where(x=>x.ItemId==item.Id).ToArray();
            // A tick when any offer for the item has a price id, yellow when offers exist but none
            // is priced, a circle when there are none.
            var supplyState=supply.Any(x=>x.PriceId!=null)?"✓ 已有厂家报价":supply.Length!=0?"🟡 厂家价格待确认":"○ 继续整理";
            var check=new WorkspaceSelection{Text=item.Name+" · "+supplyState,AutoSize=true,Checked=preferred==null||preferred.Contains(item.Id),Name="quoteLine-"+item.Id};
            selections[item.Id]=check;
            check.CheckedChanged+=(_,_)=>grid.SelectItem(item.Id,check.Checked);
            // Only the checkbox's text is placed here, as a label; the checkbox itself is held in
            // selections and tracks the grid through the handlers.
            g.Controls.Add(FlowUi.Label(check.Text));
            var tools=new FlowLayoutPanel{AutoSize=true,Visible=false,MaximumSize=new(730,0)};
            var expand=new CheckBox{Text="补齐本产品 ▾",AutoSize=true,Name="lineExpand-"+item.Id};
            g.Controls.Add(expand);g.Controls.Add(tools);
            // The per-item tools panel stays hidden until its expand box is ticked.
            expand.CheckedChanged+=(_,_)=>tools.Visible=expand.Checked;
            DetailButton(tools,"数量 / 单位","lineEdit-"+item.Id,()=>{using(var f=new BusinessLineEditForm(s,order,item.Id)){WorkspaceAdapter.ShowWorkspace(f,this);Reload();}});
            DetailButton(tools,"客户要求","lineNeeds-"+item.Id,()=>{using(var f=new BeginnerRequirementForm(s,order,item.Id)){WorkspaceAdapter.ShowWorkspace(f,this);Reload();}});
            DetailButton(tools,"从厂家库找对应产品","lineCatalog-"+item.Id,()=>{using(var f=new SupplierCatalogForm(s,order,item.Id)){WorkspaceAdapter.ShowWorkspace(f,this);Reload();}});
            // The review button is added only when the item has a catalog selection, and then it
            // uses the last one recorded.
            var catalogSelection=s.SupplierCatalog.Selections(order).LastOrDefault(x=>x.ItemId==item.Id);
            if(catalogSelection!=null)DetailButton(tools,"核对厂家目录方案","lineOffer-"+item.Id,()=>{CatalogOfferWorkspace.Review(s,order,catalogSelection,this);Reload();});
            DetailButton(tools,"不再报价","lineRemove-"+item.Id,()=>
            {using(var remove=new LineRemoveForm(s,order,item.Id)){WorkspaceAdapter.ShowWorkspace(remove,this);Reload();}});
            body.Controls.Add(g);
        }
        DetailButton(body,"一起询问选中产品","linesAskTogether",()=>
        {
            try
            {
                // Items are taken in the order's current order, filtered by their checkboxes.
                var chosen=s.Orders.Get(order).Items.Where(i=>selections[i.Id].Checked).ToArray();
                // Thrown so that the catch below shows the message in the status label.
                if(chosen.Length==0)throw new ArgumentException("请先选中本次要问的产品。");
                using var f=new SupplierSelectionForm(s);if(WorkspaceAdapter.ShowWorkspace(f,this)!=System.Windows.Forms.DialogResult.OK)return;
                var supplier=s.Masters.Get(f.SupplierId);
                // One line per chosen item: name, model, specification and quantity. A missing
                // value becomes a "not yet determined" note. A quantity reads as firm only when
                // its status is CONFIRMED and as an estimate otherwise.
                var message=ord.Country+"客户询价，请按型号分别回复：\n"+string.Join("\n",chosen.Select(i=>i.Name+"；"
                    +(string.IsNullOrWhiteSpace(i.ProductSnapshot?.Value("Model"))?"型号尚未确定":"型号："+i.ProductSnapshot!.Value("Model"))+"；"
                    +(string.IsNullOrWhiteSpace(i.ProductSnapshot?.Value("Specifications"))?"规格尚未确定":"规格："+i.ProductSnapshot!.Value("Specifications"))+"；"
                    +(i.Quantity==null?"数量尚未确定":(i.QuantityStatus==InformationStatus.CONFIRMED?"数量":"预计约")+i.Quantity+" "+i.Unit)))
                    +"\n请逐项提供型号、主要规格、价格和币种、计价单位、MOQ、包装与交期。暂缺的项目请注明。";
                using var resolution=new GuidedResolutionForm(s,order,new ResolutionCard("Other","向厂家询问这些产品","每个型号独立核对，不合并数量。","",message,MessageRole.Supplier,"pricing_ready",false,"needs",new[]{"Price","Specification","MOQ","Packing","LeadTime"},chosen.Select(i=>i.Id).ToArray()),null,supplier.Name);
                WorkspaceAdapter.ShowWorkspace(resolution,this);
            }
            catch(Exception x){status.Text=x.Message;}
        });
        DetailButton(body,"给选中产品选择同一厂家","linesSameSupplier",()=>
        {
            // Picks the checked ids straight from the checkbox map.
            var ids=selections.Where(p=>p.Value.Checked).Select(p=>p.Key).ToArray();
            if(ids.Length==0){status.Text="请先选中产品。";return;}
            using var f=new SupplierSelectionForm(s);if(WorkspaceAdapter.ShowWorkspace(f,this)!=System.Windows.Forms.DialogResult.OK)return;
            // Writes only one per-item state entry keyed by order and item; no offer or price is
            // touched here.
            foreach(var itemId in ids)s.SaveState("sourcing-supplier:"+order+":"+itemId,f.SupplierId);
            status.Text="✓ 已选择共同询价厂家，单个产品仍可另选。没有改动已确认的厂家方案或价格。";
        });
        DetailButton(body,"给选中产品填写共同包装要求","linesSamePacking",()=>
        {using(var f=new SharedPackingForm(s,order,selections.Where(p=>p.Value.Checked).Select(p=>p.Key).ToArray())){WorkspaceAdapter.ShowWorkspace(f,this);Reload();}});
        // Built with FlowUi.Button rather than DetailButton, so unsaved grid edits do not block
        // it; it saves them through SaveAll instead.
        WorkspaceStyle.Primary(FlowUi.Button(actions,"下一步：为选中产品算价格","linesQuote",()=>
        {
            try
            {
                // A false result leaves the form open with the grid's marked inputs in place.
                if(!grid.SaveAll()){status.Text="请先处理表格中标记的输入；其他产品仍保留。";return;}
                // Runs only after the grid has saved; any exception from either step is shown in
                // the status label and the form stays open.
                s.BusinessLines.SelectQuotationLines(order,selections.Where(p=>p.Value.Checked).Select(p=>p.Key).ToArray());
                DialogResult=System.Windows.Forms.DialogResult.OK;
                Close();
            }
            catch(Exception x){status.Text=x.Message;}
        }));
        FlowUi.Button(actions,"返回原任务","linesReturn",()=>Close());
    }
}
public sealed class SharedPackingForm:EditorForm
{
public SharedPackingForm(AppSession s,string order,string[] items):base("这些产品的包装要求相同吗？","只应用到选中的产品；其他型号和实际货物包装不变。")
{
    var packing=Input("共同包装要求","sharedPacking","",true);
    var confirmed=new System.Windows.Forms.CheckBox{Text="客户已明确确认这些产品均使用此包装",AutoSize=true};
    Field("",confirmed);
    // Reads the text and checkbox when Commit is invoked, not when the form is built.
    Commit=()=>s.BusinessLines.ApplyCustomerPacking(order,items,packing.Text,confirmed.Checked,ManualEntrySource.Record(s,"人工录入"));
}}
public sealed class BusinessLineEditForm:EditorForm{
public BusinessLineEditForm(AppSession s,string order,string? itemId=null):base(itemId==null?"添加一个产品或型号":"核对本产品的数量和单位","其他产品的数量和单位不会因此改变。")
{
    Name="business-line:"+(itemId??"new");
    // With a null itemId no item matches, so the form adds a new line; SingleOrDefault throws if
    // two items share the id.
    var o=s.Orders.Get(order);var item=o.Items.SingleOrDefault(i=>i.Id==itemId);
    var name=Input("产品 / 型号",name:"lineName",value:item?.Name??"");
    // Shown with the invariant culture so the text parses back the same way on commit.
    var qty=Input("数量（未知可留空）",name:"lineQuantity",value:item?.Quantity?.ToString(System.Globalization.CultureInfo.InvariantCulture)??"");
    var unit=new BusinessUnitChoice(s,"lineUnit",item?.Unit??"");
    Field("数量单位",unit);
    var confirmed=new System.Windows.Forms.CheckBox{Text="客户明确确认此数量",AutoSize=true,Name="lineQuantityConfirmed",Checked=item?.QuantityStatus==InformationStatus.CONFIRMED};
    Field("",confirmed);
    // Blank gives a null quantity. Thousands separators are not allowed: "1000.5" parses to
    // 1000.5, while "1,000" throws FormatException.
    Commit=()=>{decimal? q=string.IsNullOrWhiteSpace(qty.Text)?null:decimal.Parse(qty.Text,NumberStyles.Number&~NumberStyles.AllowThousands,CultureInfo.InvariantCulture);
        // Editing rebuilds the whole draft from a fresh read and replaces only the matching item
        // via `with`. It passes the revision captured when the form was built.
        if(item==null)s.BusinessLines.Add(order,name.Text,q,unit.Code,confirmed.Checked?InformationStatus.CONFIRMED:InformationStatus.CUSTOMER_PENDING);else{var d=s.Orders.Get(order);s.PricingExperience.UpdateOrderDraft(order,o.Revision,new OrderDraft{CustomerId=d.CustomerId,Country=d.Country,Progress=d.Progress,Fields=d.Fields,Items=d.Items.Select(i=>i.Id==itemId?i with{Name=name.Text,Quantity=q,Unit=unit.Code,QuantityStatus=confirmed.Checked?InformationStatus.CONFIRMED:InformationStatus.CUSTOMER_PENDING}:i).ToArray()});}
    };}}
public sealed class LineRemoveForm:EditorForm
{
public LineRemoveForm(AppSession s,string order,string item):base("本次不再报价这个型号？","只移除当前产品行，旧报价和合同保持不变；已成交的调整需要订单变更。")
{var reason=Input("原因",name:"lineRemoveReason",value:"客户取消 / 不再报价");SaveButton.Text="确认本次不再报价";Commit=()=>s.BusinessLines.Remove(order,item,reason.Text);}}
public sealed class QuotationLineSelectionForm:EditorForm
{
public QuotationLineSelectionForm(AppSession s,string order):base("本次先给哪些产品报价？","先选准备报价的产品。其他型号继续保留，资料不全也不会拖住本次报价。")
{
    var o=s.Orders.Get(order);var preferred=s.Pricing.Workspace(order).Input.SelectedItemIds;
    var list=new System.Windows.Forms.FlowLayoutPanel{AutoSize=true,FlowDirection=System.Windows.Forms.FlowDirection.TopDown,WrapContents=false};
    var choices=new Dictionary<string,WorkspaceSelection>();
    // Quantity text: null shows as pending, a confirmed value as the plain number, otherwise it is
    // prefixed with "约". For example, an unconfirmed 500 pcs shows as 约500 pcs.
    foreach(var i in o.Items){var q=i.Quantity==null?"数量待确认":(i.QuantityStatus==InformationStatus.CONFIRMED?"":"约")+i.Quantity+" "+i.Unit;var c=new WorkspaceSelection{Name="quoteScope-"+i.Id,Text=i.Name+" · "+q,Checked=preferred==null||preferred.Contains(i.Id),AutoSize=true};list.Controls.Add(c);choices[i.Id]=c;}
    Field("本次报价产品",list);
    SaveButton.Text="下一步：补齐选中产品";
    Commit=()=>s.BusinessLines.SelectQuotationLines(order,choices.Where(x=>x.Value.Checked).Select(x=>x.Key).ToArray());
}}
