namespace TradeAssistant.Desktop;
using System.Windows.Forms; using TradeAssistant.Core;
public sealed class WorkspaceAssistantForm:Form {
 public WorkspaceAssistantForm(AppSession s,string order,string task,string explanation,Action paste,Action<QuestionSet> reply,Action todos,Action help){
  // Every label added through line is capped at 260 pixels wide, so long text wraps inside the
  // single column instead of widening the window.
  Text="业务助手"; UiAppearance.ApplyWindow(this); FlowLayoutPanel body=new(){Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(10)}; Controls.Add(body); void line(string text){Label item=FlowUi.Label(text,10);item.MaximumSize=new(260,0);body.Controls.Add(item);}
  // Both labels start hidden and are added directly after their toggle buttons, so each appears
  // just beneath the button that shows and hides it.
  Label why=FlowUi.Label(explanation,10); why.MaximumSize=new(260,0);why.Visible=false; Label choice=FlowUi.Label("先按当前问题选择；不确定时可以先记住，关键确认仍需可靠依据。",10); choice.MaximumSize=new(260,0);choice.Visible=false;
  line("需要帮助？"); FlowUi.Button(body,"＋ 粘贴消息","assistantPaste",paste); FlowUi.Button(body,"？ 看不懂这一项","assistantExplain",()=>why.Visible=!why.Visible); body.Controls.Add(why);
  FlowUi.Button(body,"✦ 不知道怎么选","assistantChoose",()=>choice.Visible=!choice.Visible); body.Controls.Add(choice);
  IReadOnlyList<GuidedTodo> todosValue=s.Orders.Todos(order); GuidedTodo[] current=todosValue.Where(t=>t.Status==TodoStatus.Now).ToArray();
  if(current.Length!=0){line("● 需要我处理（"+current.Length+"）");line(current[0].Title);FlowUi.Button(body,"继续当前待办","assistantTodos",todos);}
  // A question set is kept only while a reply is still awaited or received replies have items left
  // to review.
  QuestionSet[] questions=s.SmartAssist.Questions(order).Where(q=>{ReplyProgress p=s.Communication.Progress(order,q.Id);return p.Waiting||p.ToReview.Length!=0;}).ToArray(); if(questions.Length!=0)line("询问与回复");
  // At most four sets are shown. The contact name falls back to a role label when blank, and the
  // sent date is the first ten characters of Utc.
  foreach(QuestionSet q in questions.Take(4)){string who=string.IsNullOrWhiteSpace(q.Contact)?q.Role switch{MessageRole.Customer=>"客户",MessageRole.Supplier=>"厂家",MessageRole.Logistics=>"货代",_=>"对方"}:q.Contact;bool received=s.Communication.Progress(order,q.Id).Received;line((received?"● 已收到":"◷ 等")+who+(received?"的回复":" · 已记录发送 "+q.Utc[..10]));var progress=s.Communication.Progress(order,q.Id);line(received?"还有 "+progress.ToReview.Length+" 项回复待核对。":"已询问 "+progress.Unanswered.Length+" 项；原询问保留在详情中。");FlowUi.Button(body,received?"继续核对"+who+"的回复":who+"回复了","assistantReply-"+q.Id,()=>reply(q));}
  int later=todosValue.Count(t=>t.Status==TodoStatus.Later);
  if(later>0)line("🟡 已记住 "+later+" 项后续确认；到需要时提醒。");
  // Only the two urgent categories count here; the heading shows the full count, but at most three
  // items are listed.
  FutureView[] future=s.Readiness.Views(order).Where(v=>v.Category is "现在必须处理" or "建议现在准备").ToArray(); if(future.Length!=0){line("🟡 提前准备（"+future.Length+"）");foreach(FutureView v in future.Take(3))line(v.Category+"："+v.Requirement.Definition.Title);}
  LinkLabel more=new(){Text="查看全部待办 / 等待",AutoSize=true,Name="assistantAllTasks"};more.LinkClicked+=(_,_)=>todos();body.Controls.Add(more); LinkLabel help_=new(){Text="帮助与已知限制",AutoSize=true};help_.LinkClicked+=(_,_)=>help();body.Controls.Add(help_);
 }
}
