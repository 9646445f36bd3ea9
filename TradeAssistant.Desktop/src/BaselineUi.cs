/*
 * Windows for managing an order's agreed deal terms. The hub lists the current baseline, every
 * baseline version with its status, the order's revisions and the warnings on its documents. It
 * offers edit, confirm and cancel actions for drafts and open revisions. The hub rebuilds all of
 * its controls after each button action, so changes made in a child dialog show up at once. A
 * first baseline is drafted from an accepted quote picked in the source form. Listed impacts are
 * handled one at a time in the impact window, which hands off to the pricing screen, the document
 * screen or a continuation step.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class BaselineHubForm:Form
{
 readonly AppSession session;readonly string order;readonly FlowLayoutPanel body=new(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(18)};
 public BaselineHubForm(AppSession s,string id){session=s;order=id;
 Text="成交条件与订单变更";Size=new Size(1000,720);UiAppearance.ApplyWindow(this);Controls.Add(body);Reload();}
 /// <summary>
 /// Reload runs only after the action returns. If the action throws, the view is not rebuilt.
 /// </summary>
 void Action(Control p,string title,string name,Action action){FlowUi.Button(p,title,name,()=>{action();Reload();});}
 void Reload()
 {
  // The children are copied to an array first, because disposing a child removes it from the
  // collection being enumerated.
  foreach(Control c in body.Controls.Cast<Control>().ToArray())c.Dispose();body.Controls.Clear();
  var current=session.Baselines.Current(order);
  body.Controls.Add(FlowUi.Label("客户最终买什么、多少、多少钱、怎么包装、交付和付款",15));
  if(current==null)
  {
   // Only quotes that are accepted and not flagged for recheck qualify. The check for an empty
   // list means DealSourceForm always receives at least one quote.
   Action(body,"从客户已接受的报价开始","newDeal",()=>{var quotes=session.Pricing.Quotes(order).Where(q=>q.Status==QuoteStatus.ACCEPTED&&!q.NeedsRecheck).ToArray();if(quotes.Length==0)throw new InvalidOperationException("请先在报价页面将客户已接受的报价记录为“客户接受”。");using var f=new DealSourceForm(session,quotes);WorkspaceAdapter.ShowWorkspace(f,this);});
  }
  else
  {
   body.Controls.Add(FlowUi.Label($"当前成交条件 V{current.Data.Version} · {current.Data.Terms.Total} {current.Data.Terms.Currency}",10));
   // A revision is created only when the reason dialog returns OK. The typed text becomes the
   // revision's reason.
   Action(body,"客户要修改订单","newRevision",()=>{using var reason=new DealTextForm("订单变更","谁提出、为什么修改 / 确认依据","");if(WorkspaceAdapter.ShowWorkspace(reason,this)==DialogResult.OK)session.Baselines.CreateRevision(order,reason.Value);});
  }
  // Only the first impact is named here as the next task. The full list is shown in
  // ImpactCenterForm.
  var affected=session.Baselines.Impacts(order,true);if(affected.Length>0){body.Controls.Add(FlowUi.Label("现在先处理："+affected[0].Name,14));Action(body,"开始处理受影响内容","processImpacts",()=>{using var f=new ImpactCenterForm(session,order);WorkspaceAdapter.ShowWorkspace(f,this);});}
  foreach(var b in session.Baselines.List(order))
  {
   // Any status other than CURRENT, DRAFT or SUPERSEDED is labelled as cancelled.
   body.Controls.Add(FlowUi.Label($"成交条件 V{b.Data.Version} · {(b.Status==BaselineStatus.CURRENT?"当前有效":b.Status==BaselineStatus.DRAFT?"待确认":b.Status==BaselineStatus.SUPERSEDED?"历史保留":"已取消")} · {b.Data.Terms.Total} {b.Data.Terms.Currency}",10));
   // Non-draft versions get only a view button. Editing is offered only for drafts.
   if(b.Status!=BaselineStatus.DRAFT)Action(body,"查看成交条件","viewDeal-"+b.Data.Id,()=>{using var f=new DealConfirmForm(session,b);WorkspaceAdapter.ShowWorkspace(f,this);});
   else
   {
    var actions=new FlowLayoutPanel{AutoSize=true};body.Controls.Add(actions);
    // The index 0–2 picks both the button label and the section that DealTermsForm edits. Saving
    // does not change the draft in place. A new draft is created from the same source quote and
    // confirmation reference, and then the old draft is cancelled. If CreateDraft throws, the
    // cancel never runs and the old draft stays.
    foreach(var section in new[]{0,1,2})Action(actions,new[]{"产品与金额","包装与交付","付款与质量"}[section],"dealSection-"+section,()=>{using var edit=new DealTermsForm(session,b.Data.Terms,section);if(WorkspaceAdapter.ShowWorkspace(edit,this)==DialogResult.OK){session.Baselines.CreateDraft(b.Data.SourceQuoteId,edit.Result,b.Data.ConfirmationReference);session.Baselines.CancelDraft(b.Data.Id,"保存完善后的新草稿版本");}});
    Action(actions,"核对并确认成交","activateDeal",()=>{using var f=new DealConfirmForm(session,b);WorkspaceAdapter.ShowWorkspace(f,this);});
    Action(actions,"取消这份草稿","cancelDeal",()=>session.Baselines.CancelDraft(b.Data.Id,"用户取消草稿"));
   }
  }
  foreach(var r in session.Baselines.Revisions(order))
  {
   body.Controls.Add(FlowUi.Label("订单变更 · "+(r.Status==RevisionStatus.DRAFT?"草稿":r.Status==RevisionStatus.REVIEWING?"正在核对":r.Status==RevisionStatus.CONFIRMED?"已确认":"已取消")+" · "+r.Reason,10));
   if(r.Status is RevisionStatus.DRAFT or RevisionStatus.REVIEWING)
   {
    var actions=new FlowLayoutPanel{AutoSize=true};body.Controls.Add(actions);
    // Edits are saved against the EditVersion read when the list was last rebuilt, with the reason
    // unchanged.
    foreach(var section in new[]{0,1,2})Action(actions,new[]{"修改产品与金额","修改包装与交付","修改付款与质量"}[section],"revisionSection-"+section,()=>{using var edit=new DealTermsForm(session,r.ProposedChanges,section);if(WorkspaceAdapter.ShowWorkspace(edit,this)==DialogResult.OK)session.Baselines.SaveRevision(r.Id,r.EditVersion,edit.Result,r.Reason);});
    Action(actions,"查看影响并确认","reviewRevision",()=>{using var f=new RevisionConfirmForm(session,r);WorkspaceAdapter.ShowWorkspace(f,this);});
    Action(actions,"客户不改了","cancelRevision",()=>session.Baselines.CancelRevision(r.Id,r.EditVersion));
   }
  }
  // Warnings from every document of the order are appended last, each prefixed with the document
  // number.
  foreach(var d in session.Documents.List(order))foreach(var issue in session.Baselines.DocumentWarnings(d.Id))body.Controls.Add(FlowUi.Label(d.Number+"："+issue.Message,10));
 }
}

public sealed class DealSourceForm:EditorForm
{public DealSourceForm(AppSession s,QuoteView[] quotes):base("选择客户接受的报价","补充双方后来确认的内容后，才会正式确认成交。")
 {
  // The caller passes a non-empty array, so labels[0] is a valid default. Commit reads the
  // selected index at save time, so the chosen quote's own terms seed the draft.
  var labels=quotes.Select(a=>$"报价 V{a.Version.Version} / {a.Version.Customer.Total} {a.Version.Customer.Currency}").ToArray();var quote=Choice("来源报价","dealQuote",labels,labels[0]);var reason=Input("双方确认依据","dealReference","",multiline:true);
  Commit=()=>s.Baselines.CreateDraft(quotes[quote.SelectedIndex].Version.Id,s.Baselines.FromQuote(quotes[quote.SelectedIndex].Version.Id),reason.Text);
 }}

public sealed class ImpactCenterForm:Form
{public ImpactCenterForm(AppSession s,string order)
 {
  Text="逐项处理订单变更影响";Size=new Size(1000,700);UiAppearance.ApplyWindow(this);var body=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(18)};Controls.Add(body);
  foreach(var item in s.Baselines.Impacts(order,true))
  {
   body.Controls.Add(FlowUi.Label($"{item.Level} · {item.Name}",10));
   var actions=new FlowLayoutPanel{AutoSize=true};body.Controls.Add(actions);
   // Cost and quote impacts open pricing. PI, contract, CI and PL impacts open the document hub
   // for the current baseline's source quote. Any other target falls through to FlowUi.Continue.
   FlowUi.Button(actions,"打开相关内容","openImpact-"+item.Target,()=>{if(item.Target is "cost" or "quote"){using var f=new PricingHubForm(s,order);WorkspaceAdapter.ShowWorkspace(f,this);}else if(item.Target is "PI" or "contract" or "CI" or "PL"){using var f=new DocumentHubForm(s,s.Baselines.Current(order).Data.SourceQuoteId,false);WorkspaceAdapter.ShowWorkspace(f,this);}else FlowUi.Continue(this,s,order,false);});
   // The window closes after a single note is recorded. Because the hub opened it through its
   // Action wrapper, the hub then reloads with the remaining impacts.
   FlowUi.Button(actions,"记录检查结果","resolveImpact-"+item.Target,()=>{using var note=new DealTextForm("记录检查结果","处理结果、依据或后续安排（记录不代替流程完成）","");if(WorkspaceAdapter.ShowWorkspace(note,this)==DialogResult.OK){s.Baselines.ResolveImpact(item.Id,note.Value);Close();}});
  }
 }
}
