/*
 * Keeps unsent form input as drafts in session state, keyed by user, order and route. Capture
 * walks named controls and records each supported kind as a WorkspaceInput, and Signature
 * serialises that map. Save stores the map together with a version marker. Restore applies the map
 * only when the marker equals the version fixed for that form. The version is fixed at the first
 * Save or Restore on a form, so later order revisions during the form's life do not change it.
 */
namespace TradeAssistant.Desktop;
using System.Runtime.CompilerServices; using System.Windows.Forms; using TradeAssistant.Core;
public sealed class WorkspaceDrafts {
  /// <summary>
  /// Contexts are tied to the form instance and go away with it.
  /// </summary>
  private readonly AppSession session; private readonly ConditionalWeakTable<Form,DraftContext> contexts=new();
  private sealed record DraftContext(string Version); public WorkspaceDrafts(AppSession session)=>this.session=session;
  private string Version(string order)=>order=="new-inquiry"?"new-inquiry":session.Orders.Get(order).Revision.ToString(); // A draft belongs to both the account and the specific opportunity revision.
  private string Key(string order,string route)=>"workspace-draft:"+session.Auth.CurrentUser.Id+":"+order+":"+route;
  public static string Scope(string route,Form form)=>route+":"+form.GetType().Name+":"+form.Name;
  public static Dictionary<string,WorkspaceInput> Capture(Form form)
  { Dictionary<string,WorkspaceInput> values=new(); foreach(Control control in WorkspaceAdapter.ControlsOf(form).Where(c=>c.Name.Length>0)) {
      // Read-only and password boxes are skipped. Checkboxes are kept only when their text holds
      // one of three uncertainty markers. Dates use round-trip "O" format plus the picker's
      // Checked flag.
      if(control is LineItemGrid grid) values[control.Name]=new WorkspaceInput("lines",grid.CaptureDraft(),false); else if(control is TextBox box&&!box.ReadOnly&&!box.UseSystemPasswordChar) values[control.Name]=new WorkspaceInput("text",box.Text,false); else if(control is ComboBox choice) values[control.Name]=new WorkspaceInput("choice",choice.Text,false); else if(control is DateTimePicker time) values[control.Name]=new WorkspaceInput("date",time.Value.ToString("O"),time.Checked); else if(control is WorkspaceSelection selection) values[control.Name]=new WorkspaceInput("selection","",selection.Checked); else if(control is CheckBox check&&(check.Text.Contains("预估")||check.Text.Contains("理论")||check.Text.Contains("临时值"))) values[control.Name]=new WorkspaceInput("uncertainty","",check.Checked); } return values; }
  public static string Signature(Form form)=>OrderService.Json(Capture(form));
  /// <summary>
  /// The marker prefers the first line grid's BusinessRevision. Restore compares it with the form's
  /// context version, so a draft loads only when the two strings agree.
  /// </summary>
  public void Save(string order,string route,Form form) { DraftContext context=contexts.GetValue(form,_=>new DraftContext(Version(order))); session.SaveState(Key(order,route),Signature(form)); session.SaveState(Key(order,route)+":version",WorkspaceAdapter.ControlsOf(form).OfType<LineItemGrid>().FirstOrDefault()?.BusinessRevision.ToString()??context.Version); } // The separate version marker lets a changed order reject an old draft before any control is touched.
  /// <summary>
  /// A missing or empty value counts as no draft; that includes one emptied by Clear.
  /// </summary>
  public void Restore(string order,string route,Form form) { DraftContext context=contexts.GetValue(form,_=>new DraftContext(Version(order))); string value=session.ReadState(Key(order,route)); if(string.IsNullOrEmpty(value)||session.ReadState(Key(order,route)+":version")!=context.Version) return; Dictionary<string,WorkspaceInput> values=OrderService.Decode<Dictionary<string,WorkspaceInput>>(value);
   foreach(Control control in WorkspaceAdapter.ControlsOf(form)) if(values.TryGetValue(control.Name,out WorkspaceInput? input)) {
      // A combo value missing from a DropDownList is left unchanged. Uncertainty checkboxes are
      // only ever set, never cleared.
      if(control is LineItemGrid grid&&input.Kind=="lines") grid.RestoreDraft(input.Value); else if(control is TextBox box&&!box.ReadOnly&&!box.UseSystemPasswordChar) box.Text=input.Value; else if(control is ComboBox choice) { int index=choice.FindStringExact(input.Value); if(index>=0)choice.SelectedIndex=index; else if(choice.DropDownStyle!=ComboBoxStyle.DropDownList)choice.Text=input.Value; } else if(control is DateTimePicker time&&DateTime.TryParse(input.Value,out DateTime date)) { time.Value=date;time.Checked=input.Checked; } else if(control is WorkspaceSelection selection&&input.Kind=="selection") selection.Checked=input.Checked; else if(control is CheckBox check&&input.Kind=="uncertainty"&&input.Checked) check.Checked=true; } } // Unknown or removed controls are ignored without touching the confirmed page.
  /// <summary>
  /// Only the value is emptied; the version marker stays, and Restore treats the empty value as no
  /// draft.
  /// </summary>
  public void Clear(string order,string route)=>session.SaveState(Key(order,route),"");
}
