/*
 * Two WinForms dialogs. The first lists the session's lookup sources, shows the selected entry's
 * purpose, URL, verification date and note, and opens that URL through the shell. The second
 * records a supplier proposal for one order item, using a supplier picker, an origin choice and
 * model, specification, material and notes inputs. When a supplier message id is given, it
 * prefills those inputs from the parsed message and shows a summary, with the detail fields hidden
 * behind a checkbox. On save it builds evidence for each non-empty field, saves an offer through
 * `s.Matching` and exposes the result as `Saved`.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.Drawing;using System.Linq;using System.Windows.Forms;using TradeAssistant.Core;
namespace TradeAssistant.Desktop
{public sealed class GuidedSourceLookupForm:Form
{public GuidedSourceLookupForm(AppSession s)
{Text="选择查询来源";Size=new Size(700,480);UiAppearance.ApplyWindow(this);
FlowLayoutPanel panel=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(16)};
Controls.Add(panel);panel.Controls.Add(FlowUi.Label("查询入口仅帮助查资料，不代表软件已确认具体要求。回来后仍需记录查询结果、日期和依据。",10));
SourceEntry[] sources=s.Sources.List();ComboBox pick=new ComboBox{Width=550,DropDownStyle=ComboBoxStyle.DropDownList,Name="guidedSource"};
pick.Items.AddRange(sources.Select(x=>x.Institution).ToArray());panel.Controls.Add(pick);Label detail=FlowUi.Label("",10);detail.MaximumSize=new Size(590,0);panel.Controls.Add(detail);
// Combo items were added in the same order as `sources`, so `SelectedIndex` maps straight onto the
// array. A null `VerifiedDate` shows "尚未核验".
pick.SelectedIndexChanged+=(_,_)=>{SourceEntry source=sources[pick.SelectedIndex];detail.Text=$"{source.Purpose}\n{source.Url}\n入口核验：{source.VerifiedDate?.ToString()??"尚未核验"}\n{source.Note}";};
// The handler is already attached, so this selection fills `detail` right away. With no sources,
// nothing is selected and `detail` stays empty.
if(sources.Length>0)pick.SelectedIndex=0;
// `UseShellExecute` lets the operating system open the URL with its default handler. The guard
// skips the call when nothing is selected.
FlowUi.Button(panel,"打开所选查询入口","guidedSourceOpen",()=>{if(pick.SelectedIndex>=0)Process.Start(new ProcessStartInfo(sources[pick.SelectedIndex].Url){UseShellExecute=true});});
FlowUi.Button(panel,"返回当前问题","guidedSourceBack",Close);}
}public sealed class GuidedSupplyPlanForm:EditorForm
{public SupplyProposal? Saved{get;private set;}
public GuidedSupplyPlanForm(AppSession s,string order,string item,string? supplierId=null,string? attachmentId=null,string? messageId=null):base("记录已经知道的厂家资料","只记下现实中已经知道的内容。没有得到客户接受的方案继续保持待确认。")
{ComboBox supplier=new ComboBox{Name="guidedSupplier",DropDownStyle=ComboBoxStyle.DropDownList,DisplayMember="Name"};Field("向哪家厂家询问",supplier);
// Rebuilds the list from enabled suppliers only. It selects the one whose Id equals `id`, or else
// the first; with an empty list nothing is selected, and `Commit` later rejects that.
void Load(string? id=null){supplier.Items.Clear();supplier.Items.AddRange(s.Masters.Search("supplier","").Where(x=>x.Enabled).ToArray());
if(supplier.Items.Count>0)supplier.SelectedItem=supplier.Items.Cast<MasterRecord>().FirstOrDefault(x=>x.Id==id)??supplier.Items[0];}
// An explicit `supplierId` wins. Otherwise the supplier last stored in session state for this
// order and item is reselected.
Load(supplierId??s.ReadState($"sourcing-supplier:{order}:{item}"));
LinkLabel create=new LinkLabel{AutoSize=true,Text="记录一家新厂家"};Field("还没有厂家？",create);
// After a new supplier is saved, the list is reloaded and that supplier is selected by its Id.
create.LinkClicked+=(_,_)=>{using MasterEditForm form=new MasterEditForm(s,"supplier",null);if(WorkspaceAdapter.ShowWorkspace(form,this)==DialogResult.OK)Load(form.Saved?.Id);};
ComboBox origin=Choice("这个方案来自哪里","guidedPlanOrigin",new[]{"我方推荐，等待双方确认","厂家标准方案，等待客户决定","厂家替代方案，等待客户决定","厂家按客户要求提供"},"我方推荐，等待双方确认");
TextBox model=Input("产品型号（未知可留空）","guidedPlanModel","",false,false),
specification=Input("规格 / 材质（未知可留空）","guidedPlanSpecification","",false,false),
material=Input("材质（未知可留空）","guidedPlanMaterial","",false,false),
evidence=Input("补充说明（可空）","guidedPlanEvidence","",true,false);UseExistingValue(evidence);
// Returns a value only when this message yields exactly one distinct candidate for the field. The
// candidate must target this item, or no item when the order has a single item. Two differing
// values give "".
string SourcingValue(string field)=>s.Communication.Items(order).Where(c=>c.MessageId==messageId&&c.Candidate.Field==field&&(c.Candidate.ItemId==item||(c.Candidate.ItemId==null&&s.Orders.Get(order).Items.Length==1)))
.Select(c=>c.Candidate.Value).Distinct().ToArray() is{Length:1} values?values[0]:"";
if(messageId!=null){Name=$"SupplyReply:{messageId}:mapping-v2";var m=s.SmartAssist.Message(messageId);
if(m.OrderId!=order||m.Role!=MessageRole.Supplier)throw new ArgumentException("这条消息不是当前业务的厂家资料。");
// The specification falls back to a communication candidate only when the parser found none.
var facts=SupplierProductFacts.Parse(m.Original);model.Text=facts.Model;specification.Text=facts.Specification.Length>0?facts.Specification:SourcingValue("Specification");material.Text=facts.Material;
// Index 1 is the supplier-standard option, awaiting the customer's decision.
origin.SelectedIndex=1;var candidate=PricingExperienceEngine.ParseSupplier(m.Original);
// Only non-empty facts appear in the summary, but the model always gets a line, either ✓ or ○. A
// PCS price basis is shown as 根/件.
Label preview=FlowUi.Label($"我从{m.Contact}回复里整理到：\r\n"+
string.Join("\r\n",new[]{facts.Length.Length>0?"✓ 长度："+facts.Length:null,facts.Material.Length>0?"✓ 材质："+facts.Material:null,facts.Head.Length>0?"✓ 杆头："+facts.Head:null,
candidate.Price is decimal p?$"✓ 厂家价格：{p} {candidate.Currency??"币种待确认"}/{(candidate.Basis?.Unit=="PCS"?"根/件":candidate.Basis?.Unit)}":null,
facts.Model.Length>0?"✓ 型号："+facts.Model:"○ 型号：厂家未提供"}.Where(x=>x!=null)),10);preview.Name="guidedPlanReplyPreview";Field("整理结果（请核对）",preview);
// Column 1 holds the input controls. All of them except the summary are hidden until the checkbox
// below is ticked.
Control[] details=Fields.Controls.Cast<Control>().Where(c=>Fields.GetColumn(c)==1&&c!=preview).ToArray();
foreach(Control c in details)SetFieldVisible(c,false);
CheckBox expand=new CheckBox{Text="有一项不对 / 查看本步骤全部内容",Name="guidedPlanAll",AutoSize=true};Field("",expand);
expand.CheckedChanged+=(_,_)=>{foreach(Control c in details)SetFieldVisible(c,expand.Checked);};
ContinueWithoutClosing=()=>false;Field("厂家原话",FlowUi.Label(m.Original,10));}
Field("保存后",FlowUi.Label("先保留此方案，再向厂家确认价格、数量条件和包装。可以重复建立2～3个不同方案，分别比较；不自动评选最佳方案。",10));
SaveButton.Text=messageId==null?"保存厂家资料，继续":"确认并继续";Commit=()=>
{MasterRecord selected=supplier.SelectedItem as MasterRecord??throw new ArgumentException("请先选择或记录一家厂家。");
// Reuses the current requirement snapshot, or first saves one built from existing candidates.
RequirementSnapshot r=s.Matching.Current(order,item)??s.Matching.SaveRequirement(order,item,s.Matching.ExistingCandidates(order,item),"从已有询盘整理需求候选，未确认内容保持待确认");
// One provenance text is shared by every evidence entry below.
string origText=$"{origin.Text}；{ManualEntrySource.Record(s)}；{evidence.Text}"+(attachmentId==null?"":$"；厂家原件：{attachmentId}");Dictionary<string,RequirementEvidence[]> fields=new();
if(messageId!=null)
{var m=s.SmartAssist.Message(messageId);origText+=$"；来源类型：厂家回复；来源对象：{m.Contact}；消息：{m.Id}；记录时间：{m.Utc}；解析：SA-1.4；用户核对/修改，原文保持";}
// Blank inputs add no entry. Each entry is marked as message-derived whenever a message id was
// given.
if(!string.IsNullOrWhiteSpace(model.Text))fields["Model"]=new[]{new RequirementEvidence(model.Text,"",origText,RequirementSourceKind.Manual,messageId!=null,messageId,attachmentId)};
if(!string.IsNullOrWhiteSpace(specification.Text))fields["Specifications"]=new[]{new RequirementEvidence(specification.Text,"",origText,RequirementSourceKind.Manual,messageId!=null,messageId,attachmentId)};
if(!string.IsNullOrWhiteSpace(material.Text))fields["Material"]=new[]{new RequirementEvidence(material.Text,"",origText,RequirementSourceKind.Manual,messageId!=null,messageId,attachmentId)};
// `Saved` is assigned only after `SaveOffer` returns. A thrown exception leaves it unchanged.
Saved=s.Matching.SaveOffer(new SupplyProposal("",0,order,item,selected.Id,r.Id,fields,null,null,"",[],[],[],origText,"",""));}
;}
}
}
