/*
 * Records the customer's response to one solution version, or hands off to the acceptance or
 * scope-selection dialogs. The status choice lists eight feedback states and then two appended
 * options for full acceptance and partial selection. Comparing the selected index with
 * states.Length decides which path runs. For the two appended options, ContinueWithoutClosing
 * finds the matching quotation and opens the nested dialog. Commit writes a feedback record only
 * when acceptance did not complete.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;

/// <summary>客户真实反馈只记录事实；接受行为始终停留在可编辑成交核实工作区。</summary>
public sealed class NegotiationFeedbackForm:EditorForm{
 public NegotiationFeedbackForm(AppSession s,SolutionVersion v,QuotationReplyContext? reply=null):base("上拓 · 客户这次怎么说","未成交原因可以不填。目标价只用于内部测算；接受必须另行核对成交条件。"){
  // The order here must match the label order in the status choice below, because Commit maps the
  // selected index straight into this array.
  var states=new[]{NegotiationStatus.Feedback,NegotiationStatus.Negotiating,NegotiationStatus.Sent,NegotiationStatus.Rejected,NegotiationStatus.Paused,NegotiationStatus.WaitingCustomer,NegotiationStatus.Expired,NegotiationStatus.Abandoned};
  var state=Choice("当前状态","negotiationStatus",new[]{"客户反馈","谈判中","已发送","未接受","暂停","等待客户回复","失效","放弃"},"客户反馈");var note=Input("客户反馈 / 未成交原因（可选）","negotiationNote","",true,false);var evidence=Input("沟通或人工记录依据","negotiationEvidence","",true,false);
  var price=Input("客户目标价（按下方单位，可选，仅测算）","negotiationTarget","",false,false);var item=Choice("目标价对应产品","negotiationItem",v.Pricing.Products.Select(p=>p.Name).ToArray(),v.Pricing.Products.First().Name);
  var basisText=Input("目标价按什么计价","negotiationBasis","",false,false);basisText.ReadOnly=true;
  // Uses the product's sales pricing basis from its precision profile when one exists, and
  // otherwise falls back to the quote unit per 1. For example, with no profile and quote unit
  // "pcs" the field shows "每 1 pcs". SingleOrDefault throws if two profiles share an item id.
  void ShowBasis(){var p=v.Pricing.Products[item.SelectedIndex];var b=v.Pricing.Precision?.Profiles.SingleOrDefault(x=>x.ItemId==p.ItemId)?.Roles.Sales??new PricingBasis(p.QuoteUnit,1m);basisText.Text=$"每 {b.Per} {b.Unit}";}
  item.SelectedIndexChanged+=(_,__)=>ShowBasis();ShowBasis();
  var currency=Input("目标价币种","negotiationCurrency",v.Pricing.Currency,false,false);var result=Input("内部目标价测算","negotiationResult","",true,false);result.ReadOnly=true;var actions=new FlowLayoutPanel{AutoSize=true};Field("测算",actions);FlowUi.Button(actions,"查看目标价下的利润","negotiationSimulate",()=>{var l=s.Negotiation.Target(v.OrderId,v.Id,v.Version,NegotiationUi.Number(price.Text),currency.Text,v.Pricing.Products[item.SelectedIndex].ItemId);result.Text=$"当前报价总额：{l.CurrentRevenue}\r\n目标报价总额：{l.TargetRevenue}\r\n精确计算的预计成本：{l.ExactCost}\r\n预计利润：{l.Profit} {l.Currency}\r\n{string.Join("\r\n",l.Warnings)}";});
  // These are added after the eight states, so index 8 means full acceptance and index 9 means
  // partial selection. Neither index has an entry in states.
  state.Items.Add("客户接受本版全部产品");state.Items.Add("客户只选部分产品 / 调整数量");
  // A reply tied to a different order, solution or version throws before any field is filled.
  // Otherwise the reply's original text and evidence prefill the note and evidence fields.
  if(reply is not null){if(reply.OrderId!=v.OrderId||reply.Solution?.Id!=v.Id||reply.Solution.Version!=v.Version)throw new ArgumentException("客户回复与当前报价方案不一致，请重新打开这次回复。");note.Text=reply.Original;evidence.Text=reply.Evidence;UseExistingValue(evidence);Field("客户回复的报价",FlowUi.Label(reply.DocumentNumber+" · "+v.Terms.Total+" "+v.Terms.Currency,10));foreach(var q in reply.Warnings)Field("需要留意",FlowUi.Label("⚠ "+q,10));}
  bool accepted=false;
  // Target-price fields are hidden for both acceptance options, since no feedback with a target
  // price is recorded on those paths.
  void Refresh(){var accepts=state.SelectedIndex>=states.Length;foreach(var c in new Control[]{price,item,basisText,currency,result,actions})SetFieldVisible(c,!accepts);SaveButton.Text=state.SelectedIndex==states.Length+1?"核对客户选择的产品和数量":accepts?"核对产品和最终成交条件":"保存客户反馈";}
  state.SelectedIndexChanged+=(_,__)=>Refresh();Refresh();
  ContinueWithoutClosing=()=>{
  // Returning false for the eight ordinary states lets the normal save run.
  if(state.SelectedIndex<states.Length)return false;
  // LastOrDefault picks the last matching quotation in the order the service returns. When a reply
  // is present, only the reply's own quote can match.
  var quotation=s.Negotiation.Quotes(v.OrderId).LastOrDefault(l=>l.SolutionId==v.Id&&l.SolutionVersion==v.Version&&(reply is null||l.QuoteId==reply.QuoteId))??throw new ArgumentException("请先关联客户实际收到的报价版本。");
  if(state.SelectedIndex==states.Length+1){
   using var ordinary=new CustomerQuotationScopeForm(s,v.OrderId,quotation.QuoteId,evidence.Text);
   if(WorkspaceAdapter.ShowWorkspace(ordinary,this)==System.Windows.Forms.DialogResult.OK)WorkspaceAdapter.Find(this)?.OpenRoute("pricing");
   // The scope path returns true whatever the scope dialog's result was; pricing is opened only
   // after an OK.
   return true;
  }
  using var f=new SolutionAcceptanceForm(s,v,quotation.QuoteId,evidence.Text);
  // The result is false only after the acceptance dialog was confirmed. Commit then runs with
  // accepted set and skips recording feedback.
  accepted=WorkspaceAdapter.ShowWorkspace(f,this)==System.Windows.Forms.DialogResult.OK;return !accepted;
  };
  // A blank target price is sent as null.
  Commit=()=>{if(!accepted)s.Negotiation.Record(v.OrderId,v.Id,v.Version,states[state.SelectedIndex],note.Text,evidence.Text,reply?.MessageId,string.IsNullOrWhiteSpace(price.Text)?null:NegotiationUi.Number(price.Text),currency.Text,v.Pricing.Products[item.SelectedIndex].ItemId);};

 }
}
