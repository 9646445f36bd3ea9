/*
 * Shows one communication item with a candidate value taken from it, lets the user reuse an
 * earlier handling, open the screen the value belongs to, and pick a next step. The step runs when
 * Commit is called. Some steps open another workspace and return, and file evidence updates the
 * item in place. The rest write a confirm, resolve or void against the item's version.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;

public sealed class CommunicationItemForm:EditorForm
{
 public CommunicationItemForm(AppSession s,CommunicationItem i,AssistCandidate c):base("沟通事项","原文已固定保存，可直接处理，也可交给 Claude 或 Codex 协助。")
 {var prior=Choice("以前处理过时可复用","communicationPriorChoice",new[]{"本次新建"}.Concat(i.Options.Select(o=>o.Source+" | "+o.Value+" | "+o.Kind)).ToArray(),"本次新建");var note=Input("使用、复核或改写依据","communicationNote","",true);
   var options=i.Options;
   prior.SelectedIndexChanged+=(_,_)=>{if(prior.SelectedIndex>0)note.Text=options[prior.SelectedIndex-1].Source+"；仍需核对本次适用："+options[prior.SelectedIndex-1].Note;};
   var originalHistory=s.SmartAssist.Message(i.MessageId);
   var open=new FlowLayoutPanel{AutoSize=true};
   Field("所在位置",open);
   // Bank opens the company account, HS or tax opens customs only when the message has a shipment,
   // price or amount opens pricing, and anything else opens the order overview.
   FlowUi.Button(open,c.Field=="Bank"?"打开公司收款账户":(c.Field=="HS"||c.Field=="Tax")&&originalHistory.ShipmentId!=null?"打开当前发货的报关资料":c.Field=="Price"||c.Field=="Amount"?"打开当前价格修改":"打开这笔订单内容","openCommunicationSource",()=>
   {
    var message=s.SmartAssist.Message(i.MessageId);
    Form form=c.Field=="Bank"?new EnterpriseForm(s,false):(c.Field=="HS"||c.Field=="Tax")&&message.ShipmentId!=null?new CustomsHubForm(s,message.ShipmentId):c.Field=="Price"||c.Field=="Amount"?new PricingHubForm(s,i.OrderId):new OrderOverviewForm(s,i.OrderId);
    using(form)WorkspaceAdapter.ShowWorkspace(form,this);
   });
   // Recognized candidates default to confirming the value and others to checking the table;
   // Commit dispatches on these positions, so reordering the list changes which action runs.
   var action=Choice("尚需处理","communicationAction",["写回复","确认填入","核对当前表格","核对价格报价","核对样品库存","本事项已解决","本事项作废"],c.Certainty==CandidateCertainty.Recognized?"确认填入":"核对当前表格");
   var evidence=new List<string>();
   var value=Input("确认值","communicationValue",$"{c.Value}");
   var unit=Input("单位","communicationUnit",$"{c.Unit}");
   var currency=Input("币种","communicationCurrency",$"{c.Currency}");
   var products=s.Orders.Get(i.OrderId).Items;
   var matched=products.FirstOrDefault(x=>x.Id==c.ItemId);
   var product=Choice("对应产品","communicationProduct",new[]{"不指定产品"}.Concat(products.Select(x=>x.Name+" / "+x.Id)).ToArray(),matched==null?"不指定产品":matched.Name+" / "+matched.Id);
   if(c.Field is "Bank"or"HS"or"Tax")
   {
    var future=new FlowLayoutPanel{AutoSize=true};
    Actions.Controls.Add(future);
    FlowUi.Button(future,"现在报不出，先记录后续要求","recordPreparationForLater",()=>
    {
     var suggestion=s.Readiness.SuggestDocument(c.Value);
     var next=s.Readiness.FromCommunication(i.OrderId,i.Id,suggestion, true);
     using var resolve=new FutureResolveForm(s,next);
     WorkspaceAdapter.ShowWorkspace(resolve,this);
    });
   }
   Commit=()=>
   {
    // Indexes 0, 2, 3 and 4 return early, so only 1, 5 and 6 write a final state.
    if(action.SelectedIndex==0){using var reply=new CommunicationReplyForm(s,i);WorkspaceAdapter.ShowWorkspace(reply,this);return;}
    if(action.SelectedIndex==2)
    {
     using var temporary=new CommunicationTemporaryForm(s,i);
     if(WorkspaceAdapter.ShowWorkspace(temporary,this)==DialogResult.OK)
      Close();
     return;
    }
    if(action.SelectedIndex==3){using var hub=new BaselineHubForm(s,i.OrderId);WorkspaceAdapter.ShowWorkspace(hub,this);return;}
    if(action.SelectedIndex==4)
    {
     using var dialog=new OpenFileDialog{Multiselect=true,Title="选择实际报告 / 文件"};
     if(WorkspaceAdapter.ShowWorkspace(dialog,this)==DialogResult.OK)
     {
      // evidence keeps earlier imports, so a second import links the first files again together
      // with the new ones.
      evidence.AddRange(dialog.FileNames.Select(s.Masters.ImportAttachment));
      // Reassigning the captured item keeps its Version current for a later confirm, resolve or
      // void in this same form.
      i=s.Communication.LinkEvidence(i.Id,i.Version,evidence.ToArray(),note.Text);
      ErrorLabel.Text="✓ 已保存文件证据，请核对后选择确认本事项已解决。";
     }
     return;
    }
    if(action.SelectedIndex==1)s.Communication.Confirm(i.Id,i.Version,new(value.Text,unit.Text,currency.Text,note.Text,product.SelectedIndex==0?null:products[product.SelectedIndex-1].Id,true));
    if(action.SelectedIndex==5)s.Communication.Resolve(i.Id,i.Version,note.Text);
    if(action.SelectedIndex==6)s.Communication.Void(i.Id,i.Version,note.Text);
   };
  }
}
