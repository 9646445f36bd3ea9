/*
 * Shows an order's fulfillment work in one window. A drop-down picks one of five sections, and
 * each change of section rebuilds both the three-column list and the row of action buttons. Every
 * row keeps its record in Tag, and Selected reads it back when a button needs the chosen record.
 * Actions go through Run and sub-windows through Show: both reload the list after success and
 * otherwise show the exception's message. The file also holds two editors opened from here, one
 * that carries a supply task onto a revised order and one that summarizes and enables per-product
 * unit settings.
 */
using System.Windows.Forms;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class FulfillmentHubForm : Form
{
    readonly AppSession s; readonly string order; readonly ListView list = new(){Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,MultiSelect=false,Name="fulfillmentList"};
    readonly ComboBox tab = new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=220,Name="fulfillmentSection"};
    readonly FlowLayoutPanel actions=new(){Dock=DockStyle.Bottom,AutoSize=true,WrapContents=true};
    public FulfillmentHubForm(AppSession session,string id){s=session;order=id;Text="样品、款项与备货";Size=new(1080,700);StartPosition=FormStartPosition.CenterParent;UiAppearance.ApplyWindow(this);list.Columns.Add("事项",360);list.Columns.Add("状态 / 数量",280);list.Columns.Add("版本 / 说明",350);
        // Setting SelectedIndex to 0 only after the handler is attached is what fires the first
        // Reload, so the list starts filled with the samples section.
        TableLayoutPanel root=new(){Dock=DockStyle.Fill,RowCount=3,ColumnCount=1};root.RowStyles.Add(new(SizeType.AutoSize));root.RowStyles.Add(new(SizeType.Percent,100));root.RowStyles.Add(new(SizeType.AutoSize));Controls.Add(root);FlowLayoutPanel top=new(){Dock=DockStyle.Fill,AutoSize=true};root.Controls.Add(top,0,0);root.Controls.Add(list,0,1);actions.Dock=DockStyle.Fill;root.Controls.Add(actions,0,2);tab.Items.AddRange(new object[]{"样品","收款 / 付款计划","实际收付记录","采购 / 生产 / 现货","更新预计利润"});top.Controls.Add(tab);FlowUi.Button(top,"备货与开工条件","fulfillmentConfig",()=>Show(()=>new FulfillmentConfigForm(s,order)));FlowUi.Button(top,"检查成交变更","fulfillmentBaseline",()=>Show(()=>new BaselineHubForm(s,order)));FlowUi.Button(top,"单位与实际称重","fulfillmentUnits",()=>Show(()=>new UnitHubForm(s,order)));tab.SelectedIndexChanged+=(_,_)=>Reload();tab.SelectedIndex=0;}
    /// <summary>
    /// The factory runs inside the try, so a Selected failure while building the form is reported
    /// here as a message. The using disposes the form once ShowWorkspace returns.
    /// </summary>
    void Show(Func<Form> create){try{using var f=create();WorkspaceAdapter.ShowWorkspace(f,this);Reload();}catch(Exception e){MessageBox.Show(this,e.Message,"请检查");}}
    void Reload()
    {
        // Both are cleared because each section adds its own buttons, and old handlers would act
        // on records of the wrong type.
        list.Items.Clear();actions.Controls.Clear();
        // Status text comes from indexing FulfillmentText.Samples with the enum's integer value,
        // so that array's order must follow SampleStatus.
        if(tab.SelectedIndex==0){foreach(var sa in s.Fulfillment.Samples(order))Row(sa.Number+" / "+sa.Product.Name,FulfillmentText.Samples[(int)sa.Status]+" / "+sa.Quantity,$"V{sa.Version} / {sa.Specification}",sa);Button("新建样品","newSample",()=>Show(()=>new SampleEditForm(s,order,null)));Button("修改为新版本","reviseSample",()=>Show(()=>new SampleEditForm(s,order,Selected<SampleRecord>())));Button("记录反馈 / 已确认","sampleFeedback",()=>Show(()=>new SampleStatusForm(s,Selected<SampleRecord>())));Button("复制确认样品引用","copySample",()=>Clipboard.SetText(s.Fulfillment.ApprovedReference(Selected<SampleRecord>().Id)));}
        else if(tab.SelectedIndex==1){foreach(var p in s.Fulfillment.Plans(order)){var b=s.Fulfillment.Balance(p.Id,null);Row((p.Direction==MoneyDirection.Receivable?"应收：":"应付：")+p.Counterparty,$"{b.Confirmed} / {b.Expected} {b.Currency}",b.Status+" / "+(s.Baselines.Current(order)?.Data.Id==p.BaselineId?"当前成交":"历史成交"),p);}Button("从成交建立应收","createReceivable",()=>s.Fulfillment.CreateReceivable(order));Button("登记付款信息","newTransfer",()=>Show(()=>new TransferEditForm(s,Selected<PaymentPlan>(),null)));Button("查看分期 / 到期日","paymentDue",()=>Show(()=>new DueDateForm(s,Selected<PaymentPlan>())));Button("说明差额","explainDifference",()=>Show(()=>new PaymentDifferenceForm(s,Selected<PaymentPlan>())));}
        else if(tab.SelectedIndex==2){foreach(var t in s.Fulfillment.Transfers(order))Row($"{t.Amount} {t.Currency}",new[]{"客户说已付款","已收到付款凭证","银行已确认到账 / 实付","已撤销"}[(int)t.Status],t.Date+" / "+t.Note,t);Button("更正已撤销记录","correctTransfer",()=>{var old=Selected<Transfer>();if(old.Status!=TransferStatus.Reversed)throw new InvalidOperationException("请先撤销错误记录并说明原因。");Show(()=>new TransferEditForm(s,s.Fulfillment.Plans(order).Single(p=>p.Id==old.PlanId),old));});Button("承接到当前成交","allocateTransfer",()=>Show(()=>new AllocatePaymentForm(s,order,Selected<Transfer>())));Button("银行确认（管理员）","confirmBank",()=>Show(()=>new BankConfirmationForm(s,Selected<Transfer>())));Button("修正 / 撤销原记录","reverseTransfer",()=>{var old=Selected<Transfer>();using var f=new DealTextForm("撤销收付款","必须记录修正原因","");if(WorkspaceAdapter.ShowWorkspace(f,this)==DialogResult.OK)s.Fulfillment.ReverseTransfer(old.Id,f.Value);});}
        else if(tab.SelectedIndex==3){foreach(var k in s.Fulfillment.Tasks(order))Row(k.Product.Name+" / "+FulfillmentText.Modes[(int)k.Mode],$"{FulfillmentText.Progress[(int)k.Status]} / {k.Completed} / {k.Quantity}",s.Fulfillment.GateReason(k.Id),k);Button("新建备货任务","newSupply",()=>Show(()=>new SupplyTaskForm(s,order)));Button("更新进度","supplyProgress",()=>Show(()=>new SupplyProgressForm(s,Selected<SupplyTask>())));Button("采购价及确认程度","purchaseCost",()=>Show(()=>new PurchaseCostForm(s,Selected<SupplyTask>())));Button("建立采购应付","createPayable",()=>Show(()=>new PayableForm(s,Selected<SupplyTask>())));Button("覆盖付款闸门（管理员）","overrideGate",()=>{var k=Selected<SupplyTask>();using var f=new DealTextForm("人工覆盖","必须说明风险与依据","");if(WorkspaceAdapter.ShowWorkspace(f,this)==DialogResult.OK)s.Fulfillment.OverrideGate(k.Id,f.Value);});Button("承接改单任务","carryTask",()=>{var old=Selected<SupplyTask>();using var editor=new CarrySupplyForm(s,old);WorkspaceAdapter.ShowWorkspace(editor,this);});}
        else{foreach(var p in s.Fulfillment.Profits(order))Row("报价时预计："+p.OriginalProfit,"更新后预计："+p.UpdatedProfit+" "+p.Currency,p.CreatedUtc,p);Button("按已记录采购成本更新","updateProfit",()=>Show(()=>new CurrentProfitForm(s,order)));}
        // The attachment list comes from the record type of the current section: samples at 0,
        // transfers at 2, tasks at 3. Sections 1 and 4 get no attachment button.
        if(tab.SelectedIndex is 0 or 2 or 3)Button("查看附件","viewFulfillmentAttachments",()=>{var ids=tab.SelectedIndex==0?Selected<SampleRecord>().Attachments:tab.SelectedIndex==2?Selected<Transfer>().Attachments:Selected<SupplyTask>().Attachments;Show(()=>new FulfillmentAttachmentForm(s,ids));});
    }
    /// <summary>
    /// Throws both when zero or several rows are selected and when the row's Tag holds a different
    /// record type than the caller expects.
    /// </summary>
    T Selected<T>(){if(list.SelectedItems.Count!=1||list.SelectedItems[0].Tag is not T value)throw new InvalidOperationException("请先选择一条记录。");return value;}
    void Button(string text,string name,Action action){FlowUi.Button(actions,text,name,()=>Run(action));}
    /// <summary>
    /// Reload runs only when the action completes, so a failed action leaves the list as it was.
    /// </summary>
    void Run(Action action){try{action();Reload();}catch(Exception e){MessageBox.Show(this,e.Message,"请检查");}}
    void Row(string a,string b,string c,object tag){var item=new ListViewItem(new[]{a,b,c}){Tag=tag};list.Items.Add(item);}
}
/// <summary>
/// The quantity is prefilled with the invariant culture (1500.5, never 1500,5) and parsed back by
/// FulfillmentText.Number at commit. CarryTask receives the old task's Id with the new quantity and
/// reason.
/// </summary>
public sealed class CarrySupplyForm:EditorForm
{public CarrySupplyForm(AppSession s,SupplyTask task):base("核对改单后的备货任务","保留旧任务与已完成数量，不自动认定已生产货物符合新规格。"){var qty=Input("新版分配数量","carryQty",task.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture),false,false);var reason=Input("已生产部分如何处理 / 核对依据","carryReason","",true,false);Commit=()=>s.Fulfillment.CarryTask(task.Id,FulfillmentText.Number(qty.Text),reason.Text);}}
public sealed class UnitHubForm:EditorForm
{
public UnitHubForm(AppSession s,string order):base("单位与高精度计价","原始数量保持。只有明确需要多层单位时才启用；历史报价始终保留原算法。"){
// items[0] sets the default, so the order needs at least one item. The labels are built from items
// in order, so pick.SelectedIndex indexes items directly.
var items=s.Orders.Get(order).Items;var pick=Choice("选择产品","unitItem",items.Select(i=>i.Name+" / "+i.Id).ToArray(),items[0].Name+" / "+items[0].Id);var summary=FlowUi.Label("",10);Field("当前设置",summary);
// With no effective unit setting, the summary falls back to the item's own quantity and unit.
void Refresh(){var item=items[pick.SelectedIndex];var u=s.Units.Effective(order,item.Id);summary.Text=u is null?$"旧单位兼容：{item.Quantity} {item.Unit}。其他角色尚未确认。":$"基础：{u.Roles.BaseQuantity}；采购：每{u.Roles.Purchase.Per} {u.Roles.Purchase.Unit}；销售：每{u.Roles.Sales.Per} {u.Roles.Sales.Unit}；关系{u.Relations.Length}条 / V{u.Version}";}
pick.SelectedIndexChanged+=(_,_)=>Refresh();Refresh();
	FlowLayoutPanel actions=new(){AutoSize=true,FlowDirection=FlowDirection.TopDown};Field("按需维护",actions);
	// Each tool reads the item selected at click time, and Refresh afterwards updates the summary
	// with whatever that dialog saved.
	FlowUi.Button(actions,"简明计价与结算","simplePricing",()=>{using var f=new SimplePricingForm(s,order,items[pick.SelectedIndex].Id);WorkspaceAdapter.ShowWorkspace(f,this);Refresh();});
	FlowUi.Button(actions,"设置本产品单位角色","unitRoles",()=>{using var f=new UnitRoleForm(s,order,items[pick.SelectedIndex].Id);WorkspaceAdapter.ShowWorkspace(f,this);Refresh();});
	FlowUi.Button(actions,"记录重量 / 包装换算","unitRelations",()=>{using var f=new UnitRelationForm(s,order,items[pick.SelectedIndex].Id);WorkspaceAdapter.ShowWorkspace(f,this);Refresh();});
	FlowUi.Button(actions,"实际称重与结算","unitSettlement",()=>{using var f=new UnitSettlementForm(s,order,items[pick.SelectedIndex].Id);WorkspaceAdapter.ShowWorkspace(f,this);Refresh();});
	// The save button is repurposed, and enabling records the pricing workspace's current Revision
	// for this order.
	SaveButton.Text="明确启用高精度报价";SaveButton.Name="enablePrecision";Commit=()=>{var w=s.Pricing.Workspace(order);s.Units.Enable(order,w.Revision);};
}
}
