/*
 * Records which products from one quotation the customer chose this time, and in what quantities.
 * The constructor reads the quotation, the order and the order's pricing workspace once. It builds
 * one checkbox-and-quantity row for each product in the quotation's internal input. On save, only
 * the checked rows go to the negotiation service, together with the order and pricing revisions
 * read at open time.
 */
using System.Globalization;using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class CustomerQuotationScopeForm:EditorForm{public CustomerQuotationScopeForm(AppSession s,string order,string quoteId,string initialEvidence=""):base("客户这次要哪些产品、多少？","按客户回复勾选并调整数量。不选的产品仍保留历史；保存后先重新核价，不会直接成交。"){KeepSingleQuestion();var q=s.Pricing.Get(quoteId);var current=s.Orders.Get(order);var pricing=s.Pricing.Workspace(order);var panel=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};Field("客户选择",panel);var values=new List<(string Item,CheckBox Chosen,TextBox Quantity)>();
 // Every row starts checked and prefilled with the product's input quantity, and unchecking a row
 // disables its quantity box. Single throws if the quotation result has no line for the item, or
 // more than one.
 foreach(var p in q.Version.Internal.Input.Products){var row=new FlowLayoutPanel{AutoSize=true,MaximumSize=new Size(650,0)};var chosen=new CheckBox{Name="customerScope-"+p.ItemId,Text=p.Name,AutoSize=true,Checked=true};var quantity=new TextBox{Name="customerScopeQuantity-"+p.ItemId,Text=p.InputQuantity?.ToString(CultureInfo.InvariantCulture)??"",Width=90};var line=q.Version.Internal.Result.Lines.Single(x=>x.ItemId==p.ItemId);row.Controls.Add(chosen);row.Controls.Add(quantity);row.Controls.Add(FlowUi.Label(p.InputUnit+" · 原报价单价 "+line.UnitPrice+" "+q.Version.Customer.Currency+" / "+line.Unit,10));chosen.CheckedChanged+=(_,_)=>quantity.Enabled=chosen.Checked;panel.Controls.Add(row);values.Add((p.ItemId,chosen,quantity));}
 // Unchecked products are left out of the submitted array entirely rather than sent with a zero
 // quantity. The revisions passed here are the ones captured when the form opened, not values
 // reread at save time.
 var source=Input("客户这次如何确认","customerScopeEvidence",initialEvidence,true,false);var agree=new CheckBox{Name="customerScopeConfirmed",Text="已核对客户本次选择；厂家适用价格仍需按新数量复核",AutoSize=true};Field("确认",agree);SaveButton.Text="保存客户选择，继续重新核价";Commit=()=>s.Negotiation.ReviseCustomerScope(order,quoteId,current.Revision,pricing.Revision,values.Where(x=>x.Chosen.Checked).Select(x=>new CustomerScopeLine(x.Item,NegotiationUi.Number(x.Quantity.Text))).ToArray(),source.Text,agree.Checked);}}
