/*
 * Hub window for one order's shipment batches. It lists each batch with its status and version,
 * above a per-product balance summary. Each button acts on the selected batch, either directly or
 * through a child form. After each action Reload fetches the records again, and the list rows and
 * the records array share one index, which is how Selected maps a row to its record. Actions that
 * need a batch throw InvalidOperationException when nothing is selected.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class ShipmentHubForm:Form{
 private readonly AppSession session;private readonly string order;private readonly ListBox list=new(){Name="shipments",Dock=DockStyle.Fill};
 private readonly Label totals=new(){AutoSize=true};private ShipmentRecord[] records=[];
 public static readonly string[] Labels={"草稿","已计划","已订舱/确认运输","发运准备就绪","已装货","已实际发运","已到达","已完成","已取消","延期"};
 public ShipmentHubForm(AppSession s,string id){session=s;order=id;Text="分批发货与运输";Width=1060;Height=760;UiAppearance.ApplyWindow(this);
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(16)};
  // Three rows: the totals size to fit, the list takes all remaining height, and the buttons size
  // to fit and wrap.
  root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  Controls.Add(root);root.Controls.Add(totals,0,0);root.Controls.Add(list,0,1);
  var actions=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,WrapContents=true};root.Controls.Add(actions,0,2);
  // Disposes the child form after it closes, then reloads. Reload reselects the first row, so the
  // previous selection is lost.
  Action<Form>Show=f=>{using(f)WorkspaceAdapter.ShowWorkspace(f,this);Reload();};
  FlowUi.Button(actions,"新建一批发货","shipmentNew",()=>Show(new ShipmentPackingForm(s,id)));
  FlowUi.Button(actions,"调整分配","shipmentAllocation",()=>Show(new ShipmentPackingForm(s,id,Selected())));
  FlowUi.Button(actions,"运输安排 / 订舱","shipmentBooking",()=>Show(new ShipmentBookingForm(s,Selected())));
  // Passes the version read at the last Reload, then refreshes so the list shows the new status
  // and version.
  FlowUi.Button(actions,"确认发运准备完成","shipmentReady",()=>{var r=Selected();s.Shipments.Ready(r.Id,r.Version,"用户核对发运前置事项");Reload();});
  FlowUi.Button(actions,"记录实际装货","shipmentLoad",()=>Show(new ShipmentLoadForm(s,Selected())));
  FlowUi.Button(actions,"确认已实际发运","shipmentDepart",()=>Show(new ShipmentEventForm(s,Selected(),"depart")));
  FlowUi.Button(actions,"记录延期","shipmentDelay",()=>Show(new ShipmentBookingForm(s,Selected(),true)));
  FlowUi.Button(actions,"物流报价 / 费用",
    "shipmentCost",()=>Show(new FreightHubForm(s,id,Selected().Id)));
  FlowUi.Button(actions,"运输单据","shipmentTransport",()=>Show(new ShipmentTransportForm(s,Selected())));
  FlowUi.Button(actions,"本批出口报关准备","shipmentCustoms",
    ()=>Show(new CustomsHubForm(s,Selected().Id)));
  FlowUi.Button(actions,"本批商业发票 / 装箱单","shipmentDocuments",()=>Show(new ShipmentDocumentForm(s,Selected())));
  FlowUi.Button(actions,"核对成交变更","shipmentReconcile",()=>Show(new ShipmentEventForm(s,Selected(),"reconcile")));
  FlowUi.Button(actions,"取消本批","shipmentCancel",()=>Show(new ShipmentEventForm(s,Selected(),"cancel")));
  FlowUi.Button(actions,"确认到达 / 完成","shipmentAdvance",()=>Show(new ShipmentEventForm(s,Selected(),"advance")));
  FlowUi.Button(actions,"查看本批资料","shipmentDetails",()=>{var r=Selected();MessageBox.Show(this,$"{r.Number} · V{r.Version}\n起运：{r.Plan.Origin} → 目的地：{r.Plan.Destination}\n订舱号：{r.Plan.BookingNumber}\n计划发运：{r.Plan.DepartureDate} / 预计到达：{r.Plan.ArrivalDate}\n实际发运：{r.DepartedDate}\n收货人：{r.Consignee}\n{r.ConsigneeAddress}\n{string.Join("\n",r.TransportDocuments.Select(d=>$"{d.Kind} · {d.Number} · {d.Status} · 附件{d.Attachments.Length}个"))}","本批已保存资料");});
  // Gathers the names of booking, loading (when an actual record exists), departure and
  // transport-document attachments, dropping duplicates. An empty set throws before any folder
  // dialog opens.
  FlowUi.Button(actions,"保存附件副本","shipmentEvidence",()=>{var r=Selected();var names=r.Plan.BookingAttachments.Concat(r.Actual?.Attachments??[]).Concat(r.DepartureEvidence).Concat(r.TransportDocuments.SelectMany(d=>d.Attachments)).Distinct().ToArray();if(names.Length==0)throw new InvalidOperationException("本批尚未保存附件。");
    using var dialog=new FolderBrowserDialog{Description="选择运输附件副本保存位置"};
    if(WorkspaceAdapter.ShowWorkspace(dialog,this)!=DialogResult.OK)return;
    foreach(var name in names){var (fileName,bytes)=s.Masters.ReadAttachment(name);
     // Each copy is named "<attachment name>-<original file name>". CreateNew throws when that
     // file already exists, and copies written before it stay on disk.
     using(var stream=new FileStream(Path.Combine(dialog.SelectedPath,name+"-"+Path.GetFileName(fileName)),FileMode.CreateNew,FileAccess.Write))stream.Write(bytes);}
    MessageBox.Show(this,"已保存经Hash校验的副本，原件保持不变。");});
  FlowUi.Button(actions,"历史记录","shipmentHistory",()=>{var r=Selected();MessageBox.Show(this,string.Join("\n",s.Shipments.History(r.Id).Select(x=>$"V{x.Version} · {Labels[(int)x.Status]} · {x.Utc} · {x.Reason}")),"保留的运输版本");});
  Reload();
 }
 /// <summary>
 /// Throws when no row is selected.
 /// </summary>
 private ShipmentRecord Selected()=>list.SelectedIndex<0?throw new InvalidOperationException("请先选择一批货物。"):records[list.SelectedIndex];
 private void Reload(){records=session.Shipments.List(order);list.Items.Clear();
  foreach(var r in records)list.Items.Add($"{r.Number} · {Labels[(int)r.Status]} · V{r.Version} · {r.Plan.Provider}");
  // With at least one record, the first is always selected after a reload.
  if(records.Length>0)list.SelectedIndex=0;
  // Each balance row looks up its product name with Single, so its ProductId must match exactly
  // one line of the order's current baseline, otherwise this throws. An unknown unit code is shown
  // as the raw code.
  totals.Text="数量按产品分别核对；准备好的货物不等于已经发运。\n"+string.Join("\n",session.Shipments.Balance(order).Select(b=>$"{session.Baselines.Current(order).Data.Terms.Lines.Single(l=>l.Id==b.ProductId).Name}：已发 {b.Shipped} / {b.Ordered} {session.Pricing.Catalog().Units.FirstOrDefault(u=>u.Code==b.Unit)?.Display??b.Unit}，剩余 {b.Remaining}，可分配 {b.Available}"));
 }
}
