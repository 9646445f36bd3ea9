/*
 * Lets the user paste a message from a trade partner and tag who sent it, the contact, the channel
 * and an optional shipment, then sends it to session.SmartAssist.Organize and keeps the result in
 * CurrentAnalysis. Reload writes the stored message back into the inputs and rebuilds the
 * candidate list, summary and details from the analysis and its recorded decisions. Follow-up
 * buttons go through Require, which refuses to act once the inputs differ from the analysed
 * message. Every button is wired by Add, so any exception ends up as text in the error label.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class SmartAssistForm:Form
{
 /// <summary>
 /// Indices of this array are cast straight to MessageRole and back in Reload, so its order must
 /// match that enum's values.
 /// </summary>
 public readonly static string[] Roles=["客户","厂家 / 供应商","货代 / 物流","报关 / 清关","其他"];
 private readonly AppSession session;private readonly string order;private readonly ComboBox role=new(){Name="assistRole",DropDownStyle=ComboBoxStyle.DropDownList};
 private readonly TextBox contact=new(){Name="assistContact"},channel=new(){Name="assistChannel",Text="粘贴沟通"};
 private readonly TextBox original=new(){Name="assistOriginal",Multiline=true,ScrollBars=ScrollBars.Vertical,Height=110,MaxLength=16000,Dock=DockStyle.Fill};
 private readonly ListBox candidates=new(){Name="assistCandidates",Dock=DockStyle.Fill};
 private readonly TextBox summary=new(){Name="assistSummary",Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill};
 private readonly TextBox details=new(){Name="assistDetails",Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Height=120,Dock=DockStyle.Top,Visible=false};
 private readonly Label error=new(){Name="assistError",AutoSize=true};
 /// <summary>
 /// ships keeps the order's shipments in the same sequence as the combo items after the placeholder
 /// at index 0, so combo index i maps to ships[i-1].
 /// </summary>
 private readonly ComboBox shipment=new(){Name="assistShipment",DropDownStyle=ComboBoxStyle.DropDownList};private readonly ShipmentRecord[] ships;
 public AssistAnalysis? CurrentAnalysis{get;private set;}
 /// <summary>
 /// When analysisId is given, the constructor loads that analysis and throws if it belongs to a
 /// different order than orderId.
 /// </summary>
 public SmartAssistForm(AppSession s,string orderId,string? analysisId=null)
 {session=s;order=orderId;Text="看不懂对方说什么？";Width=980;Height=740;MinimumSize=new(740,560);UiAppearance.ApplyWindow(this);
 // Six rows: source fields, pasted text, actions, summary, candidates with details, next-step
 // buttons; row 1 is the only percentage row, so it takes the spare height.
 var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Padding=new(16)};root.RowStyles.Add(new(SizeType.AutoSize));root.RowStyles.Add(new(SizeType.Percent,115));root.RowStyles.Add(new(SizeType.AutoSize));root.RowStyles.Add(new(SizeType.Absolute,48));root.RowStyles.Add(new(SizeType.Absolute,52));root.RowStyles.Add(new(SizeType.AutoSize));Controls.Add(root);
 var top=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill};root.Controls.Add(top);
 role.Items.AddRange(Roles);role.SelectedIndex=0;top.Controls.Add(FlowUi.Label("谁发来的",10));top.Controls.Add(role);
 top.Controls.Add(FlowUi.Label("联系人",10));top.Controls.Add(contact);
 top.Controls.Add(FlowUi.Label("渠道",10));top.Controls.Add(channel);
 ships=[.. s.Shipments.List(order)];shipment.Items.Add("不关联某批货");shipment.Items.AddRange([.. ships.Select(x=>x.Number)]);shipment.SelectedIndex=0;
 top.Controls.Add(shipment);
 root.Controls.Add(original,0,1);
 var actions=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill};root.Controls.Add(actions,0,2);
 // The new analysis replaces CurrentAnalysis, and Reload then refreshes every control from the
 // message stored with it.
 Add(actions,"帮我整理","assistOrganize",()=>{CurrentAnalysis=s.SmartAssist.Organize(order,(MessageRole)role.SelectedIndex,contact.Text,channel.Text,null,original.Text,shipment.SelectedIndex==0?null:ships[shipment.SelectedIndex-1].Id,null,"TERM-1.0",true);Reload();});
 Add(actions,"记录上一轮询问","assistAsk",()=>{using var f=new AssistQuestionsForm(s,order,(MessageRole)role.SelectedIndex,contact.Text,shipment.SelectedIndex==0?null:ships[shipment.SelectedIndex-1].Id);WorkspaceAdapter.ShowWorkspace(f,this);});
 // Only messages tagged as supplier pass. An order with exactly one item opens SupplierPriceForm
 // for that item with the original text. Zero or several items open SimplePricingForm instead.
 Add(actions,"厂家计价 / 重量候选","assistSupplierPricing",()=>{var a=Require();var m=s.SmartAssist.Message(a.MessageId);if(m.Role!=MessageRole.Supplier)throw new ArgumentException("请选择厂家来源，不将客户销售价格写为采购价。");var item=s.Orders.Get(order).Items;if(item.Length!=1){using var f=new SimplePricingForm(s,order,null);WorkspaceAdapter.ShowWorkspace(f,this);return;}using var p=new SupplierPriceForm(s,order,item[0].Id,m.Original,m.Id,null,null);WorkspaceAdapter.ShowWorkspace(p,this);});
 // Nothing changes unless an analysis was picked in the history dialog before it closed.
 Add(actions,"沟通历史","assistHistory",()=>{using var f=new AssistHistoryForm(s,order);WorkspaceAdapter.ShowWorkspace(f,this);if(f.AnalysisId!=null){CurrentAnalysis=s.SmartAssist.Analysis(f.AnalysisId);original.Text=s.SmartAssist.Message(CurrentAnalysis.MessageId).Original;Reload();}});
 root.Controls.Add(summary,0,3);root.Controls.Add(new Panel{Dock=DockStyle.Fill,Controls={candidates,details}},0,4);
 var next=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill};root.Controls.Add(next,0,5);
 // PrepareNext runs before the decision dialog opens. Reload afterwards picks up any decisions
 // recorded there.
 Add(next,"帮我准备下一步","assistNext",()=>{var a=Require();s.SmartAssist.PrepareNext(a.Id);using var f=new AssistDecisionForm(s,a,Selected());WorkspaceAdapter.ShowWorkspace(f,this);Reload();});
 Add(next,"原文 / 术语 / 依据","assistExpand",()=>{Require();details.Visible=!details.Visible;});
 // Goes through Selected and therefore Require, so copying also fails once the inputs were edited.
 Add(next,"复制追问参考","assistCopy",()=>Clipboard.SetText(Selected().Question));next.Controls.Add(error);
 if(analysisId!=null){CurrentAnalysis=s.SmartAssist.Analysis(analysisId);if(CurrentAnalysis.Context.Order.Id!=order)throw new ArgumentException("沟通记录不属于当前业务。");original.Text=s.SmartAssist.Message(CurrentAnalysis.MessageId).Original;Reload();}}
 /// <summary>
 /// error is cleared before each action, so it only ever shows the latest failure.
 /// </summary>
 private Button Add(Control parent,string text,string name,Action action){var b=new Button{Text=text,Name=name,AutoSize=true};parent.Controls.Add(b);b.Click+=(_,_)=>{try{error.Text="";action();}catch(Exception ex){error.Text=ex.Message;}};return b;}
 /// <summary>
 /// All five source values, including the shipment mapped through ships, must equal the stored
 /// message. Otherwise candidates could be handled against text they were not derived from.
 /// </summary>
 private AssistAnalysis Require(){var a=CurrentAnalysis??throw new ArgumentException("先粘贴原文，点击帮我整理。");var m=session.SmartAssist.Message(a.MessageId);if(original.Text!=m.Original||role.SelectedIndex!=(int)m.Role||contact.Text!=m.Contact||channel.Text!=m.Channel||(shipment.SelectedIndex==0?null:ships[shipment.SelectedIndex-1].Id)!=m.ShipmentId)throw new ArgumentException("原文或来源已编辑，请先重新点击帮我整理，再处理候选。");return a;}
 /// <summary>
 /// With no row selected, SelectedIndex is -1 and ElementAtOrDefault yields null, which turns into
 /// the prompt exception.
 /// </summary>
 private AssistCandidate Selected()=>Require().Candidates.ElementAtOrDefault(candidates.SelectedIndex)??throw new ArgumentException("请选择要继续处理的一项。");
 /// <summary>
 /// A shipment no longer in ships gives FindIndex -1, so +1 falls back to the placeholder. An
 /// accepted decision's value, unit and currency replace the candidate's own. SingleOrDefault
 /// throws if one candidate has two decisions.
 /// </summary>
 private void Reload(){var a=CurrentAnalysis??throw new ArgumentException("尚未整理原文。");var m=session.SmartAssist.Message(a.MessageId);role.SelectedIndex=(int)m.Role;contact.Text=m.Contact;channel.Text=m.Channel;original.Text=m.Original;shipment.SelectedIndex=m.ShipmentId==null?0:Array.FindIndex(ships,x=>x.Id==m.ShipmentId)+1;var decisions=session.SmartAssist.Decisions(a.Id);candidates.Items.Clear();foreach(var c in a.Candidates){var d=decisions.SingleOrDefault(x=>x.CandidateId==c.Id);candidates.Items.Add($"{Certainty(c,d)} · {c.Label}：{(d?.Accepted==true?d.Value:c.Value)} {(d?.Accepted==true?d.Unit:c.Unit)} {(d?.Accepted==true?d.Currency:c.Currency)}");}if(candidates.Items.Count>0)candidates.SelectedIndex=0;
 // Accepted decisions come first, then recognised, non-conflicting, undecided candidates, with at
 // most three items in total.
 var known=string.Join("；",decisions.Where(d=>d.Accepted).Select(d=>"✓ "+a.Candidates.Single(c=>c.Id==d.CandidateId).Label+"："+d.Value+" "+d.Unit).Concat(a.Candidates.Where(c=>c.Certainty==CandidateCertainty.Recognized&&!c.Conflict&&!decisions.Any(d=>d.CandidateId==c.Id)).Select(c=>c.Label+"："+c.Value+"（待用户确认）")).Take(3));
 // Undecided candidates that are only possible, unverified or in conflict, again capped at three.
 var unknown=string.Join("；",a.Candidates.Where(c=>!decisions.Any(d=>d.CandidateId==c.Id)&&(c.Certainty!=CandidateCertainty.Recognized||c.Conflict)).Take(3).Select(c=>Certainty(c)+" · "+c.Label));
 // Each section falls back to a fixed sentence when its list is empty; the topic line is limited
 // to 70 characters.
 summary.Text="对方大概意思：涉及"+Short(string.Join("、",a.Candidates.Select(c=>c.Label).Distinct()),70)+"。\r\n已经比较明确："+(known.Length==0?"尚无可直接确认的完整信息。":Short(known))+"\r\n需要确认："+(unknown.Length==0?"使用前仍需核对适用对象。":Short(unknown))+"\r\n需要注意："+Short(a.Warnings.Length==0?"不会自动修改交易条件。":string.Join("；",a.Warnings))+"\r\n建议下一步：选择一项，核对缺少的信息或复制问题询问对方。";
 // Lists, one per line, the original text, warnings, engine and terminology versions, terms with
 // their sources, and the known context entries and history.
 details.Text="原文事实（仅证明对方这样表达）\r\n"+session.SmartAssist.Message(a.MessageId).Original+
  "\r\n需要注意："+string.Join("\r\n",a.Warnings)+"\r\n解析版本："+a.EngineVersion+" / "+a.TerminologyVersion+
  "\r\n"+string.Join("\r\n",a.Terms.Select(t=>$"{t.Chinese}（{t.English}，{t.Abbreviation}） · {t.Explanation} · {t.SourceType} · {t.SourceReference} · {t.VerifiedDate}"))+
  "\r\n上下文参考\r\n"+string.Join("\r\n",a.Context.Known.Select(x=>x.Key+"："+x.Value))+"\r\n"+string.Join("\r\n",a.Context.History);
 }
 /// <summary>
 /// For a 150-character value with max 100, this returns the first 100 characters followed by the
 /// expand hint.
 /// </summary>
 internal static string Short(string value,int max=100)=>value.Length<=max?value:value[..max]+"…（详情可展开）";
 /// <summary>
 /// Without a decision, a conflict adds a red prefix to the candidate's certainty. With a decision,
 /// an accepted one shows the decision's certainty and a rejected one shows the rejected label.
 /// </summary>
 public static string Certainty(AssistCandidate c,CandidateDecision? d=null)=>d==null?(c.Conflict?"🔴 冲突 / 高风险 · "+StateLabel(c.Certainty):StateLabel(c.Certainty)):(d.Accepted?StateLabel(d.Certainty):"已拒绝");
 /// <summary>
 /// Any certainty not listed falls through to the unverified label.
 /// </summary>
 private static string StateLabel(CandidateCertainty certainty)=>certainty switch{CandidateCertainty.OriginalFact=>"原文事实（对方原话）",CandidateCertainty.Recognized=>"明确识别 · 尚待用户确认",CandidateCertainty.Possible=>"🟡 可能 / 预估",CandidateCertainty.UserConfirmed=>"✓ 用户确认",CandidateCertainty.ProfessionalConfirmed=>"✓ 专业确认",CandidateCertainty.OfficialVerified=>"✓ 官方核验",_=>"⚠ 待确认 / 未核实"};
}
