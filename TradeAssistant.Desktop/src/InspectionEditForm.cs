/*
 * Records an inspection round for an order, using the previous round's baseline or the current
 * confirmed one, and fails when neither exists. For each baseline line it works out how much is
 * still open to inspect. Lines with nothing open are hidden from the grid unless this round
 * follows an earlier one. Commit joins the checks, visible and hidden quantities, imported
 * evidence and note into one Record call linked to the prior inspection.
 */
using System.Windows.Forms;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed partial class InspectionEditForm:EditorForm{
  public InspectionEditForm(AppSession s,string order):base("记录验货结果","保留历史记录；不可用勾选禁止放行。"){
    var inspections=s.Inspection.Inspections(order);
    var old=inspections.LastOrDefault();var baseline=old?.Baseline??s.Baselines.Current(order)?.Data??throw new InvalidOperationException("请先确认成交条件。");
    var q=new DataGridView{Name="inspectionQuantities",Height=180,AllowUserToAddRows=false};q.Columns.Add("product","产品");foreach(var c in new[]{"生产完成","合格","不合格","待处理","差异原因"})q.Columns.Add(c,c);
    // left = min(completed, ordered) − highest Produced in earlier rounds. For example, ordered
    // 100, completed 120 and earlier 60 give 40, pre-filled as passed. A hidden line is sent with
    // all completed quantity as pending.
    var hidden=new List<InspectedQuantity>();foreach(var l in baseline.Terms.Lines){var done=s.Fulfillment.Tasks(order).Where(t=>t.Status!=SupplyStatus.Superseded&&t.BaselineId==baseline.Id&&t.Product.Id==l.Id).Sum(t=>t.Completed);var used=s.Inspection.Inspections(order).Where(i=>i.Quantities.Any(x=>x.ProductId==l.Id)).Max(i=>(decimal?)i.Quantities.Single(x=>x.ProductId==l.Id).Produced)??0;var left=Math.Min(done,l.Quantity)-used;if(left>0||old!=null)q.Rows.Add(l.Name+" / "+l.Id[..6],done,left,0,0,"");else hidden.Add(new InspectedQuantity(l.Id,done,0,0,done,""));}
    // The selected index is cast straight to InspectionStatus, so States must stay in enum order.
    Field("本次验货范围",q);var check=new DataGridView{Name="inspectionChecks",Height=150};var product=new DataGridViewComboBoxColumn{HeaderText="产品"};product.Items.AddRange(baseline.Terms.Lines.Select(l=>l.Name+" / "+l.Id[..6]).Cast<object>().ToArray());check.Columns.Add(product);foreach(var c in new[]{"检查项","本次结果","说明"})check.Columns.Add(c,c);var state=new ComboBox{Name="inspectionState",DropDownStyle=ComboBoxStyle.DropDownList};state.Items.AddRange(States);state.SelectedIndex=old==null?0:(int)old.Status;
    var note=Input("重新验货原因 / 本次备注","inspectionNote","",true);note.Multiline=false;var files=new List<string>();var attach=new Button{Text="关联验货附件"};
    // Only the path returned by ImportEvidence is kept.
    attach.Click+=(_,_)=>{using var d=new OpenFileDialog();if(WorkspaceAdapter.ShowWorkspace(d,this)==DialogResult.OK){files.Add(s.Inspection.ImportEvidence(d.FileName));attach.Text="已关联 "+files.Count+" 个附件";}};
    // Result labels pass through ResultKey; q needs no new-row filter because adding rows is
    // disabled.
    Field("验货结果",state);var panel=new TableLayoutPanel{AutoSize=true,ColumnCount=1};panel.Controls.Add(q,0,0);panel.Controls.Add(check,0,1);panel.Controls.Add(attach,0,2);Field("明细记录",panel);Commit=()=>{q.EndEdit();check.EndEdit();
      // Quantity rows are paired with baseline lines by their product label; hidden lines are
      // sent as they stand, so every baseline line has its quantity.
      s.Inspection.Record(order,old?.Id,(InspectionStatus)state.SelectedIndex,check.Rows.Cast<DataGridViewRow>().Where(r=>!r.IsNewRow).Select(r=>new InspectionCheck(baseline.Terms.Lines.Single(l=>l.Name+" / "+l.Id[..6]==Cell(r,0)).Id,Cell(r,1),ResultKey(Cell(r,2)),Cell(r,3))).ToArray(),q.Rows.Cast<DataGridViewRow>().Select(r=>new InspectedQuantity(baseline.Terms.Lines.Single(l=>l.Name+" / "+l.Id[..6]==Cell(r,0)).Id,Num(r,1),Num(r,2),Num(r,3),Num(r,4),Cell(r,5))).Concat(hidden).ToArray(),files.ToArray(),note.Text);};
  }
}
