/*
 * Finds or creates the one clearance record for a shipment and lists its customs issues with a
 * confidence mark, sending each issue to the editor form that handles it. Only the record id is
 * kept, and the record is read again from the session before each use, so editors always get the
 * current version. Every editor goes through Open, which disposes it and then calls Reload to
 * refresh the heading, issues and button states. The editor forms below build fields on EditorForm
 * and set Commit to one session call that passes the record id with the version the form was
 * opened with.
 */
using TradeAssistant.Core;
using TradeAssistant.Documents;
using System.Diagnostics;
namespace TradeAssistant.Desktop;
public sealed class CustomsHubForm:Form
{ readonly AppSession session; readonly string id; readonly ListBox list=new(){Name="customsIssues",Dock=DockStyle.Fill}; readonly Label heading=new(){AutoSize=true}; readonly CheckBox allChecks=new(){Text="查看全部已确认项目",AutoSize=true}; CustomsIssue[] issues=[];
 /// <summary>
 /// Any value other than the three named cases falls to the last branch, so a new enum member shows
 /// as unverified.
 /// </summary>
 public static string Confidence(EvidenceConfidence c)=>c switch{EvidenceConfidence.Confirmed=>"✓ 已确认",EvidenceConfidence.Estimated=>"△ 预估/暂用",EvidenceConfidence.Conflict=>"! 冲突/高风险",_=>"? 待确认/未核实"};
 /// <summary>
 /// SingleOrDefault throws if the order holds more than one record for this shipment; if it holds
 /// none, a record is created, so the hub never opens without one.
 /// </summary>
 public CustomsHubForm(AppSession s,string shipmentId){session=s;var ship=s.Shipments.Get(shipmentId);id=(s.Customs.List(ship.OrderId).SingleOrDefault(r=>r.ShipmentId==ship.Id)??s.Customs.Create(ship.Id)).Id;Text="这批货出口前还需要确认什么？";Width=1050;Height=730;UiAppearance.ApplyWindow(this);var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(16)};
// Ticking the box calls Reload, which then keeps Confirmed issues in the list instead of hiding
// them.
root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));Controls.Add(root);var head=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown};head.Controls.Add(heading);head.Controls.Add(allChecks);allChecks.CheckedChanged+=(_,_)=>Reload();root.Controls.Add(head);root.Controls.Add(list,0,1);var buttons=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill};root.Controls.Add(buttons,0,2);
// The issue's Target picks the editor. Any Target not matched opens the product form; a key such
// as "product:A1" passes "A1" to focus that product, and any other key passes null.
FlowUi.Button(buttons,"继续处理这项资料","customsContinue",()=>{var it=Selected();if(it.Target=="state")Open(new CustomsStateForm(session,session.Customs.Get(id)));else if(it.Target=="documents")Open(new CustomsDocumentLinkForm(session,session.Customs.Get(id)));else if(it.Target=="shipment")Open(new ShipmentHubForm(session,ship.OrderId));else if(it.Target=="checks")Open(new CustomsCheckForm(session,session.Customs.Get(id)));else if(it.Target=="todos")Open(new TodoCenterForm(session,ship.OrderId));else Open(new CustomsProductForm(session,session.Customs.Get(id),it.Key.StartsWith("product:")?it.Key.Split(':')[1]:null));});
FlowUi.Button(buttons,"为什么 / 怎么问","customsHelp",()=>{var it=Selected();MessageBox.Show(this,$"{it.Title}\n为什么：{it.Why}\n已有：{it.Existing}\n找谁：{it.Who}\n怎么问：{it.Ask}\n最晚：{it.Latest}","解决这项问题");});
FlowUi.Button(buttons,"复制询问参考","customsCopy",()=>Clipboard.SetText(Selected().Ask));
FlowUi.Button(buttons,"保存证据副本","customsEvidenceCopy",ExportEvidence);
// Passing false marks the issue as waiting; the list reloads in place and no editor opens.
FlowUi.Button(buttons,"我暂时不知道 / 等待确认","customsUnknown",()=>{session.Customs.Pending(id,Selected().Key,false);Reload();});
// Passing true records the reply, then opens the product form with no product focus so the answer
// can be checked.
FlowUi.Button(buttons,"已经回复，继续核对","customsReply",()=>{session.Customs.Pending(id,Selected().Key,true);Open(new CustomsProductForm(session,session.Customs.Get(id)));});
FlowUi.Button(buttons,"产品申报资料","customsProducts",()=>Open(new CustomsProductForm(session,session.Customs.Get(id))));
FlowUi.Button(buttons,"关联本批发票 / 装箱单","customsDocuments",()=>Open(new CustomsDocumentLinkForm(session,session.Customs.Get(id))));
FlowUi.Button(buttons,"官方查询 / 来源登记","customsSources",()=>Open(new SourceRegistryForm(session)));
FlowUi.Button(buttons,"报关服务方","customsAgency",()=>Open(new CustomsAgencyForm(session,session.Customs.Get(id))));
FlowUi.Button(buttons,"目的国 / 特殊风险核验","customsChecks",()=>Open(new CustomsCheckForm(session,session.Customs.Get(id))));
FlowUi.Button(buttons,"记录申报 / 查验 / 放行","customsState",()=>Open(new CustomsStateForm(session,session.Customs.Get(id))));
FlowUi.Button(buttons,"来源变化后重新核对","customsRecheck",()=>Open(new CustomsRecheckForm(session,session.Customs.Get(id))));
FlowUi.Button(buttons,"给报关人员的资料","customsExport",()=>Open(new CustomsExportForm(session,session.Customs.Get(id))));
// Three blocks are joined: record versions, HS evidence for products that have a code, and status
// events. States is indexed by the status cast to int, so the enum order must match the array
// order.
FlowUi.Button(buttons,"查看确认依据和历史","customsHistory",()=>MessageBox.Show(this,string.Join("\n",session.Customs.History(id).Select(v=>$"V{v.Version} · {States[(int)v.Status]} · {v.Utc} · {v.Actor} · {v.Reason}"))+"\n"+
 string.Join("\n",session.Customs.Get(id).Products.Where(p=>p.Hs!=null).Select(p=>$"{p.ChineseName}：{p.Hs!.Code} · {p.Hs.Status} · {p.Hs.Evidence.SourceId} V{p.Hs.Evidence.SourceVersion} · {p.Hs.Evidence.QueryDate} · {p.Hs.Evidence.ConfirmedBy} · {p.Hs.Evidence.Basis}"))+"\n"+
 string.Join("\n",session.Customs.Get(id).Events.Select(e=>$"{e.Date} {States[(int)e.Status]} {e.ConfirmedBy} {e.Reference} {e.Notice} {e.Result} {e.NextAction}")),"不可覆盖的版本与依据"));
