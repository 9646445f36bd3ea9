/*
 * Reads text and numbers from grid cells for both editor forms, and maps inspection result labels
 * to their keys.
 */
using System.Windows.Forms;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed partial class InspectionEditForm:EditorForm{
  static readonly string[] ResultKeys=["PASS","FAIL","NOT_APPLICABLE","UNKNOWN"],ResultLabels=["通过","不通过","不适用","待确认"];
  public static readonly string[] States=["准备","验货中","通过 PASS","有条件通过 CONDITIONAL","不通过 FAIL","整改中","重新验货"];
  /// <summary>
  /// Labels are paired by position; a label not in the list falls back to UNKNOWN.
  /// </summary>
  static string ResultKey(string label)=>Array.IndexOf(ResultLabels,label)>=0?ResultKeys[Array.IndexOf(ResultLabels,label)]:"UNKNOWN";
  internal static string Cell(DataGridViewRow r,int i)=>Convert.ToString(r.Cells[i].Value,System.Globalization.CultureInfo.InvariantCulture)??"";
  /// <summary>
  /// Throws on empty or non-numeric text.
  /// </summary>
  internal static decimal Num(DataGridViewRow r,int i)=>decimal.Parse(Cell(r,i),System.Globalization.CultureInfo.InvariantCulture);
}
