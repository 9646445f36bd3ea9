using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

/// <summary>
/// Lists the order's inspection versions and confirmed cargo versions under the current shipping
/// block; records a new inspection round or confirms the actual cargo against the latest PASS.
/// </summary>
public sealed class InspectionHubForm:Form{
 private readonly AppSession session;private readonly string order;private readonly ListBox list=new(){Name="inspections",Dock=DockStyle.Fill};
 private readonly Label block=new(){AutoSize=true};
 public InspectionHubForm(AppSession s,string id){session=s;order=id;Text="验货与实际货物";Width=1060;Height=700;UiAppearance.ApplyWindow(this);
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(16)};
  root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  Controls.Add(root);root.Controls.Add(block,0,0);root.Controls.Add(list,0,1);
  var actions=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,WrapContents=true};root.Controls.Add(actions,0,2);
  // Each child form is disposed after it closes and the lists reload, so a new version shows at once.
  Action<Form>Show=f=>{using(f)WorkspaceAdapter.ShowWorkspace(f,this);Reload();};
  FlowUi.Button(actions,"记录验货结果","inspectionRecord",()=>Show(new InspectionEditForm(s,id)));
  FlowUi.Button(actions,"确认实际包装与货物","inspectionCargo",()=>Show(new CargoEditForm(s,id)));
  Reload();
 }
 private void Reload(){list.Items.Clear();
  foreach(var i in session.Inspection.Inspections(order))list.Items.Add($"验货 V{i.Version} · {InspectionEditForm.States[(int)i.Status]} · {i.Utc} · "+string.Join("；",i.Quantities.Select(q=>$"{i.Baseline.Terms.Lines.FirstOrDefault(l=>l.Id==q.ProductId)?.Name??q.ProductId} 合格{q.Qualified}/不合格{q.Rejected}/待处理{q.Pending}"))+$" · {i.Note}");
  foreach(var c in session.Inspection.Cargo(order))list.Items.Add($"实际货物 V{c.Version} · {c.Totals.Packages} 件 · NW {c.Totals.NetKg:0.###} KG / GW {c.Totals.GrossKg:0.###} KG / {c.Totals.Cbm:0.######} m³ · {c.Utc}");
  block.Text=(session.Inspection.ShippingBlock(order)??(session.Inspection.Inspections(order).Length==0?"尚未记录验货。":"✓ 验货与实际货物已按当前成交条件确认。"))+"\n准备好的货物不等于已经发运。";
 }
}
