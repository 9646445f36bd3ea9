/*
 * Windows Forms editors for order follow-up work: resolving a pending professional requirement
 * with source, date, state, evidence and files; turning a customer document-request message into a
 * requirement; and recording a purchase invoice against a purchase contract and optional shipment,
 * plus a list that opens those invoices. Each editor builds its fields in the constructor and sets
 * Commit to a closure that reads the controls and calls AppSession services. Several choice lists
 * put a placeholder at index 0, so a selected index i maps to element i-1 of the backing array.
 */
using System.Diagnostics;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class FutureResolveForm:EditorForm{public FutureResolveForm(AppSession s,FutureRequirement r):base("上拓外贸业务助手 · "+r.Definition.Title,"专业事项确认需来源和核验日期；预估值不会自动成为确认。"){
Name="Future:"+r.Id;
// Single throws unless exactly one readiness view for the order carries this requirement id.
Field("当前已有",FlowUi.Label(s.Readiness.Views(r.OrderId).Single(v=>v.Requirement.Id==r.Id).Existing,10));
// Who is matched against the order's responsibility ids; with no match a generic label for a
// relevant professional is shown.
Field("为什么 / 找谁",FlowUi.Label(r.Definition.Why+"\n"+(s.Orders.Guidance(r.OrderId).Responsibilities.FirstOrDefault(x=>x.Id==r.Definition.Who)?.Name??"相关专业人员"),10));
Field("最晚节点",FlowUi.Label(s.Orders.Nodes(r.OrderId).Single(n=>n.Definition.NodeId==r.Definition.LatestNode).Definition.Name,10));
var ask=new FlowLayoutPanel{AutoSize=true};Field("询问参考",ask);FlowUi.Button(ask,"复制中文询问","futureAsk",()=>Clipboard.SetText(s.Readiness.Question(r,false)));FlowUi.Button(ask,"复制英文询问","futureAskEn",()=>Clipboard.SetText(s.Readiness.Question(r,true)));
// The requirement's recorded source version is appended in case the current list lacks it;
// DistinctBy on (Id, Version) drops it when the list already has it.
var sources=s.Sources.List().Concat(r.SourceId==null||r.SourceVersion is null?[]:new[]{s.Sources.Get(r.SourceId,r.SourceVersion!.Value)}).DistinctBy(x=>(x.Id,x.Version)).ToArray();
var source=Choice("官方/专业来源","source",new[]{"未核验"}.Concat(sources.Select(x=>x.Institution+" · "+x.Purpose)).ToArray(),"未核验");
// FindIndex gives -1 when the recorded source is absent, so +1 falls back to the unverified entry
// at index 0.
if(r.SourceId!=null)source.SelectedIndex=Array.FindIndex(sources,x=>x.Id==r.SourceId&&x.Version==r.SourceVersion)+1;
FlowUi.Button(ask,"打开所选查询入口","futureSource",()=>{if(source.SelectedIndex>0)Process.Start(new ProcessStartInfo(sources[source.SelectedIndex-1].Url){UseShellExecute=true});});
// Only the TAX_ARCHIVE definition gets the retention years appended.
Field("来源/适用范围",FlowUi.Label(r.Definition.SourceReference+" · "+r.Definition.Scope+(r.Definition.Id=="TAX_ARCHIVE"?"；备案留存规则参考："+s.Readiness.Retention().Years+"年（除另有规定外）":""),10));
var date=DateInput("核验日期","verified",r.VerifiedDate);
// The option order must follow FutureState, since the state is used as an index here and the
// selected index is cast back on save.
var status=Choice("当前情况","state",["待确认","预估/临时值","已确认","冲突/高风险","当前不适用","正在等回复"],(new[]{"待确认","预估/临时值","已确认","冲突/高风险","当前不适用","正在等回复"})[(int)r.State]);
// Previews are cut to at most 80 characters; a 200-character message shows its first 80.
var messages=s.SmartAssist.Messages(r.OrderId).ToArray();var reply=Choice("关联对方回复（可选）","futureReply",new[]{"暂不关联"}.Concat(messages.Select(m=>m.Contact+"："+m.Original[..Math.Min(m.Original.Length,80)])).ToArray(),"暂不关联");
var evidence=Input("确认依据 / 不适用原因","evidence",r.Evidence,true);var files=r.Attachments.ToList();var fileNames=FlowUi.Label("已关联原件："+string.Join("、",files.Select(f=>f.Name)),10);Field("文件证据",fileNames);
// The file is imported, wrapped as contract evidence and held in the local list; nothing is saved
// until Commit runs.
FlowUi.Button(ask,"上传/关联文件","futureAttachment",()=>{using var d=new OpenFileDialog();if(WorkspaceAdapter.ShowWorkspace(d,this)==DialogResult.OK){files.Add(s.Contracts.Evidence(s.Masters.ImportAttachment(d.FileName)));fileNames.Text="已关联原件："+string.Join("、",files.Select(f=>f.Name));}});
SaveButton.Text="保存并返回原事项";Commit=()=>{var src=source.SelectedIndex>0?sources[source.SelectedIndex-1]:null;
// The requirement returned by LinkReply replaces r, so Confirm gets its version rather than the
// one the form opened with.
if(reply.SelectedIndex>0)r=s.Readiness.LinkReply(r.OrderId,r.Id,r.Version,messages[reply.SelectedIndex-1].Id);
// An unchecked date picker stores no verification date.
s.Readiness.Confirm(r.OrderId,r.Id,r.Version,(FutureState)status.SelectedIndex,evidence.Text,[..files],src?.Id,src?.Version,date.Checked?DateOnly.FromDateTime(date.Value):null);};
}}
public sealed class FutureMessageForm:EditorForm{public FutureMessageForm(AppSession s,string order):base("确认客户文件要求","这里只确认要求，不代表文件已取得。"){
// Only items whose candidate field is DocumentRequest are offered; with none, pick has no
// selection and Commit throws.
var items=s.Communication.Items(order).Where(i=>i.Candidate.Field=="DocumentRequest").ToArray();
var pick=Choice("消息事项","message",items.Select(i=>i.Candidate.Value+" · "+i.Id).ToArray(),items.FirstOrDefault()?.Candidate.Value+" · "+items.FirstOrDefault()?.Id);
var defs=s.Readiness.Definitions().Where(d=>d.Trigger=="requested").ToArray();var kind=Choice("对应文件","kind",defs.Select(d=>d.Title).ToArray(),defs[0].Title);
Commit=()=>{if(pick.SelectedIndex<0)throw new InvalidOperationException("请先在沟通助手粘贴客户消息。");
s.Readiness.FromCommunication(order,items[pick.SelectedIndex].Id,defs[kind.SelectedIndex].Id,true);};
}}
public sealed class FutureInvoiceForm:EditorForm{public FutureInvoiceForm(AppSession s,string order,ProcurementInvoice? old=null):base("上拓外贸业务助手 · 保存采购票据","保存关联与原件，不执行税务申报。"){
// When editing, the old contract is reselected by purchase id; if it is gone the index is -1 and
// Commit rejects the save.
var p=s.Contracts.Purchases(order).ToArray();var contract=Choice("对应采购合同","purchase",p.Select(x=>x.Supplier.Name+" · "+x.Id).ToArray(),p.FirstOrDefault()?.Supplier.Name+" · "+p.FirstOrDefault()?.Id);if(old!=null)contract.SelectedIndex=Array.FindIndex(p,x=>x.Id==old.PurchaseId);
var shipments=s.Shipments.List(order);var shipment=Choice("对应批次（可稍后关联）","invoiceShipment",new[]{"暂不关联"}.Concat(shipments.Select(x=>x.Number)).ToArray(),"暂不关联");if(old?.ShipmentId!=null)shipment.SelectedIndex=Array.FindIndex(shipments,x=>x.Id==old.ShipmentId)+1;
var issuer=Input("开票方","issuer",old?.Issuer??"");var number=Input("票据号码","number",old?.Number??"");var date=DateInput("日期","date",old?.Date);var amount=Input("金额（可未知）","amount",old?.Amount?.ToString()??"");var currency=Input("币种","currency",old?.Currency??"");
// Only the first four states are offered; an old invoice at NotApplicable or later keeps the
// pending default.
var state=Choice("票据状态","invoiceState",new[]{"待确认","预估","已确认","存在冲突"},"待确认");if(old!=null&&old.State<FutureState.NotApplicable)state.SelectedIndex=(int)old.State;
var evidence=Input("当前依据","evidence",old?.Evidence??"",true);var files=(old?.Attachments??[]).ToList();var ft=new FlowLayoutPanel{AutoSize=true};Field("附件",ft);FlowUi.Button(ft,"上传票据","invoiceFile",()=>{using var d=new OpenFileDialog();if(WorkspaceAdapter.ShowWorkspace(d,this)==DialogResult.OK)files.Add(s.Contracts.Evidence(s.Masters.ImportAttachment(d.FileName)));});
Commit=()=>{if(contract.SelectedIndex<0)throw new InvalidOperationException("请先准备采购合同。");var c=p[contract.SelectedIndex];
// A new invoice is sent with an empty id and version 0; an empty amount is saved as unknown, while
// other text goes through decimal.Parse, which throws on non-numeric input. Item ids come from
// every line of the chosen contract.
s.Readiness.SaveInvoice(new ProcurementInvoice(old?.Id??"",old?.Version??0,order,issuer.Text,number.Text,date.Checked?DateOnly.FromDateTime(date.Value):null,amount.Text.Length>0?decimal.Parse(amount.Text):null,currency.Text,c.SupplierId,c.Id,c.Lines.Select(l=>l.ItemId).ToArray(),shipment.SelectedIndex>0?shipments[shipment.SelectedIndex-1].Id:null,[..files],(FutureState)state.SelectedIndex,evidence.Text,"",""));};
}}
/// <summary>
/// After the editor returns, the list closes instead of refreshing its rows.
/// </summary>
public sealed class FutureInvoiceListForm:Form{public FutureInvoiceListForm(AppSession s,string order){Text="上拓外贸业务助手 · 采购票据原件";Size=new(780,570);UiAppearance.ApplyWindow(this);var p=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};Controls.Add(p);FlowUi.Button(p,"登记采购票据","addInvoice",()=>{using var f=new FutureInvoiceForm(s,order);WorkspaceAdapter.ShowWorkspace(f,this);Close();});
foreach(var i in s.Readiness.Invoices(order)){var r=new FlowLayoutPanel{AutoSize=true};r.Controls.Add(FlowUi.Label(i.Issuer+" · "+i.Number+" · "+i.Amount+" "+i.Currency+" · 版本"+i.Version,10));FlowUi.Button(r,"查看 / 核对","editInvoice",()=>{using var f=new FutureInvoiceForm(s,order,i);WorkspaceAdapter.ShowWorkspace(f,this);Close();});p.Controls.Add(r);}}}
