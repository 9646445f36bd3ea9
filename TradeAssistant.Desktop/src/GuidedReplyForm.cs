/*
 * Takes a message pasted from a counterpart, optionally as the answer to an earlier question set,
 * and sends it to the communication intake. It then walks the user through reviewing what was
 * extracted. The constructor builds the controls once and wires the parse button, the "paste
 * another" link and the details checkbox. Each change of state sets `composing` or
 * `currentMessage` and calls `Reload`, which rebuilds the items panel from the session's current
 * communication items. Quotation replies take their own path into solution capture or negotiation
 * feedback. A second form confirms which requested document is meant and records it before opening
 * the follow-up form.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class GuidedReplyForm : Form
{
    readonly AppSession s; readonly string order; readonly FlowLayoutPanel body = new(){Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new(12)};
    readonly ComboBox role=new(){DropDownStyle=ComboBoxStyle.DropDownList,Name="guidedReplyRole"}; readonly TextBox contact=new(){Name="guidedReplyContact",Width=280},text=new(){Name="guidedReplyText",Multiline=true,Width=520,Height=130,ScrollBars=ScrollBars.Vertical,MaxLength=16000};
    /// <summary>
    /// `currentMessage` is the first message id produced by the last parse. `waitingId` is the
    /// question set this reply answers. `composing` switches between the paste view and the review
    /// view.
    /// </summary>
    readonly Label heading=FlowUi.Label("",17),result=FlowUi.Label("",10); readonly Panel items=new(){AutoSize=true}; string? currentMessage,waitingId; bool composing=true; Button? parse; CheckBox? details; Label? contactLabel;
    public GuidedReplyForm(AppSession session,string id,MessageRole? sourceRole=null,string? sourceContact=null,string? questionSet=null)
    {
        s=session;order=id;waitingId=questionSet;Name="reply-"+(questionSet??"new-message");
        // `Single` throws unless exactly one question in the order has this id.
        var bound=questionSet==null?null:s.SmartAssist.Questions(order).Single(q=>q.Id==questionSet);
        // A bound question set overrides the caller's role and contact, so the reply is recorded
        // against the same counterpart that was asked.
        if(bound!=null){sourceRole=bound.Role;sourceContact=bound.Contact;}
        Text=bound==null?"粘贴一条新消息":"粘贴"+(bound.Contact.Length>0?bound.Contact:"对方")+"对这次询问的回复";Size=new(620,680);UiAppearance.ApplyWindow(this);
        Controls.Add(body);body.SizeChanged+=(_,_)=>ResizeContent();heading.Text=Text;body.Controls.Add(heading);body.Controls.Add(FlowUi.Label("先看软件找到了什么，再确认可以采用的内容。没有回答的问题继续记住。",10));
        role.Items.AddRange(new object[]{"客户","厂家 / 供应商","货代 / 物流","报关 / 专业人员","其他"});role.SelectedIndex=0;details=new CheckBox{Text="查看本步骤全部内容 ▾",AutoSize=true,Name="replyAll"};body.Controls.Add(details);
        body.Controls.Add(role);contactLabel=FlowUi.Label("联系人（与询问记录保持一致）",10);body.Controls.Add(contactLabel);body.Controls.Add(contact);body.Controls.Add(text);
        // Without a known source role the role and contact fields stay visible; otherwise they
        // appear only while details are checked.
        details.CheckedChanged+=(_,_)=>{role.Visible=contact.Visible=contactLabel.Visible=!sourceRole.HasValue||details.Checked;Reload();};
        // The role list is indexed by `(int)MessageRole`, and the parse handler casts the index
        // back. The item order must therefore match the enum values.
        role.Visible=contact.Visible=contactLabel.Visible=false;if(sourceRole is {} r){role.SelectedIndex=(int)r;contact.Text=sourceContact??"";}
        role.Visible=contact.Visible=contactLabel.Visible=!sourceRole.HasValue;role.Enabled=contact.Enabled=bound==null;
        // A bound question set supplies role, contact and shipment, so the editable fields are
        // ignored in that case.
        parse=FlowUi.Button(body,"帮我整理","guidedReplyParse",()=>{var produced=s.Communication.Intake(order,bound?.Role??(MessageRole)role.SelectedIndex,bound?.Contact??contact.Text,text.Text,bound?.ShipmentId,questionSet,false);
            // If intake produces nothing, the form closes with OK. Otherwise it switches to review
            // of the first produced message.
            currentMessage=produced.FirstOrDefault()?.MessageId;if(produced.Length==0){DialogResult=DialogResult.OK;Close();return;}composing=false;Reload();});
        WorkspaceStyle.Primary(parse);var another=new LinkLabel{Text="粘贴另一条回复",Name="replyAnother",AutoSize=true};another.LinkClicked+=(_,_)=>{composing=true;text.Clear();Reload();};body.Controls.Add(another);
        body.Controls.Add(result);body.Controls.Add(items);FlowUi.Button(body,"返回原任务","commNext",Close);
        // When a non-void item's analysis already answers this question set, the form reopens
        // straight into review instead of the paste box.
        if(bound!=null&&s.Communication.Items(order).Any(i=>i.Status is not CommunicationStatus.Void&&s.SmartAssist.Analysis(i.AnalysisId).Context.PreviousQuestions?.Id==bound.Id))composing=false;
        Reload();
    }
    void ResizeContent()
    {
        const int minimumWidth=200;
        // For example, a client width of 588 gives 556. The result never drops below 200.
        var width=Math.Max(minimumWidth,body.ClientSize.Width-32);
        text.Width=width;items.MaximumSize=new(width,0);
        foreach(var label in body.Controls.OfType<Label>())label.MaximumSize=new(width,0);
        foreach(var layout in items.Controls.OfType<FlowLayoutPanel>())
        {
            var layoutControl=(Control)layout;
            layoutControl.MaximumSize=new(width,0);
            // Labels nested in item panels get 12 less, with a floor of 180.
            foreach(var label in layoutControl.Controls.OfType<Label>())label.MaximumSize=new(Math.Max(180,width-12),0);
        }
    }
    void Reload()
    {
        // `Reload` also runs after child forms close, by which time this form may already be
        // disposed.
        if(IsDisposed||Disposing||body.IsDisposed)return;
        s.Communication.ReconcileReplies(order);
        // The controls are copied to an array first, because disposing a control removes it from
        // the collection being enumerated.
        foreach(Control c in items.Controls.Cast<Control>().ToArray())c.Dispose();
        // With a parsed message, only its items are shown. Otherwise the items shown are those
        // whose analysis answered `waitingId`; if both are null, no items are shown.
        var rows=s.Communication.Items(order).Where(i=>i.Status is not CommunicationStatus.Void).Where(i=>currentMessage==null?waitingId!=null&&s.SmartAssist.Analysis(i.AnalysisId).Context.PreviousQuestions?.Id==waitingId:i.MessageId==currentMessage).ToArray();
        heading.Text=composing?Text:"核对"+(contact.Text.Length>0?contact.Text:"对方")+"的回复";text.Visible=composing||details?.Checked==true;text.ReadOnly=!composing;parse!.Visible=composing;items.Visible=result.Visible=!composing;
        body.Controls.Find("replyAnother",false).Single().Visible=!composing;
        // On reopening into review, the box is refilled with the original text of the first item's
        // message.
        if(!composing&&rows.Length>0&&text.Text.Length==0)text.Text=s.SmartAssist.Message(rows[0].MessageId).Original;
        result.Text=rows.Length==0?"✓ 本次消息已记录，可以返回原任务继续。":$"我从回复里找到了 {rows.Length} 项，确认后再采用。";
        var feedback=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};items.Controls.Add(feedback);
        var messageId=currentMessage??rows.FirstOrDefault()?.MessageId;
        // This is looked up only in review mode. A non-null result routes the view to quotation
        // feedback.
        var quotation=!composing&&messageId!=null?s.Negotiation.QuotationReply(order,messageId):null;
        if(quotation!=null)
        {
            result.Text="已收到客户对报价单 "+quotation.DocumentNumber+" 的反馈。先核对客户选择；原报价和产品条件会自动带入。";
            foreach(var warning in quotation.Warnings)feedback.Controls.Add(FlowUi.Label("⚠ "+warning,10));
            WorkspaceStyle.Primary(FlowUi.Button(feedback,"核对客户对这版报价的反馈","replyQuotationFeedback",()=>{
                var context=s.Negotiation.QuotationReply(order,quotation.MessageId);
                // A reply with no solution yet is first sent to solution capture, and the view is
                // then rebuilt.
                if(context.Solution==null){
                    using var form=new SolutionCaptureForm(s,order,context.QuoteId,false);
                    WorkspaceAdapter.ShowWorkspace(form,this);
                    Reload();
                    return;
                }
                using var feedbackForm=new NegotiationFeedbackForm(s,context.Solution,context);
                // The documents route opens only when feedback was accepted and a current
                // negotiation exists; otherwise the view is refreshed.
                if(WorkspaceAdapter.ShowWorkspace(feedbackForm,this)==DialogResult.OK&&s.Negotiation.Current(order)!=null){
                    var workspace=WorkspaceAdapter.Find(this);
                    if(workspace==null)return;
                    workspace.OpenRoute("documents");
                }
                else Reload();
            }));
            // Without details, the quotation path ends here and skips the candidate list. It still
            // raises `ProgressChanged` and resizes, as the normal end does.
            if(!details!.Checked)
            {
                ProgressChanged?.Invoke(this,EventArgs.Empty);
                ResizeContent();
                return;
            }
        }
        // Only items that are temporary or at their deadline are ranked. Conflicts come first,
        // then the Price field. Of a conflicting item and a Price item, the conflicting one is
        // shown first.
        var ranked=rows.Where(i=>i.Temporary!=TemporaryMode.None||s.Communication.AtDeadline(i)).OrderByDescending(i=>i.Candidate.Conflict).ThenByDescending(i=>i.Candidate.Field=="Price").ToArray();
        if(!details!.Checked&&ranked.Length>1)feedback.Controls.Add(FlowUi.Label("先核对下面这一项；另外还有 "+(ranked.Length-1)+" 项会继续保留。",10));
        // With details every row is listed; otherwise only the top-ranked item is listed.
        foreach(var i in details.Checked?rows:ranked.Take(1))
        {
            var title=i.Candidate.Label.Replace("候选","").Replace("尚需解释的原文","需要核对的业务信息");
            feedback.Controls.Add(FlowUi.Label((i.Candidate.Conflict?"🔴 存在差异":i.Candidate.Certainty is CandidateCertainty.Possible or CandidateCertainty.Pending?"🟡 需核对":"✓ 已识别，待采用")+" · "+title+"："+i.Candidate.Value+" "+i.Candidate.Currency+" / "+i.Candidate.Unit,10));
            if(i.Candidate.Missing.Length>0)feedback.Controls.Add(FlowUi.Label("还需确认："+string.Join("、",i.Candidate.Missing),10));
            // An item that is neither temporary nor at its deadline gets a label but no buttons,
            // unless details are checked.
            if(i.Temporary==TemporaryMode.None&&!s.Communication.AtDeadline(i)&&!details.Checked)continue;
            FlowUi.Button(feedback,"核对并采用"+title,"guidedReplyItem-"+i.Id,()=>{
                // Confirmed items open the baseline hub. Unconfirmed document requests and other
                // candidates get their own review forms.
                Form review=i.Status!=CommunicationStatus.Confirmed?i.Candidate.Field=="DocumentRequest"?new GuidedDocumentRequestForm(s,i):new GuidedCandidateForm(s,i):new BaselineHubForm(s,i.OrderId);
                using(review)WorkspaceAdapter.ShowWorkspace(review,this);Reload();
            });
            // Deferral passes the item's `Version` and is offered only before the deadline and
            // while the item is unconfirmed.
            if(!s.Communication.AtDeadline(i)&&i.Status!=CommunicationStatus.Confirmed)FlowUi.Button(feedback,"暂时跳过，到需要时提醒","guidedReplyDefer-"+i.Id,()=>{s.Communication.Arrange(i.Id,i.Version,TemporaryMode.Deferred,"","",i.LatestNode,"用户稍后确认；原文保留");Reload();});
        }
        if(!composing&&waitingId!=null){
            var progress=s.Communication.Progress(order,waitingId);
            // These are questions whose to-do is still unanswered and that no shown row addresses.
            var remembered=progress.Request.Questions.Where(q=>progress.Unanswered.Any(t=>t.Id==q.TodoId)&&!rows.Any(r=>r.Candidate.QuestionId==q.Id)).ToArray();
            if(remembered.Length>0)feedback.Controls.Add(FlowUi.Label("🟡 尚未回答："+string.Join("、",remembered.Select(q=>q.Text))+"。已逐项记住，到需要时提醒；这轮回复已收到。",10));
            // Follow-up is offered only once a reply was received, nothing remains to review, and
            // questions are still unanswered.
            if(progress.Received&&progress.ToReview.Length==0&&progress.Unanswered.Length>0)FlowUi.Button(feedback,"准备补问未回答的问题","replyFollowUp",()=>{using var f=new ReplyFollowUpForm(s,order,waitingId!);WorkspaceAdapter.ShowWorkspace(f,this);Reload();});
        }
        ProgressChanged?.Invoke(this,EventArgs.Empty);
        ResizeContent();
    }
    public event EventHandler? ProgressChanged;
}
public sealed class GuidedDocumentRequestForm : EditorForm
{
    public GuidedDocumentRequestForm(AppSession s,CommunicationItem i):base("确认对方要的文件","先确认需要哪一种文件，再查已有资料或向对应方索取。记录要求不代表文件已经取得。")
    {
        Field("对方提出",FlowUi.Label(i.Candidate.Raw,10));
        var defs=s.Readiness.Definitions().Where(d=>d.Trigger=="requested").ToArray();
        var suggested=s.Readiness.SuggestDocument(i.Candidate.Value);
        // The suggested document is preselected when it is among the requested kinds, else the
        // first kind; `defs[0]` throws if there are none.
        var kind=Choice("具体是什么文件","guidedRequestKind",defs.Select(d=>d.Title).ToArray(),defs.FirstOrDefault(d=>d.Id==suggested)?.Title??defs[0].Title);
        var ack=new CheckBox{Name="guidedRequestConfirm",Text="我已确认对方需要上述文件；尚未确认取得",AutoSize=true};Field("确认要求",ack);
        SaveButton.Text="记住文件要求，继续补资料";
        ContinueWithoutClosing=()=>{
            if(!ack.Checked)throw new ArgumentException("请先核对具体文件类型；不明确时向对方追问。");
            // `kind.SelectedIndex` indexes `defs` because the choice list was built from `defs` in
            // the same order.
            var item=s.Readiness.FromCommunication(i.OrderId,i.Id,defs[kind.SelectedIndex].Id,true);
            using var f=new FutureResolveForm(s,item);WorkspaceAdapter.ShowWorkspace(f,this);DialogResult=DialogResult.OK;Close();return true;
        };
    }
}
