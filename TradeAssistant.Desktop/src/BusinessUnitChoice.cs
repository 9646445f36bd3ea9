/*
 * Drop-down of registered business units, led by a placeholder entry with an empty code; Code
 * gives the selected unit's code, or empty when nothing is selected.
 */
namespace TradeAssistant.Desktop;
using TradeAssistant.Core;
public sealed class BusinessUnitChoice:ExplicitChoiceBox{
    public BusinessUnitChoice(AppSession session,string name,string code=""){
        Name=name;Width=280;DropDownStyle=System.Windows.Forms.ComboBoxStyle.DropDownList;DisplayMember=nameof(RegisteredUnit.Display);
        Items.Add(new RegisteredUnit("","待确认","","",1));Items.AddRange(session.Units.Registry().Units.Cast<object>().ToArray());SelectCode(code);
    }
    /// <summary>
    /// A code matching no entry is appended as its own entry and selected, so a stored code is
    /// shown instead of being dropped.
    /// </summary>
    public void SelectCode(string code){var unit=Items.Cast<RegisteredUnit>().FirstOrDefault(u=>u.Code==code);if(unit==null){unit=new(code,$"{code}（原记录，待核对）","","",1);Items.Add(unit);}SelectedItem=unit;}
    public string Code=>(SelectedItem as RegisteredUnit)?.Code??"";
}
