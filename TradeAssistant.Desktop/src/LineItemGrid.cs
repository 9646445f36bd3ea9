/*
 * Edits one order's line items in a grid and saves them one row at a time. The constructor loads
 * the order's items into rows, tags each row with its item id, and stores a JSON snapshot of every
 * row; HasUnsavedChanges compares the live values against these snapshots. SaveRow checks the
 * quantity and checks that the order revision is still the one loaded. It then sends the whole
 * order draft, with that one item replaced, through the pricing service and takes on the revision
 * that comes back. CaptureDraft and RestoreDraft serialize unsaved input and reapply it only under
 * the same revision. ManualEntrySource builds a provenance line from the current user and a UTC
 * timestamp.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using TradeAssistant.Core;
using static System.Windows.Forms.DataGridViewAutoSizeColumnsMode;

namespace TradeAssistant.Desktop;

public sealed class LineItemGrid : DataGridView
{
    public event Action<string,bool>? SelectionChangedForItem;
    public event Action<string>? SaveFeedback;
    private readonly AppSession session; private readonly string order; private readonly Dictionary<string, string> savedRows = [];
    private int revision; private bool loading;
    public LineItemGrid(AppSession s, string orderId) { session=s; order=orderId;
        Name="lineItemGrid";
        Height=230;
        Width=720;
        AllowUserToAddRows=false;
        AllowUserToDeleteRows=false;
        AutoGenerateColumns=false;
        RowHeadersVisible=true;
        RowHeadersWidth=32;
        AutoSizeColumnsMode=Fill;
        Columns.Add(new DataGridViewCheckBoxColumn{Name="include",HeaderText="本次报价",FillWeight=65});
        Columns.Add(new DataGridViewTextBoxColumn{Name="product",HeaderText="产品 / 型号",FillWeight=150});
        Columns.Add(new DataGridViewTextBoxColumn{Name="quantity",HeaderText="数量（可空）",FillWeight=85});
        // An empty-code unit is put first so that items with no unit still have a matching combo
        // value. The revision read here is the one that every later save and draft restore is
        // checked against.
        var units=s.Units.Registry().Units.ToList(); units.Insert(0,new RegisteredUnit("","待确认","","",1m)); var order0=s.Orders.Get(order); revision=order0.Revision;
        // Units that existing items use but the registry lacks are appended with a marker label,
        // so their cells still bind instead of raising DataError.
        foreach(var item in order0.Items.Where(item=>!units.Any(u=>u.Code==item.Unit))) units.Add(new RegisteredUnit(item.Unit,item.Unit+"（原记录）","","",1m));
        Columns.Add(new DataGridViewComboBoxColumn{Name="unit",HeaderText="数量单位",DataSource=units,DisplayMember="Display",ValueMember="Code",FillWeight=105});
        Columns.Add(new DataGridViewCheckBoxColumn{Name="confirmed",HeaderText="客户已确认数量",FillWeight=95});
        Columns.Add(new DataGridViewButtonColumn{Name="save",HeaderText="保存本行",Text="保存",UseColumnTextForButtonValue=true,FillWeight=60});
        // A null selection means none has been recorded, so every item starts included.
        var selected=s.Pricing.Workspace(order).Input.SelectedItemIds;
        loading=true;
        foreach(var i in order0.Items){
            // Values follow column order: include, product, quantity (invariant culture, empty
            // when null), unit code, confirmed.
            int added=Rows.Add(selected is null || selected.Contains(i.Id),i.Name,i.Quantity?.ToString(CultureInfo.InvariantCulture)??"",i.Unit,i.QuantityStatus==InformationStatus.CONFIRMED);
            Rows[added].Tag=i.Id;
        }
        loading=false;
        // These snapshots are the baseline for HasUnsavedChanges, and a save refreshes each one.
        foreach(DataGridViewRow r in Rows)savedRows[(string)r.Tag!]=RowValue(r);
        // Checkbox edits are committed at once, so CellValueChanged fires on the click rather than
        // when focus leaves the cell.
        CurrentCellDirtyStateChanged += (_,_)=>{if(IsCurrentCellDirty&&CurrentCell is DataGridViewCheckBoxCell)CommitEdit(DataGridViewDataErrorContexts.Commit);};
        // Changing quantity (column 2) or unit (column 3) clears the confirmed flag, because the
        // customer confirmed the earlier values.
        CellValueChanged += (_,e)=>{ if(loading||e.RowIndex<0)return; var row=Rows[e.RowIndex]; if(e.ColumnIndex==0)SelectionChangedForItem?.Invoke((string)row.Tag!,Convert.ToBoolean(row.Cells[0].Value)); if(e.ColumnIndex is 2 or 3)row.Cells["confirmed"].Value=false; };
        CellContentClick += (_,e)=>{if(e.RowIndex>=0&&e.ColumnIndex==Columns["save"]!.Index)SaveRow(e.RowIndex);};
        // A unit value the combo cannot bind marks the row with an error instead of throwing.
        DataError += (_,e)=>{if(e.RowIndex>=0)Rows[e.RowIndex].ErrorText="请选择已有单位；不自动换算未知单位。";e.ThrowException=false;};
    }
    /// <summary>
    /// Snapshots cover columns 1 to 4 (product, quantity, unit, confirmed); toggling include is
    /// therefore never an unsaved change.
    /// </summary>
    private string RowValue(DataGridViewRow row)=>OrderService.Json(row.Cells.Cast<DataGridViewCell>().Skip(1).Take(4).Select(c=>c.Value?.ToString()??"").ToArray());
    public void SelectItem(string id,bool selected){foreach(DataGridViewRow row in Rows)if((string)row.Tag! ==id)row.Cells["include"].Value=selected;}
    /// <summary>
    /// EndEdit runs first so that an edit still in progress is counted.
    /// </summary>
    public bool HasUnsavedChanges { get { EndEdit(); return Rows.Cast<DataGridViewRow>().Any(r => savedRows[(string)r.Tag!] != RowValue(r)); } }
    public int BusinessRevision => revision;
    /// <summary>
    /// For the cell being edited, the text comes from the editing TextBox, so a draft keeps typed
    /// but uncommitted text.
    /// </summary>
    private string DraftText(DataGridViewRow row,string column)=>IsCurrentCellInEditMode&&CurrentCell==row.Cells[column]&&EditingControl is TextBox box?box.Text:Convert.ToString(row.Cells[column].Value)??"";
    public string CaptureDraft()=>OrderService.Json(new GridDraft(revision,Rows.Cast<DataGridViewRow>().Select(r=>new DraftRow((string)r.Tag!,DraftText(r,"product"),DraftText(r,"quantity"),DraftText(r,"unit"),Convert.ToBoolean(r.Cells["include"].Value))).ToArray()));
    /// <summary>
    /// A draft from another revision is ignored, and rows whose id is gone are skipped. Confirmed
    /// is not stored; it is cleared when the restored quantity or unit differs from the cell. The
    /// loading flag mutes the change handler, so selection is raised explicitly for each row.
    /// </summary>
    public void RestoreDraft(string json){var draft=OrderService.Decode<GridDraft>(json);if(draft.Revision!=revision)return;loading=true;try{foreach(var value in draft.Rows){var row=Rows.Cast<DataGridViewRow>().SingleOrDefault(r=>(string)r.Tag! ==value.Id);if(row is null)continue;bool supplierCleared=Convert.ToString(row.Cells["quantity"].Value)!=value.Quantity||Convert.ToString(row.Cells["unit"].Value)!=value.Unit;row.Cells["product"].Value=value.Product;row.Cells["quantity"].Value=value.Quantity;row.Cells["unit"].Value=value.Unit;row.Cells["include"].Value=value.Included;if(supplierCleared)row.Cells["confirmed"].Value=false;SelectionChangedForItem?.Invoke(value.Id,value.Included);}}finally{loading=false;}}
    /// <summary>
    /// Stops at the first failing row, and rows saved before it stay saved.
    /// </summary>
    public bool SaveAll(){EndEdit();for(int i=0;i<Rows.Count;i++)if(!SaveRow(i))return false;return true;}
    public bool SaveRow(int index)
    {
        EndEdit(); var row = Rows[index];
        // Blank means unknown (null). Only a decimal point and a leading sign are accepted: " 2.5
        // " gives 2.5, "1,5" fails, and "-2" parses but is rejected by the <=0 check.
        try{var raw=Convert.ToString(row.Cells["quantity"].Value)?.Trim();decimal? quantity=null;if(!string.IsNullOrEmpty(raw)){if(!decimal.TryParse(raw,NumberStyles.AllowDecimalPoint|NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out var parsed)||parsed<=0)throw new ArgumentException("数量须为正数（小数点用 .）；未知请留空。");quantity=parsed;}
            // A newer stored revision means the order changed since loading, so the save throws
            // rather than overwrite it, and the grid keeps the input.
            var businessOrder=session.Orders.Get(order);string id=(string)row.Tag!;if(businessOrder.Revision!=revision)throw new InvalidOperationException("业务资料已变化。输入已保留，请核对最新资料后重新打开本页，不会覆盖新资料。");
            // If nothing differs from the stored item, only the baseline and error text are reset
            // and the service is not called.
            var old=businessOrder.Items.Single(i=>i.Id==id);bool rowChanged=old.Name!=Convert.ToString(row.Cells["product"].Value)||old.Quantity!=quantity||old.Unit!=Convert.ToString(row.Cells["unit"].Value)||(old.QuantityStatus==InformationStatus.CONFIRMED)!=Convert.ToBoolean(row.Cells["confirmed"].Value);if(!rowChanged){savedRows[id]=RowValue(row);row.ErrorText="";return true;}
            // Confirmed maps to CONFIRMED and anything else maps to UNKNOWN.
            var saved=session.PricingExperience.UpdateOrderDraft(order,revision,OrderService.DraftOf(businessOrder)with{Items=businessOrder.Items.Select(item=>item.Id!=id?item:item with{Name=Convert.ToString(row.Cells["product"].Value)??"",Quantity=quantity,Unit=Convert.ToString(row.Cells["unit"].Value)??"",QuantityStatus=Convert.ToBoolean(row.Cells["confirmed"].Value)?InformationStatus.CONFIRMED:InformationStatus.UNKNOWN}).ToArray()});
            // Taking on the returned revision lets the next row's save pass the revision check.
            revision=saved.Revision;savedRows[id]=RowValue(row);row.ErrorText="";row.Cells["save"].ToolTipText="已保存；数量或单位变化后请核对厂家价格与成本。";SaveFeedback?.Invoke("✓ "+saved.Items.Single(i=>i.Id==id).Name+"已保存。数量或单位变化后，请核对厂家价格与成本；历史报价不变。");return true;
        }catch(Exception ex){SaveFeedback?.Invoke(ex.Message);row.ErrorText=ex.Message;CurrentCell=row.Cells["quantity"];return false;}
    }
    public sealed record DraftRow(string Id,string Product,string Quantity,string Unit,bool Included);
    private sealed record GridDraft(int Revision,DraftRow[] Rows);
}
public static class ManualEntrySource
{
    /// <summary>
    /// The timestamp uses the round-trip "O" format, and a fallback label is used when no user is
    /// signed in.
    /// </summary>
    public static string Record(AppSession s,string method="人工录入")=>$"Manual Entry / {method}；录入人：{s.Auth.CurrentUser?.Id??"未登录"}；时间：{DateTime.UtcNow:O}";
}
