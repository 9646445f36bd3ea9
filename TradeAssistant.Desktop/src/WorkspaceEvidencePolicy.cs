/*
 * Sorts forms into evidence tiers. For the few form types listed in ManualFields, it attaches a
 * manual-entry source to the named text boxes.
 */
namespace TradeAssistant.Desktop;
using TradeAssistant.Core; using System.Windows.Forms;
/// <summary>
/// The ManualFields check comes first, so a listed form is ImportantInformation even if it is also
/// a guided type. Apply does nothing unless the form is an EditorForm with a listed type name.
/// </summary>
public static class WorkspaceEvidencePolicy { public static WorkspaceEvidenceTier Tier(Form form)=>(ManualFields.ContainsKey(form.GetType().Name)?WorkspaceEvidenceTier.ImportantInformation:form is GuidedProductForm or GuidedMatchFieldForm or GuidedSupplyPlanForm or SupplierPriceForm?WorkspaceEvidenceTier.EvidenceCandidate:WorkspaceEvidenceTier.OrdinaryRecord); public static void Apply(Form form,AppSession session){if(form is not EditorForm editor||!ManualFields.TryGetValue(form.GetType().Name,out string[]? names))return;foreach(TextBox box in WorkspaceAdapter.ControlsOf(form).OfType<TextBox>().Where(t=>names.Contains(t.Name)))editor.SupplyManualSource(box,()=>ManualEntrySource.Record(session,"人工录入"));}
 /// <summary>
 /// Keys are matched against GetType().Name, so renaming a form class silently drops it from this
 /// table.
 /// </summary>
 private static readonly Dictionary<string,string[]> ManualFields=new(){["SpecFieldForm"]=["specSource"],["VariantFieldsForm"]=["variantSource"],["CommonPackingForm"]=["packEvidence"],["PackagingConfirmationForm"]=["packingSource"],["LoadingCapabilityForm"]=["capabilitySource"]};}
