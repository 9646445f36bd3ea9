/*
 * Dialogs for guided workflow steps, plus the `ResolutionCard` record: recording a quotation as
 * sent, setting a quote expiry date, and confirming a provisional quantity. Each builds its fields
 * from `AppSession` data and assigns `Commit` a closure that validates input and saves.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
/// <summary>
/// The recipient box is prefilled with the order's customer snapshot name, or empty when there is
/// none.
/// </summary>
public sealed class GuidedQuoteSentForm:EditorForm{public GuidedQuoteSentForm(AppSession s,string document):base("记录报价已发送","只记录实际已发送行为，不会替你发送。后续按问题分别跟踪回复。"){TextBox recipient=Input("发给哪位客户","guidedQuoteRecipient",s.Orders.Get(s.Documents.Get(document).OrderId).CustomerSnapshot?.Name??"",false,false);Commit=()=>new GuidedWorkflowCoordinator(s).RecordQuotationSent(document,recipient.Text);SaveButton.Text="记录已发送，等待回复";}}
public sealed class GuidedQuoteValidityForm:EditorForm{
 public GuidedQuoteValidityForm(AppSession s,string order):base("这次报价有效到哪一天？","由你明确本次对客户的报价期限。只更新当前草稿，核算后保存新版本；不改变厂家报价期限和旧文件。"){
  // The draft is read once here, so saving uses the revision seen when the form opened.
  KeepSingleQuestion();var draft=s.Pricing.Workspace(order);var expiry=DateInput("本次报价有效至","quoteValidityDate",null);
  SaveButton.Text="保存期限，返回核算";
  // A missing date or one before today is rejected; today itself passes.
  Commit=()=>{var d=DateValue(expiry);if(d==null||d<DateOnly.FromDateTime(DateTime.Today))throw new ArgumentException("请明确选择今天或以后的有效日期。");s.Pricing.SaveDraft(order,draft.Revision,draft.Input with{ValidUntil=d});};
 }
}
public sealed class GuidedQuoteQuantityForm:EditorForm{
 public GuidedQuoteQuantityForm(AppSession s,string order):base("本次报价按多少测算？","仅确定这版报价的测算数量，不确认客户采购量。报价备注保留暂定说明，成交前继续核实。"){
  var selected=s.Pricing.Workspace(order).Input.SelectedItemIds;
  // A null selection lists every order item.
  Field("当前报价数量",FlowUi.Label(string.Join("\n",s.Orders.Get(order).Items.Where(i=>selected==null||selected.Contains(i.Id)).Select(i=>$"{i.Name}：{i.Quantity} {i.Unit}")),10));
  var agree=new CheckBox{AutoSize=true,Name="guidedQuantityAssumption",Text="我确认本版暂按以上数量报价，尚未代表客户接受"};Field("报价用途",agree);
  SaveButton.Text="保留暂定说明，返回核算";
  // The workspace is re-read at commit time, unlike the validity form.
  Commit=()=>{if(!agree.Checked)throw new ArgumentException("请明确本次报价用途。");var draft=s.Pricing.Workspace(order);s.Pricing.SaveDraft(order,draft.Revision,draft.Input with{ProposedQuantity=true});};
 }
}
public sealed record ResolutionCard(string Field,string Title,string Why,string Known,string Question,MessageRole Role,string LatestNode,bool Blocking=false,string Route="needs",string[] QuestionFields=null,string[] ItemIds=null);
