using System.Linq;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
/// <summary>
/// The order's communication items in one place: paste a message from a role and contact, open an
/// item to handle it, or read the timeline. Given an item id, that item opens as soon as the window
/// shows.
/// </summary>
public sealed class CommunicationCockpitForm:EditorForm
{
 public CommunicationCockpitForm(AppSession s,string order):this(s,order,null){}
 public CommunicationCockpitForm(AppSession s,string order,string? itemId):this(s,order,itemId,MessageRole.Customer,null,null){}
 public CommunicationCockpitForm(AppSession s,string order,string? itemId,MessageRole role,string? contact,string? shipment):base("沟通事项","粘贴对方原文后整理成逐项沟通事项；原文固定保存，逐项核对后才写入业务。")
 {
  string[] states={"已清楚","待处理","等待回复","已解决","已作废","已明确，待完成变更审核"};
  var next=FlowUi.Label("",10);next.Name="commNextItem";Field("下一项",next);
  var list=new ListBox{Name="commItems",Height=200,HorizontalScrollbar=true};Field("未完成的沟通事项",list);
  // The role list follows the MessageRole order, so the selected index is the role.
  var who=Choice("对方是","commRole",["客户","厂家 / 供应商","货代 / 物流","报关 / 专业人员","其他"]);who.SelectedIndex=(int)role;
  var person=Input("联系人 / 公司","commContact",contact??"");
  var text=Input("粘贴对方原文","commText","",true);
  var tools=new FlowLayoutPanel{AutoSize=true};Field("按需使用",tools);
  CommunicationItem[] shown=[];
  void Reload()
  {
   // Resolved and void items are finished; everything else stays listed, oldest first.
   shown=s.Communication.Items(order).Where(i=>i.Status is not (CommunicationStatus.Resolved or CommunicationStatus.Void)).ToArray();
   list.Items.Clear();list.Items.AddRange(shown.Select(i=>states[(int)i.Status]+" · "+(i.Candidate==null?"沟通事项":i.Candidate.Label+"："+i.Candidate.Value+" "+i.Candidate.Unit)).ToArray());
   var n=s.Communication.Next(order);next.Text=n.Conclusion+(n.OtherPending>0?"（另有 "+n.OtherPending+" 项）":"");
  }
  void Open(CommunicationItem item)
  {
   if(item.Candidate==null)throw new ArgumentException("这条沟通事项没有可核对的内容。");
   using var form=new CommunicationItemForm(s,s.Communication.Get(item.Id),item.Candidate);WorkspaceAdapter.ShowWorkspace(form,this);Reload();
  }
  FlowUi.Button(tools,"处理所选事项","commOpen",()=>{if(list.SelectedIndex<0)throw new ArgumentException("请先选择一项沟通事项。");Open(shown[list.SelectedIndex]);});
  FlowUi.Button(tools,"沟通时间线","commTimeline",()=>{using var form=new CommunicationTimelineForm(s,order);WorkspaceAdapter.ShowWorkspace(form,this);});
  list.DoubleClick+=(_,_)=>{if(list.SelectedIndex>=0)try{Open(shown[list.SelectedIndex]);}catch(Exception ex){ErrorLabel.Text=ex.Message;}};
  Reload();
  if(itemId!=null)Shown+=(_,_)=>{var index=Array.FindIndex(shown,i=>i.Id==itemId);if(index<0)return;list.SelectedIndex=index;try{Open(shown[index]);}catch(Exception ex){ErrorLabel.Text=ex.Message;}};
  // Saving with pasted text only organizes it and keeps the window open; with no text it closes.
  SaveButton.Text="整理原文";ContinueWithoutClosing=()=>
  {
   if(string.IsNullOrWhiteSpace(text.Text))return false;
   var added=s.Communication.Intake(order,(MessageRole)who.SelectedIndex,person.Text,text.Text,shipment);
   text.Clear();Reload();ErrorLabel.Text="✓ 已整理出 "+added.Length+" 项，请逐项核对。";return true;
  };
 }
}
