/*
 * Hosts editor forms inside the nearest MainWorkspace instead of as modal dialogs, falling back to
 * ShowDialog when no workspace ancestor exists or the form is protected. When embedded, a form
 * becomes a borderless docked child, gets the workspace's evidence policy and styling, and has its
 * cancel buttons hidden. ContextKey turns the current selection state under a control into a
 * stable hash.
 */
namespace TradeAssistant.Desktop; using System.Security.Cryptography;using System.Text;using System.Drawing;using TradeAssistant.Core;
public static class WorkspaceAdapter{public static MainWorkspace? Find(Control? c){while(c is not null){if(c is MainWorkspace w)return w;c=c.Parent;}return null;}
public static DialogResult ShowWorkspace(this CommonDialog dialog,IWin32Window? owner=null)=>dialog.ShowDialog(owner);
public static DialogResult ShowWorkspace(this Form form,IWin32Window? owner=null){var w=Find(owner as Control);return w is not null&&!IsProtected(form)?w.RunEmbedded(form,owner as Control):form.ShowDialog(owner);}
/// <summary>
/// The match is an ordinal substring test on the type name. PackagingConfirmationForm is exempted
/// even though its name contains "Confirm".
/// </summary>
public static bool IsProtected(Form f)=>f is not PackagingConfirmationForm&&new[]{"Acceptance","Confirm","Preview","Recovery","Void","Delete","Finalize"}.Any(x=>f.GetType().Name.Contains(x,StringComparison.Ordinal));
/// <summary>
/// Yields every descendant in depth-first pre-order, excluding the root itself.
/// </summary>
public static IEnumerable<Control> ControlsOf(Control root)=>root.Controls.Cast<Control>().SelectMany(c=>new[]{c}.Concat(ControlsOf(c)));
/// <summary>
/// Only combo boxes and list views contribute; other controls yield "" and are filtered out. The
/// same origin with the same selections always gives the same hex string.
/// </summary>
public static string ContextKey(Control? origin){if(origin is null)return "current";var parts=ControlsOf(origin).Select(c=>c switch{ComboBox b=>b.Name+"="+Text(b.SelectedItem),ListView l=>l.Name+"="+string.Join(";",l.SelectedItems.Cast<ListViewItem>().Select(i=>Text(i.Tag))),_=>""}).Where(x=>x.Length>0);return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(origin.GetType().Name+":"+origin.Name+":"+string.Join("|",parts))));}
/// <summary>
/// WinForms refuses to add a top-level form to a parent's Controls, so TopLevel must be turned off
/// first.
/// </summary>
public static void Embed(Form form,Control parent){form.TopLevel=false;form.FormBorderStyle=FormBorderStyle.None;
 form.MinimumSize = Size.Empty;
 form.Dock=DockStyle.Fill;parent.Controls.Add(form);var current=Find(parent);
 if(current!=null) WorkspaceEvidencePolicy.Apply(form,current.Session);
 form.Show();
 if(form is SpecFieldForm or CommonPackingForm or PackagingConfirmationForm or LoadingCapabilityForm or SupplierPriceForm or DocumentOptionsForm or GuidedInquiryForm or GuidedSupplyPlanForm or GuidedCandidateForm or GuidedBuyerForm or GuidedProductForm or GuidedMatchFieldForm or MasterEditForm or OrderEditForm or SimplePricingRulesForm)((EditorForm)form).EnableQuestionMode();if(form is EditorForm ef)WorkspaceStyle.Primary(ef.SaveButton);
 // Cancel buttons are hidden, and a click on one closes the embedded form.
 foreach (var b in ControlsOf(form).OfType<Button>().Where(b => b.DialogResult == DialogResult.Cancel)) { Control ctl = b; ctl.Click += (_,_) => form.Close(); ctl.Visible = false; }}
/// <summary>
/// Prefers an Id property's value, then ToString, then "" for null.
/// </summary>
internal static string Text(object? value)=>value?.GetType().GetProperty("Id")?.GetValue(value)?.ToString()??value?.ToString()??"";}
public sealed record WorkspaceInput(string Kind,string Value,bool Checked=false);
