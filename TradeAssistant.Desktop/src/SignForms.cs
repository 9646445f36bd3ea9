/*
 * Editor dialogs for order and fulfillment actions. Each constructor builds its controls with
 * EditorForm helpers and assigns Commit, a closure that reads those controls only when it runs and
 * calls one session service. The attachment viewer instead writes a copy of the chosen file to
 * disk.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class SkipNodeForm : EditorForm {
    public SkipNodeForm(AppSession s,FlowNode node):base("本订单不适用","请说明跳过原因。操作人和时间会保留在历史中。"){var reason=Input("为什么不适用","reason",multiline:true);Commit=()=>s.Orders.Skip(node.OrderId,node.Definition.NodeId,node.Revision,reason.Text);}
}
public sealed class OrderStateForm : EditorForm {
    /// <summary>
    /// Labels are built in enum order, so the selected index maps straight back into values.
    /// </summary>
    public OrderStateForm(AppSession s,BusinessOrder order):base("业务状态","本阶段只管理基础状态，不执行取消结算或异常影响分析。"){var values=Enum.GetValues<OrderStatus>();var state=Choice("状态","status",values.Select(FlowLabels.Status).ToArray(),FlowLabels.Status(order.Status));var reason=Input("变更原因","reason",multiline:true);Commit=()=>s.Orders.ChangeStatus(order.Id,values[state.SelectedIndex],reason.Text);}
}

public sealed class DueDateForm : EditorForm {
    public DueDateForm(AppSession s,PaymentPlan p):base("查看分期 / 修改明确日期","日期未勾选表示未知，不会自动推算。付款比例或条件变化请走订单变更。"){
        var part=Choice("分期","duePart",p.Parts.Select(x=>$"{x.Name} / {x.Percent}% / {x.Amount} {p.Currency}").ToArray(),p.Parts[0].Name+" / "+p.Parts[0].Percent+"% / "+p.Parts[0].Amount+" "+p.Currency);
        var date=DateInput("到期日","dueDate",p.Parts[0].DueDate);
        var terms=Input("触发条件","dueTrigger",p.Parts[0].Trigger,true,false);terms.ReadOnly=true;
        // When the part changes, the date box is ticked only if that part has a known due date,
        // and the read-only trigger text follows the part.
        part.SelectedIndexChanged+=(_,_)=>{date.Checked=p.Parts[part.SelectedIndex].DueDate.HasValue;if(date.Checked)date.Value=p.Parts[part.SelectedIndex].DueDate!.Value.ToDateTime(TimeOnly.MinValue);terms.Text=p.Parts[part.SelectedIndex].Trigger;};
        var reason=Input("日期确认依据","dueReason");
        // Only the selected part's due date is sent, together with the stated basis.
        Commit=()=>s.Fulfillment.SetDueDate(p.Id,p.Parts[part.SelectedIndex].Id,DateValue(date),reason.Text);
    }
}
public sealed class AllocatePaymentForm : EditorForm {
    public AllocatePaymentForm(AppSession s,string order,Transfer transfer):base("承接已到账款项到新成交计划","原收付款不改写；当前款项只能分配一次，不会重复计入。"){
        var source=s.Fulfillment.Plans(order).Single(p=>p.Id==transfer.PlanId);
        // Candidates are plans on the current baseline with the same direction and counterparty as
        // the plan the transfer came from.
        var candidates=s.Fulfillment.Plans(order).Where(p=>p.BaselineId==s.Baselines.Current(order)?.Data.Id&&p.Direction==source.Direction&&p.Counterparty==source.Counterparty).ToArray();
        if(candidates.Length==0)throw new InvalidOperationException("请先建立当前成交版本的应收或应付计划。");
        // Each candidate plan's parts are flattened into plan/part pairs, so one choice index
        // picks both the plan and the part.
        var pairs=candidates.SelectMany(p=>p.Parts.Select(x=>(Plan:p,Part:x))).ToArray();
        var choose=Choice("承接到哪笔款","allocationPart",pairs.Select(x=>x.Plan.Counterparty+" / "+x.Part.Name).ToArray(),pairs[0].Plan.Counterparty+" / "+pairs[0].Part.Name);
        var rate=Input("实际币种到新计划币种汇率","allocationRate","1",false,false);
        var date=DateInput("汇率日期","allocationDate",null);var sourceRate=Input("汇率来源","allocationSource",multiline:false);
        var reason=Input("双方确认 / 对账依据","allocationReason",multiline:true);
        // A rate is built only when the currencies differ, and then the rate date is required. For
        // example, a USD transfer into a CNY plan needs both; a same-currency transfer passes
        // null.
        Commit=()=>{var selected=pairs[choose.SelectedIndex];s.Fulfillment.AllocateTransfer(transfer.Id,selected.Plan.Id,selected.Part.Id,
            transfer.Currency==selected.Plan.Currency?null:new ExchangeRate(transfer.Currency,selected.Plan.Currency,FulfillmentText.Number(rate.Text),DateValue(date)??throw new ArgumentException("请填汇率日期。"),sourceRate.Text,true),reason.Text);};
    }
}
public sealed class PurchaseCostForm : EditorForm {
    public PurchaseCostForm(AppSession s,SupplyTask task):base("记录供应商采购价变化","仅更新内部采购成本；同币种已确认调整会保存应付计划新版本；原金额和实付历史保留。") {
        // The existing cost is shown with invariant culture, or left empty when unknown.
        var price=Input(task.PurchaseUnits==null?"采购单价（每基础单位）":"采购单价（原采购基数保持）","purchaseCost",task.UnitCost?.ToString(System.Globalization.CultureInfo.InvariantCulture)??"",false,false);
        var currency=Choice("币种","purchaseCurrency",s.Pricing.Catalog().Currencies.Select(c=>c.Code).ToArray(),task.Currency);
        // Index 1 is the confirmed option and becomes the confirmed flag at commit, so the option
        // order matters.
        var confirmed=Choice("确认程度","purchaseConfirmed",["预估","已确认"],task.CostConfirmed?"已确认":"预估");
        var reason=Input("依据","purchaseReason",multiline:true);
        Commit=()=>s.Fulfillment.UpdatePurchaseCost(task.Id,FulfillmentText.Number(price.Text),currency.Text,reason.Text,confirmed.SelectedIndex==1);
    }
}
public sealed class FulfillmentAttachmentForm : EditorForm {
    public FulfillmentAttachmentForm(AppSession s,string[] ids):base("查看履约附件","读取时校验文件Hash。可导出到您选择的位置。"){
        if(ids.Length==0)throw new InvalidOperationException("该记录没有附件。");
        // Every attachment is read once when the form is built.
        var files=ids.Select(s.Masters.ReadAttachment).ToArray();
        var choose=Choice("附件","fulfillmentAttachment",files.Select((f,i)=>$"{i+1}. {f.Name}").ToArray(),"1. "+files[0].Name);
        SaveButton.Text="导出附件副本";
        Commit=()=>{var f=files[choose.SelectedIndex];using var dialog=new SaveFileDialog{FileName=f.Name};
            // The file is written only when the dialog returns OK; otherwise nothing is saved.
            if(WorkspaceAdapter.ShowWorkspace(dialog,this)==DialogResult.OK)File.WriteAllBytes(dialog.FileName,f.Data);};
    }
}