list.SelectedIndexChanged+=(_,_)=>{var selected=list.SelectedIndex>=0?issues[list.SelectedIndex]:null;Controls.Find("customsUnknown",true).Single().Enabled=selected!=null&&selected.Key!="ready";Controls.Find("customsReply",true).Single().Enabled=selected!=null&&session.Orders.Todos(ship.OrderId).Any(t=>t.SourceKey==$"customs:{id}:{selected.Key}"&&t.Status==TodoStatus.Waiting);};Reload();}
 /// <summary>
 /// Every button that acts on an issue goes through here, so an empty selection raises an
 /// ArgumentException with a message for the user.
 /// </summary>
 CustomsIssue Selected()=>list.SelectedIndex<0?throw new ArgumentException("请选择一项资料。"):issues[list.SelectedIndex];
 /// <summary>
 /// The form is disposed when it closes, and Reload runs afterwards so edits made in it show at
 /// once.
 /// </summary>
 void Open(Form f){using(f)WorkspaceAdapter.ShowWorkspace(f,this);Reload();}
 /// <summary>
 /// Attachment ids are gathered from events, HS evidence and check evidence; Distinct keeps a file
 /// shared by two of them from being written twice.
 /// </summary>
 void ExportEvidence(){var r=session.Customs.Get(id);var files=r.Events.SelectMany(e=>e.Attachments).Concat(r.Products.Where(p=>p.Hs!=null).SelectMany(p=>p.Hs!.Evidence.Attachments)).Concat(r.Checks.Where(c=>c.Evidence!=null).SelectMany(c=>c.Evidence!.Attachments)).Distinct().ToArray();if(files.Length==0)throw new ArgumentException("尚未保存证据附件。");
 // Each file is named "<attachment id>-<original name>". CreateNew throws if that file already
 // exists, so a second export into the same folder stops at the first clash, and files already
 // written stay.
 using var d=new FolderBrowserDialog();if(WorkspaceAdapter.ShowWorkspace(d,this)!=DialogResult.OK)return;foreach(var f in files){var(name,bytes)=session.Masters.ReadAttachment(f);using var stream=new FileStream(Path.Combine(d.SelectedPath,f+"-"+Path.GetFileName(name)),FileMode.CreateNew);stream.Write(bytes);}}
 /// <summary>
 /// A stale record adds a recheck marker to the heading; the second line states that the software
 /// only records status and does not declare.
 /// </summary>
 void Reload(){var r=session.Customs.Get(id);heading.Text=$"{r.Number} · V{r.Version} · {States[(int)r.Status]}{(session.Customs.Stale(r)?" · 需要重新检查":"")}\n软件记录准备和实际状态，不自动归类或代为申报。";
 // By default only issues that are not Confirmed are listed.
 var all=session.Customs.Issues(id);issues=allChecks.Checked?all:all.Where(q=>q.Confidence!=EvidenceConfidence.Confirmed).ToArray();
 // When nothing is left, a synthetic "ready" issue with Target "state" fills the list, so Continue
 // opens the status editor.
 if(issues.Length==0)issues=[new CustomsIssue("ready",EvidenceConfidence.Confirmed,"资料检查通过，请核对实际状态后继续","当前资料已齐，不代表软件已代为申报。","实际申报和放行仍需真实资料与人员确认。","报关专业人员","请核对本批资料及实际进度。","customs","实际申报前","state")];
 // After the fallback the list is never empty, so the first item is always selected and the
 // buttons act on it.
 list.Items.Clear();foreach(var i in issues)list.Items.Add($"{Confidence(i.Confidence)} · {i.Title}");if(issues.Length>0)list.SelectedIndex=0;}
 /// <summary>
 /// Nine labels, indexed by the int value of ClearanceStatus here and in CustomsStateForm.
 /// </summary>
 public static readonly string[] States=["准备资料","可以交给专业人员复核","资料已确认","已申报","正在查验","已放行","已实际出口","有异常","已取消"];}
