/*
 * Prepares and edits the options of a generated trade document. ForNewDocument seeds today's date
 * and, for contracts, binds the options to the order's current deal baseline, inheriting transport
 * from a matching commercial invoice. ForEditing adds missing contract details to older bound
 * contracts. The form then edits texts, transport, confirmations and the bank account, and returns
 * a copy in Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
/// <summary>
/// Only PurchaseContract and Contract are bound; other types, and orders with no current baseline,
/// keep just the date. A quote that is not the baseline's source is rejected. Transport is
/// inherited only from a reviewed or final CI with confirmed transport whose TRADE.TERM equals, for
/// example, "FOB Ningbo, Incoterms® 2020".
/// </summary>
public sealed class DocumentOptionsForm:EditorForm{public DocumentOptions Result{get;private set;}public static DocumentOptions ForNewDocument(AppSession s,string quoteId,DocumentType type){var options=new DocumentOptions{Date=DateOnly.FromDateTime(DateTime.Today)};bool bounded=type is DocumentType.PurchaseContract or DocumentType.Contract;if(!bounded)return options;var orderId=s.Pricing.Get(quoteId).Version.OrderId;var baseline=s.Baselines.Current(orderId);if(baseline is null)return options;if(baseline.Data.SourceQuoteId!=quoteId)throw new InvalidOperationException("这份报价不是当前成交来源，请返回当前成交方案准备文件。");if(type==DocumentType.Contract)options=options with{Contract=new ContractDetails()};var terms=baseline.Data.Terms;var trade=terms.TradeTerm+" "+terms.NamedPlace+", Incoterms® 2020";var inherited=s.Documents.List(orderId).FirstOrDefault(d=>d.Type==DocumentType.CI&&d.State is DocumentState.REVIEWED or DocumentState.FINAL&&d.Options.TransportConfirmed&&d.Snapshot.Fields.GetValueOrDefault("TRADE.TERM")==trade);if(inherited is not null)options=options with{Transport=inherited.Options.Transport,TransportConfirmed=true};return s.Documents.BindBaseline(options,baseline.Data.Id);}
/// <summary>
/// A baseline-bound contract without contract details gets empty details and is rebound; any other
/// record's options are returned as they are.
/// </summary>
public static DocumentOptions ForEditing(AppSession s,DocumentRecord d)=>d.Type==DocumentType.Contract&&d.Options.BaselineId!=null&&d.Options.Contract==null?s.Documents.BindBaseline(d.Options with{Contract=new()},d.Options.BaselineId):d.Options;
 public DocumentOptionsForm(AppSession s,DocumentOptions options,bool quotation=false):base("确认文件内容","异常或危险货物确认只表示你看到了选项，不会自动生成申报结论或清关意见。并非所有出口业务都需要同一套中性文件。")
 {
     var date=DateInput("文件日期","docDate",options.Date);var packing=Input("包装","docPacking",options.Packing,true);var delivery=Input(DocumentPresentation.DeliveryLabel(quotation),"docDelivery",options.Delivery,true);var payment=Input("付款条件","docPayment",options.Payment,true);var notes=Input("备注","docNotes",options.Notes,true);
     var mode=Choice("运输方式","docMode",new[]{"海运","空运","陆运"},options.Transport);
     var confirm=new CheckBox{Text="我已核对 Incoterms、运输方式与尺寸重量",AutoSize=true,Checked=options.TransportConfirmed};
     var english=new CheckBox{Text="我知道槽位可能按用户资料填写；正式文件以扣留并核对的产品、买方和卖方资料为准",AutoSize=true,Checked=options.EnglishConfirmed};
     Field("英文内容",english);Field("运输确认",confirm);
     // Only enabled approved accounts are listed, after a 不选择 entry. A saved BankId that is no
     // longer listed shows as 不选择.
     var banks=s.Banks.ListApproved().Where(b=>b.Enabled).ToArray();var chosen=banks.FirstOrDefault(b=>b.Id==options.BankId);var bank=Choice("收款账户 / BANK ACCOUNT","bank",new[]{"不选择"}.Concat(banks.Select(b=>b.Beneficiary+" / "+b.Currency+" / "+b.AccountNumber)).ToArray(),chosen is null?"不选择":chosen.Beneficiary+" / "+chosen.Currency+" / "+chosen.AccountNumber);
      // An index of 0 or below clears BankId; otherwise the index minus one maps into banks. The
      // with expression keeps the other options, such as BaselineId and Contract.
      Commit=()=>{Result=options with{Date=DateValue(date),Packing=packing.Text,Delivery=delivery.Text,Payment=payment.Text,Notes=notes.Text,Transport=mode.Text,TransportConfirmed=confirm.Checked,EnglishConfirmed=english.Checked,BankId=bank.SelectedIndex<=0?null:banks[bank.SelectedIndex-1].Id};};
 }
}
/// <summary>Caption of the delivery field: a quotation states the lead time, other documents the agreed delivery terms.</summary>
static class DocumentPresentation{internal static string DeliveryLabel(bool quotation)=>quotation?"交货期":"交货条件";}
