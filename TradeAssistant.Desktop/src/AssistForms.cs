/*
 * Windows Forms dialogs built on EditorForm collect input for a trade workflow: questions put to a
 * counterparty, decisions on assist candidates, picking a saved message, supply tasks, progress
 * updates, supplier payables and payment differences. Each constructor lays out labelled controls
 * through the base helpers (Field, Choice, Input, DateInput) and then assigns a Commit delegate.
 * That delegate reads the controls and makes a single call into an AppSession service, SmartAssist
 * or Fulfillment. Building the dialog writes nothing; every write happens inside the Commit
 * delegates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;
using TradeAssistant.Documents;
namespace TradeAssistant.Desktop;
public sealed class AssistQuestionsForm:EditorForm{
public AssistQuestionsForm(AppSession s,string order,MessageRole role,string contact,string shipment):base("记录上次向对方问的问题","每个问题单独记录。各项独立等待；这里只保存，不发送。"){
var fields=new[]{"数量","单价","金额","币种","生产周期","每包装数量","重量","尺寸","日期","贸易条件","指定地点","付款比例","规格 / 材质","银行账户","商品编码","税费责任","柜型","免费期","其他","颜色","最低起订量","主运费","其他费用","订舱","船期","截止时间","所需文件","沿用包装"};
// Builds five question rows. Row i preselects index 1, 4, 5, 0 or 18 of the field list, so row 0
// starts on the second entry. Controls get indexed names such as assistQuestionKind0.
var rows=new List<(ComboBox field,TextBox text)>();for(int i=0;i<5;i++){var row=new FlowLayoutPanel{AutoSize=true};var field=new ComboBox{Name="assistQuestionKind"+i,DropDownStyle=ComboBoxStyle.DropDownList,Width=125};field.Items.AddRange(fields);field.SelectedIndex=new[]{1,4,5,0,18}[i];var text=new TextBox{Name="assistQuestionText"+i,Width=220};row.Controls.Add(field);row.Controls.Add(text);Field("问题 "+(i+1)+"（可留空）",row);rows.Add((field,text));}
// Falls back to the node id "needs" when Recommend yields no node.
var node=s.Orders.Recommend(order).Node?.Definition.NodeId??"needs";
// Rows with blank text are dropped. The combo's selected index is used directly in
// SmartAssistService.Fields, so the local field list must keep the same order and length. For
// example, a row set to index 4 sends Fields[4] with its text.
Commit=()=>s.SmartAssist.Ask(order,role,contact,node,rows.Where(r=>!string.IsNullOrWhiteSpace(r.text.Text)).Select(r=>(SmartAssistService.Fields[r.field.SelectedIndex],r.text.Text)).ToArray(),shipment);
}}
public sealed class AssistDecisionForm:EditorForm{
public AssistDecisionForm(AppSession s,AssistAnalysis a,AssistCandidate c):base("核对这一项："+c.Label,"确认只保存沟通证据及业务复核/变更草稿。成交条件仍需原变更流程审核。"){
Field("信息状态",FlowUi.Label(SmartAssistForm.Certainty(c),10));
Field("为什么 / 已知",FlowUi.Label(c.Why+"\n原文："+c.Raw+(c.Existing.Length>0?"\n已有资料："+c.Existing:""),10));
Field("找谁 / 怎么问",FlowUi.Label(c.Who+"\n"+c.Question,10));
// Single throws if no order node, or more than one, has the candidate's LatestNode id.
Field("什么时候确认",FlowUi.Label("最晚流程节点："+s.Orders.Nodes(a.Context.Order.Id).Single(n=>n.Definition.NodeId==c.LatestNode).Definition.Name+"；不设置猜测日期。临时值只用于沟通。",10));
var choice=Choice("本次决定","assistAccept",new[]{"继续追问，尚不确认","明确确认此项","拒绝这个候选"},"继续追问，尚不确认");var value=Input("已核实的值","assistValue",c.Value);var unit=Input("单位 / 计价范围","assistUnit",c.Unit);var currency=Input("币种（涉及金额）","assistCurrency",c.Currency);
var item=a.Context.Order.Items;var itemChoice=Choice("对应产品","assistItem",new[]{"尚未确定"}.Concat(item.Select(i=>i.Name+" / "+i.Id)).ToArray(),c.ItemId==null?"尚未确定":item.Single(i=>i.Id==c.ItemId).Name+" / "+c.ItemId);var note=Input("确认依据 / 拒绝原因","assistNote",multiline:true);
SaveButton.Text="保存本次处理";
var row=new FlowLayoutPanel{AutoSize=true};Field("需要专业核对时",row);
// The form is chosen by precedence. Bank opens EnterpriseForm. HS or Tax opens the customs hub,
// but only with a shipment. Any existing baseline then opens the baseline hub, ahead of the
// Price/Amount pricing hub. Everything else opens the order editor.
FlowUi.Button(row,"打开对应业务资料","assistOpenBusiness",()=>{using var form=c.Field=="Bank"?(Form)new EnterpriseForm(s,false):(c.Field is "HS" or "Tax" && a.Context.ShipmentId!=null)?new CustomsHubForm(s,a.Context.ShipmentId):(a.Context.Baseline!=null)?new BaselineHubForm(s,a.Context.Order.Id):(c.Field is "Price" or "Amount")?new PricingHubForm(s,a.Context.Order.Id):new OrderEditForm(s,s.Orders.Get(a.Context.Order.Id));WorkspaceAdapter.ShowWorkspace(form,this);});
// Choice 0 only prepares the next step and passes no candidate data. Choice 1 accepts and choice 2
// rejects, both through Decide. Product entry 0 becomes a null item id.
Commit=()=>{if(choice.SelectedIndex==0)s.SmartAssist.PrepareNext(a.Id);else s.SmartAssist.Decide(a.Id,c.Id,choice.SelectedIndex==1,new CandidateConfirmation(value.Text,unit.Text,currency.Text,note.Text,itemChoice.SelectedIndex==0?null:item[itemChoice.SelectedIndex-1].Id,true));};
}}
/// <summary>
/// Stays null until Commit succeeds, so callers read it only after a save.
/// </summary>
public sealed class AssistHistoryForm:EditorForm{public string? AnalysisId{get;private set;}
public AssistHistoryForm(AppSession s,string order):base("沟通原文及处理历史","原文与解析结果永久保留。请选择一条继续查看。"){
// The preview is capped at 60 characters. Roles is indexed by the enum's integer value. The stored
// Utc text is parsed and shown in local time.
var messages=s.SmartAssist.Messages(order);var list=new ListBox{Name="assistHistoryList",Height=280};foreach(var m in messages)list.Items.Add($"记录于 {DateTime.Parse(m.Utc).ToLocalTime():g} · {SmartAssistForm.Roles[(int)m.Role]} · {m.Contact} · {m.Original[..Math.Min(60,m.Original.Length)]}");Field("已保存记录",list);SaveButton.Text="打开这条记录";
// List positions match the messages array because items were added in the same order.
Commit=()=>{if(list.SelectedIndex<0)throw new ArgumentException("请选择一条记录。");AnalysisId=s.SmartAssist.ForMessage(messages[list.SelectedIndex].Id).Id;};
}}
public sealed class SupplyTaskForm:EditorForm{public SupplyTaskForm(AppSession s,string order):base("建立一项备货任务","一个订单可分给多个供应商或混合备货；合计不能超过成交数量。客户销售价不会带入供应商采购价。"){
// Throws when the order has no current baseline. The default product assumes at least one line,
// and the Id[..6] slices need ids of six or more characters. With no enabled supplier, the default
// is an empty string.
var b=s.Baselines.Current(order)?.Data??throw new InvalidOperationException("请先确认成交条件。");var products=b.Terms.Lines;var product=Choice("产品","supplyProduct",products.Select(p=>p.Name+" / "+p.Id[..6]).ToArray(),products[0].Name+" / "+products[0].Id[..6]);var mode=Choice("这项怎么备货","taskMode",FulfillmentText.Modes.Take(3).ToArray(),FulfillmentText.Modes[0]);var qty=Input("本任务计划数量","supplyQty");var suppliers=s.Masters.Search("supplier","").Where(p=>p.Enabled).ToArray();var supplier=Choice("供应商（采购时）","supplySupplier",suppliers.Select(p=>p.Name+" / "+p.Id[..6]).ToArray(),suppliers.FirstOrDefault()is{}f?f.Name+" / "+f.Id[..6]:"");var cost=Input("内部采购单价","supplyCost");var currency=Choice("采购币种","supplyCurrency",s.Pricing.Catalog().Currencies.Select(c=>c.Code).ToArray(),"CNY");var certainty=Choice("采购费用确认情况","costCertainty",new[]{"预估","已确认"},"预估");var payment=Input("供应商付款条件","supplierPayment",multiline:true);var date=DateInput("明确的计划完成日期","supplyDate");
// Only approved samples are offered. Checked positions map back into this samples array.
var samples=s.Fulfillment.Samples(order).Where(x=>x.Status==SampleStatus.Approved).ToArray();var choose=new CheckedListBox{Height=95,CheckOnClick=true,Name="supplySamples"};choose.Items.AddRange(samples.Select(x=>x.Number).ToArray());Field("客户确认样品",choose);var note=Input("备注","supplyNote","",true);
// Disabled when the baseline terms carry no Precision, so purchase units can then never be chosen.
var units=new CheckBox{Name="supplyUseUnits",Text="采购单价按已确认的采购计价单位 / 基数录入",AutoSize=true,Enabled=b.Terms.Precision!=null};Field("单位口径",units);var unitHint=FlowUi.Label("未选择时采购单价按产品基础数量单位录入。",10);Field("采购单价说明",unitHint);
// Refreshes the hint for the selected product's purchase profile. It uses the generic
// per-base-unit text when the box is unchecked or no profile matches the product id.
void Units(object? a,EventArgs c){var p=b.Terms.Precision?.Profiles.FirstOrDefault(p=>p.ItemId==products[product.SelectedIndex].Id);unitHint.Text=units.Checked&&p!=null?$"当前采购价按每 {p.Roles.Purchase.Per} {p.Roles.Purchase.Unit} 录入。":"采购价按每1个产品基础单位录入。";}
units.CheckedChanged+=Units;product.SelectedIndexChanged+=Units;
// The mode index is cast straight to SupplyMode, so the first three Modes entries must follow that
// enum's order. Supplier and unit cost are kept only for mode index 1. Checking the box attaches
// the whole Precision object.
Commit=()=>{var service=s.Fulfillment;service.CreateTask(new SupplyTask{PurchaseUnits=units.Checked?b.Terms.Precision:null,OrderId=order,BaselineId=b.Id,Product=products[product.SelectedIndex],Mode=(SupplyMode)mode.SelectedIndex,Quantity=FulfillmentText.Number(qty.Text),SupplierId=mode.SelectedIndex==1&&supplier.SelectedIndex>=0?suppliers[supplier.SelectedIndex].Id:null,UnitCost=mode.SelectedIndex==1?FulfillmentText.Number(cost.Text):null,Currency=currency.Text,CostConfirmed=certainty.SelectedIndex==1,PaymentTerms=payment.Text,PlannedDate=DateValue(date),ApprovedSamples=choose.CheckedIndices.Cast<int>().Select(i=>samples[i].Id).ToArray(),Note=note.Text});};
}}
public sealed class SupplyProgressForm:EditorForm{public SupplyProgressForm(AppSession s,SupplyTask task):base("更新备货进度","数量不足必须说明；少发仍需客户确认，本页不会创建出货。现货完成需说明数量、质量和包装已核对。"){
// The status list has six entries and preselects by the task's status value. The completed
// quantity is shown in invariant culture so it parses back the same way.
var status=Choice("现在到哪里了","supplyStatus",FulfillmentText.Progress.Take(6).ToArray(),FulfillmentText.Progress[(int)task.Status]);var qty=Input("累计已完成数量","completedQty",task.Completed.ToString(CultureInfo.InvariantCulture));var date=DateInput("延期后的新计划","newPlan");var action=Choice("数量差异处理","differenceAction",new[]{"无差异","补生产","少发（待客户确认）","分批","其他"},"无差异");var note=Input("进度 / 延期 / 差异原因","progressNote",multiline:true);var quality=Choice("现货质量是否已核对","stockQuality",["尚未核对","已核对"],"尚未核对");var packing=Choice("现货包装是否已核对","stockPacking",["尚未核对","已核对"],"尚未核对");
// Starts from the task's existing attachments. Each picked file is imported, and the value
// returned by ImportAttachment is stored rather than the original path.
var files=new List<string>(task.Attachments);var attach=new Button{Text="添加生产照片 / 采购附件",AutoSize=true};Field("附件",attach);attach.Click+=(_,_)=>{using var d=new OpenFileDialog();if(WorkspaceAdapter.ShowWorkspace(d,this)==DialogResult.OK){files.Add(s.Masters.ImportAttachment(d.FileName));attach.Text="已选择 "+files.Count+" 个附件";}};
// For both checks, index 1 means checked and sends true.
Commit=()=>s.Fulfillment.UpdateProgress(task.Id,(SupplyStatus)status.SelectedIndex,FulfillmentText.Number(qty.Text),note.Text,action.Text,DateValue(date),files.ToArray(),quality.SelectedIndex==1,packing.SelectedIndex==1);
}}
public sealed class PayableForm:EditorForm{public PayableForm(AppSession s,SupplyTask task):base("建立供应商应付计划","比例由供应商约定决定，不会自动套用客户付款条件。"){
var percent=Input("首期比例（%）","payablePercent");var trigger=Input("首期触发条件","payableTrigger");var second=Input("尾款触发条件（如有）","payableSecond");var date=DateInput("首期到期日","payableDate");
// The remainder becomes a second part. For example, entering 30 makes a first part of 30 and a
// second part of 70 with no due date. At 100 or more, only the first part is created.
Commit=()=>{var p=FulfillmentText.Number(percent.Text);var parts=new List<PaymentDue>{new("","首期",p,0,trigger.Text,DateValue(date))};if(p<100)parts.Add(new("","尾款",100-p,0,second.Text,null));s.Fulfillment.CreatePayable(task.Id,parts.ToArray());};
}}
public sealed class PaymentDifferenceForm:EditorForm{public PaymentDifferenceForm(AppSession s,PaymentPlan p):base("记录收付款差额","差额不自动认定客户少付；此说明不会将未到账金额当成已到账。"){
// The default assumes the plan has at least one part.
var part=Choice("哪一笔","differencePart",p.Parts.Select(x=>x.Name).ToArray(),p.Parts[0].Name);var category=Choice("原因","differenceCategory",new[]{"银行手续费","客户少付","另一笔汇款中","双方调整","多收待处理","其他"},"其他");var reason=Input("处理安排","differenceReason",multiline:true);
// The selected index maps directly into p.Parts to find the part id.
Commit=()=>s.Fulfillment.ExplainDifference(p.Id,p.Parts[part.SelectedIndex].Id,category.Text,reason.Text);
}}