/// <summary>
/// Only commercial invoices and packing lists for this shipment are listed, pre-checked if already
/// linked. Checked indices map back to docs because items were added in the same order. The create
/// button opens the shipment documents and then closes this editor without committing.
/// </summary>
public sealed class CustomsDocumentLinkForm:EditorForm
{public CustomsDocumentLinkForm(AppSession s,ClearanceRecord r):base("选择本批商业发票和装箱单","填写完成后点击保存。未填写的资料可稍后补充。")
 {var docs=s.Documents.List(r.OrderId).Where(d=>d.Options.ShipmentId==r.ShipmentId&&d.Type is DocumentType.CI or DocumentType.PL).ToArray();var list=new CheckedListBox{Name="customsDocumentList",Height=220};foreach(var d in docs)list.Items.Add(d.Number+" / "+d.State,r.DocumentIds.Contains(d.Id));Field("已有本批文件",list);var add=new FlowLayoutPanel{AutoSize=true};FlowUi.Button(add,"建立 / 核对本批文件","customsOpenDocs",()=>{using (var form=new ShipmentDocumentForm(s,s.Shipments.Get(r.ShipmentId))) {WorkspaceAdapter.ShowWorkspace(form,this);Close();} });Field("缺文件时",add);Commit=()=>s.Customs.LinkDocuments(r.Id,r.Version,[.. list.CheckedIndices.Cast<int>().Select(i=>docs[i].Id)],"用户选择本批正式文件");}}
