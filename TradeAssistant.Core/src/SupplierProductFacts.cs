/*
 * Pulls model, length, material and head type out of free supplier text using regexes with a 200
 * ms timeout. Each field takes the first match, or an empty string when nothing matches.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace TradeAssistant.Core;
public sealed record SupplierProductFacts(string Model,string Length,string Material,string Head){
 /// <summary>
 /// Returns every distinct material mention, deduplicated without regard to case. Parse's Material
 /// differs: it takes only the first wood or rubber term and never a steel grade.
 /// </summary>
 public static string[] MaterialCandidates(string text)=>Regex.Matches(text,@"(?:(?<![A-Za-z0-9])(?:SUS\s*)?(?:304L?|316L?|201|430)\s*(?:stainless\s*steel|不锈钢)|(?:不锈钢|stainless\s*steel)\s*(?:304L?|316L?|201|430)\b|橡木|枫木|\bmaple\b|\boak\b|\bEPDM\b|\bNBR\b)",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(200)).Cast<Match>().Select(m=>m.Value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
 /// <summary>
 /// Joins only non-empty parts, so a length with no head yields just the length.
 /// </summary>
 public string Specification=>string.Join("；",new[]{Length,Head}.Where(x=>x.Length>0));
 public static SupplierProductFacts Parse(string text){
  string Find(string pattern)=>Regex.Match(text,pattern,RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(200)).Groups["v"].Value.Trim();
  return new(
   Find(@"(?:\b(?:Model|SKU)\s*[:：]?\s*|型号\s*[:：]?\s*)(?<v>[\p{L}\p{N}]+(?:[_./×+()#-][\p{L}\p{N}]+)*)(?![\p{L}\p{N}_/×+()#-])"),
   Find(@"(?<![\d.])(?<v>\d+(?:\.\d+)?\s*(?:毫米|厘米|米|mm\b|cm\b|m\b))(?!\s*[x×*])"),
   Find(@"(?<v>橡木|枫木|\bmaple\b|\boak\b|\bEPDM\b|\bNBR\b)"),
   Find(@"(?<v>大头|小头)"));
 }
}
