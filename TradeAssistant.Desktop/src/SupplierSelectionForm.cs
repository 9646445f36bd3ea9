/*
 * A dialog in which the user picks an enabled supplier from the master records, or records a new
 * one in a nested editor, which then becomes the selection. Load refills the list and selects the
 * given id, falling back to the first entry. Commit stores the chosen id in SupplierId and throws
 * when nothing is selected.
 */
using TradeAssistant.Core;
using static System.Windows.Forms.DialogResult;

namespace TradeAssistant.Desktop;

public sealed class SupplierSelectionForm:EditorForm
{
    public string? SupplierId{get;private set;}
    public SupplierSelectionForm(AppSession s):base("准备向哪家厂家询问？","选择一家已有厂家，或者记录新厂家。")
    {
        var supplier=new ComboBox{Name="sourceSupplier",DropDownStyle=ComboBoxStyle.DropDownList,DisplayMember="Name"};Field("厂家",supplier);Load();
        var add=new LinkLabel{Text="记录一家新厂家",AutoSize=true};Field("",add);add.LinkClicked+=(_,_)=>{using var form=new MasterEditForm(s,"supplier",null);if(WorkspaceAdapter.ShowWorkspace(form,this)==OK)Load(form.Saved?.Id);};
        void Load(string? id=null){supplier.Items.Clear();supplier.Items.AddRange(s.Masters.Search("supplier").Where(x=>x.Enabled).ToArray());if(supplier.Items.Count>0)supplier.SelectedItem=supplier.Items.Cast<MasterRecord>().FirstOrDefault(x=>x.Id==id)??supplier.Items[0];}
        SaveButton.Text="下一步：准备询价";Commit=()=>{SupplierId=(supplier.SelectedItem as MasterRecord)?.Id??throw new ArgumentException("请先选择或记录一家厂家。");};
    }
}