/// <summary>
/// The status choice's SelectedIndex is cast straight to ClearanceStatus. Evidence is imported as
/// soon as a file is picked, and only the returned ids are kept for Commit.
/// </summary>
public sealed class CustomsStateForm:EditorForm
{public CustomsStateForm(AppSession s,ClearanceRecord r):base("记录已发生的报关状态","按实际资料填写。放行与出口不是计划日期推断的结果。查验原因未知可以留空。")
 {var status=Choice("要记录的状态","customsState",CustomsHubForm.States,CustomsHubForm.States[(int)r.Status]);var date=DateInput("实际日期","customsDate");var who=Input("确认人及身份","customsWho");var reference=Input("通知 / 状态参考号","customsReference");var notice=Input("查验通知 / 原因（如已知）","customsNotice","",true);var result=Input("结果（如已知）","customsResult","",true);var next=Input("需提供资料 / 后续动作","customsNext","",true);var reason=Input("本次操作依据","customsReason");List<string> files=[];var p=new FlowLayoutPanel{AutoSize=true};FlowUi.Button(p,"添加实际状态证据","customsEvidence",()=>{using(var d=new OpenFileDialog()){if(WorkspaceAdapter.ShowWorkspace(d,this)==DialogResult.OK)files.Add(s.Customs.ImportEvidence(d.FileName));}});Field("证据",p);
 // An empty date throws before Transition is called, so no event is saved without an actual date.
 Commit=()=>s.Customs.Transition(r.Id,r.Version,(ClearanceStatus)status.SelectedIndex,DateValue(date)??throw new ArgumentException("请确认实际日期。"),who.Text,reference.Text,notice.Text,result.Text,next.Text,files.ToArray(),reason.Text);}}
/// <summary>
/// Reconcile gets the version the form was opened with and the typed reason.
/// </summary>
public sealed class CustomsRecheckForm:EditorForm
{public CustomsRecheckForm(AppSession s,ClearanceRecord r):base("重新核对本批来源","保留原申报、查验、放行事件；新版本回到资料准备，重新选择文件并确认。"){var reason=Input("变更及核对原因","customsRecheckReason","",true);Commit=()=>s.Customs.Reconcile(r.Id,r.Version,reason.Text);}}
/// <summary>
/// The language index maps to "zh", "en" or "zh-en" in the same order as the choices. Cancelling
/// the folder dialog throws inside Commit, so nothing is exported.
/// </summary>
public sealed class CustomsExportForm:EditorForm
{public CustomsExportForm(AppSession s,ClearanceRecord r):base("给报关人员的资料","保存XLSX和PDF。未确认项保留显著提示，不代替正式申报。"){var lang=Choice("资料语言","customsLanguage",["中文","英文","中英双语"],"中文");Field("关键数据",FlowUi.Label(r.Number+" · V"+r.Version+"\n"+string.Join("\n",r.Products.Select(p=>p.ChineseName+" · "+p.Quantity+" "+p.Unit+" · "+p.Amount+" "+p.Currency)),10));SaveButton.Text="选择文件夹并导出";Commit=()=>{using(var d=new FolderBrowserDialog()){if(WorkspaceAdapter.ShowWorkspace(d,this)!=DialogResult.OK)throw new ArgumentException("请选择导出文件夹。");s.Customs.ExportPackage(r.Id,r.Version,d.SelectedPath,new DocumentExporter(),new[]{"zh","en","zh-en"}[lang.SelectedIndex]);}};}}
/// <summary>
/// UseShellExecute hands the stored URL to the system's default handler. A new entry is sent with
/// an empty id and version 0, and the chosen kind is saved as "Official" or "Professional".
/// </summary>
public sealed class SourceRegistryForm:EditorForm
{public SourceRegistryForm(AppSession s):base("官方查询与来源登记","入口核验不代表产品编码或专业结论已获确认。查询后回到产品资料保存结果、日期和依据。"){var sources=s.Sources.List();var list=Choice("已有来源","sourceSelect",sources.Select(x=>x.Institution).ToArray(),sources[0].Institution);var open=new FlowLayoutPanel{AutoSize=true};FlowUi.Button(open,"打开所选官方 / 专业查询","sourceOpen",()=>Process.Start(new ProcessStartInfo(sources[list.SelectedIndex].Url){UseShellExecute=true}));Field("查询入口",open);var institution=Input("新增来源机构","sourceInstitution");var country=Input("国家 / 地区","sourceCountry");var purpose=Input("用途","sourcePurpose");var kind=Choice("来源类别","sourceKind",["官方","专业"],"官方");var url=Input("HTTPS入口","sourceUrl");var date=DateInput("入口核验日期","sourceDate");var note=Input("备注 / 核验范围","sourceNote","",true);SaveButton.Text="保存新来源（管理员）";Commit=()=>s.Sources.Save(new SourceEntry("",0,institution.Text,country.Text,purpose.Text,kind.SelectedIndex==0?"Official":"Professional",url.Text,DateValue(date),note.Text,"","","SRC-1.0"));}}
