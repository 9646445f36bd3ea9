/*
 * Turns one trade message into candidate business fields, each with a certainty, the details still
 * missing and a follow-up question. Parse runs a fixed sequence of regex scans over the original
 * text, and every hit goes through the local Add helper. Add drops repeats, links the order line
 * and any matching previous question, and compares the value against known values. Afterwards,
 * short replies are mapped onto the previous round's questions, terminology-pack aliases add
 * warnings or fallback candidates, and a last pass downgrades candidates preceded by hedging or
 * negation. Every regex match goes through Matches or Has, which share a 300 ms timeout.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Text.RegularExpressions;
namespace TradeAssistant.Core;
public static class SmartParser {
 /// <summary>
 /// Stored in every returned analysis next to the terminology pack's version.
 /// </summary>
 public const string Version="SA-1.0";
 /// <summary>
 /// Resolves the order line a candidate belongs to. When the previous questions carry item ids,
 /// there must be exactly one id and it must exist on the order; otherwise the order itself must
 /// have exactly one item. Any other case gives null, and Add then marks quantity, price and
 /// specification as needing a product line.
 /// </summary>
 public static string? SingleItem(AssistContext context){var ids=context.PreviousQuestions?.ItemIds;if(ids is not null)return ids.Length==1&&context.Order.Items.Any(i=>i.Id==ids[0])?ids[0]:null;return context.Order.Items.Length==1?context.Order.Items[0].Id:null;}
 /// <summary>
 /// Number strips thousands separators and reformats invariantly, so "1,080" becomes "1080"; text
 /// that still fails to parse is returned unchanged. A scan that exceeds 300 ms throws
 /// RegexMatchTimeoutException instead of returning partial results.
 /// </summary>
 private static MatchCollection Matches(string text,string pattern)=>Regex.Matches(text,pattern,RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(300));private static bool Has(string text,string pattern)=>Regex.IsMatch(text,pattern,RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(300));private static string Number(string text)=>decimal.TryParse(text.Replace(",",""),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var n)?n.ToString(CultureInfo.InvariantCulture):text;
 /// <summary>
 /// Either comma-grouped thousands or a plain digit run, with optional decimals; anchored with ^
 /// and $ later to test whether a reply part is only a number.
 /// </summary>
 private const string N=@"(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?";
 /// <summary>
 /// Latest supplies the workflow node when no single previous question provides one; unlisted
 /// fields fall back to pricing_ready.
 /// </summary>
 public static string Who(MessageRole role)=>role switch{MessageRole.Customer=>"客户",MessageRole.Supplier=>"厂家 / 供应商",MessageRole.Logistics=>"货代 / 物流",MessageRole.Customs=>"报关 / 清关专业人员",_=>"消息发送方"};public static string Latest(string field)=>field switch{"Bank" or "Payment"=>"confirmation_ready","HS" or "Tax"=>"shipping_ready","Packing" or "Weight" or "Dimensions"=>"goods_ready",_=>"pricing_ready"};
 /// <summary>
 /// Step order matters: later steps check whether any candidate, or any Price candidate, already
 /// exists. The reply mapping, the "same as before" rule and the term fallbacks therefore only fill
 /// gaps the regex scans left.
 /// </summary>
 public static AssistAnalysis Parse(CommunicationMessage message,AssistContext context,TerminologyPack pack){
  var text=message.Original;var candidates=new List<AssistCandidate>();var warnings=new List<string>();
  // A second hit with the same field and the same raw text (ordinal compare) is ignored. Certainty
  // is Possible when the caller says so, otherwise Pending while anything is missing, otherwise
  // Recognized. A price always lacks tax status and pricing unit, so it never reaches Recognized.
  void Add(string field,string label,string raw,string value,string unit="",string currency="",bool possible=false,string[]? missing=null,string? question=null){
   // Previous questions for this field that are either general or tied to the resolved item; only
   // when exactly one remains are its id and node attached.
   if(candidates.Any(c=>c.Field==field&&c.Raw==raw))return;var catalog=context.PreviousQuestions?.Questions.Where(q=>q.Field==field&&(q.ItemId is null||q.ItemId==SingleItem(context))).ToArray();missing??=Array.Empty<string>();if(field=="Price")missing=missing.Concat(currency.Length==0?new[]{"币种"}:Array.Empty<string>()).Concat(new[]{"含税状态及计价单位"}).Distinct().ToArray();if(field=="Quantity"&&unit.Length==0)missing=missing.Concat(new[]{"数量单位"}).Distinct().ToArray();
   // A conflict is raised only for Quantity, Currency and TradeTerm, when a known value differs
   // ignoring case. For example, known Quantity "1000" against parsed "1080" sets Conflict, which
   // later adds a warning. A value stored under the bare field name takes precedence over the
   // prefixed history entries.
   var historical=context.Known.GetValueOrDefault(field,context.Known.GetValueOrDefault("历史依据:"+field,""));var confirmedHistory=context.Known.GetValueOrDefault(field,context.Known.GetValueOrDefault("历史确认:"+field,""));bool conflict=confirmedHistory.Length>0&&!string.Equals(confirmedHistory,value,StringComparison.OrdinalIgnoreCase)&&field is "Quantity" or "Currency" or "TradeTerm";var itemId=SingleItem(context);if(field is "Quantity" or "Price" or "Specification"&&itemId is null)missing=missing.Concat(new[]{"对应产品行"}).ToArray();
   candidates.Add(new(Guid.NewGuid().ToString("N"),field,label,raw,value,unit,currency,possible?CandidateCertainty.Possible:missing.Length>0?CandidateCertainty.Pending:CandidateCertainty.Recognized,missing,missing.Length==0?"已识别原文表达，尚未由用户确认用于本订单。"+(historical.Length>0?" 已有已确认资料："+historical+"；仅供核对，不替代本次确认。":""):"原文不足以形成完整业务数据；"+string.Join("、",missing)+"仍需确认。",Who(message.Role),question??$"请确认{label}是否为{value} {unit} {currency}，以及{(missing.Length>0?string.Join("、",missing):"适用产品和范围")}。",catalog?.Length==1?catalog[0].LatestNode:Latest(field),false,conflict,historical,catalog?.Length==1?catalog[0].Id:null,itemId));
  }
  // MOQ spans are collected first so the loose quantity scan can skip numbers inside them. In "MOQ
  // 500 pcs, 1000 pcs", "500 pcs" overlaps the MOQ span and only 1000 becomes a quantity.
  var moqSpans=Matches(text,@"(?:\bMOQ\b|最低起订量|最小起订量|起订量)\s*[:：=]?\s*(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?\s*(?:pcs|pieces|sets?|kg|件|根|套)?").Cast<Match>().ToArray();bool Excluded(Match match)=>moqSpans.Any(m=>match.Index<m.Index+m.Length&&match.Index+match.Length>m.Index);
  // Labelled quantities skip the MOQ check. The unit is uppercased, and an empty unit makes Add
  // ask for one.
  foreach(Match m in Matches(text,@"(?:数量|qty|quantity)\s*[:：=]?\s*(?<n>(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?)\s*(?<u>pcs|sets?|kg|ton|件|套|千克|吨)?"))Add("Quantity","数量",m.Value,Number(m.Groups["n"].Value),m.Groups["u"].Value.ToUpperInvariant());
  // Quantity: 1,080 pcs, 500pcs, 约100pcs and 100件; MOQs and other numbers are not quantities.
  foreach(Match m in Matches(text,@"(?<![a-z0-9_.])(?<a>around\s+|about\s+|approx\.?\s*|约\s*)?(?<n>(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?)(?<k>k|万)?\s*(?<u>pcs|pieces|sets?|件|套)(?![a-z])")){if(Excluded(m))continue;var value=Number(m.Groups["n"].Value);if(decimal.TryParse(value,NumberStyles.Number,CultureInfo.InvariantCulture,out var qty)&&qty<=1000000000000m)value=(qty*(m.Groups["k"].Value.Equals("k",StringComparison.OrdinalIgnoreCase)?1000m:m.Groups["k"].Value=="万"?10000m:1m)).ToString(CultureInfo.InvariantCulture);Add("Quantity","数量",m.Value,value,m.Groups["u"].Value.ToUpperInvariant(),"",m.Groups["a"].Success);}
  // Approximate counts with k or 万 and no unit: "about 5k" gives 5000 as a Possible quantity that
  // lacks an exact amount and a unit. Here, and in the loose scan above, a base value over 10^12
  // is left unscaled; there a prefix such as 约 makes the candidate Possible.
  foreach(Match m in Matches(text,@"(?:around|about|approx\.?|约)\s*(?<n>(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?)\s*(?<k>k|万)(?![a-z])")){var value=Number(m.Groups["n"].Value);if(decimal.TryParse(value,NumberStyles.Number,CultureInfo.InvariantCulture,out var qty)&&qty<=1000000000000m)value=(qty*(m.Groups["k"].Value.Equals("k",StringComparison.OrdinalIgnoreCase)?1000m:10000m)).ToString(CultureInfo.InvariantCulture);Add("Quantity","大约数量",m.Value,value,"",possible:true,missing:new[]{"精确数量","单位"});}
  // Each amount gives an Amount candidate (unit or total price unknown) plus a Currency candidate
  // whose raw text is the code as written. Repeated "USD" therefore yields one Currency entry. RMB
  // is stored as CNY.
  foreach(Match m in Matches(text,@"(?<c>USD|CNY|RMB|EUR|GBP|JPY|RUB|AED)\s*(?<n>(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?)|(?<n>(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?)\s*(?<c>USD|CNY|RMB|EUR|GBP|JPY|RUB|AED)")){var c=m.Groups["c"].Value.ToUpperInvariant().Replace("RMB","CNY");Add("Amount","金额",m.Value,Number(m.Groups["n"].Value),unit:"",currency:c,missing:new[]{"单价还是总价"});Add("Currency","币种",m.Groups["c"].Value,c);}
  foreach(Match m in Matches(text,@"(?:单价|price|unit price)\s*[:：=]?\s*(?<c>USD|CNY|EUR|GBP|JPY|RUB|AED)?\s*(?<n>(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?)"))Add("Price","单价",m.Value,Number(m.Groups["n"].Value),currency:m.Groups["c"].Value.ToUpperInvariant());
  // "30%" becomes a Payment share of 30 with unit %, because its base and trigger are unknown.
  foreach(Match m in Matches(text,@"(?<n>(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?)\s*%"))Add("Payment","比例",m.Value,Number(m.Groups["n"].Value),"%",missing:new[]{"比例对应的款项 / 条件"},question:"这是什么比例？请确认计算基数、触发条件与其他分期。");
  foreach(Match m in Matches(text,@"(?<n>(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?)\s*(?:/|per\s+|每)\s*(?<u>bag|carton|box|pallet|袋|箱|托盘)(?![a-z])"))Add("Packing","每包装数量",m.Value,Number(m.Groups["n"].Value),m.Groups["u"].Value,missing:new[]{"内装产品及单位"});
  foreach(Match m in Matches(text,@"(?<n>(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?)\s*(?<u>kg|kgs|tonnes?|tons?|千克|公斤|吨)(?![a-z])"))Add("Weight","重量",m.Value,Number(m.Groups["n"].Value),m.Groups["u"].Value,missing:new[]{"净重 / 毛重 / 每件或合计"});
  // "40 x 30 x 20 cm" becomes "40 × 30 × 20" with unit cm; the axis order stays unconfirmed.
  foreach(Match m in Matches(text,@"(?<x>(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?)\s*[x×*]\s*(?<y>(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?)\s*[x×*]\s*(?<z>(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?)\s*(?<u>mm|cm|m|毫米|厘米|米)(?![a-z])"))Add("Dimensions","尺寸",m.Value,$"{Number(m.Groups["x"].Value)} × {Number(m.Groups["y"].Value)} × {Number(m.Groups["z"].Value)}",m.Groups["u"].Value,missing:new[]{"长宽高顺序 / 内外尺寸 / 适用包装"});
  // Lead time and free time must never be treated as delivery/expiry date.
  foreach(Match m in Matches(text,@"(?<n>(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d+)?)\s*(?<free>free\s+)?(?:days?|天)(?![a-z])"))Add(m.Groups["free"].Success?"FreeTime":"LeadTime",m.Groups["free"].Success?"免费时间表达":"天数 / 周期",m.Value,Number(m.Groups["n"].Value),"天",possible:m.Groups["free"].Success,missing:m.Groups["free"].Success?new[]{"DEM / DET / 合并免费期","起算点及自然日/工作日"}:new[]{"起算条件","自然日或工作日"},question:m.Groups["free"].Success?"14天等免费期是DEM、DET还是合并？何时起算，是否包含节假日？":null);
  // A date that parses is normalised to yyyy-MM-dd. One that cannot exist, such as month 13, is
  // kept as written, marked Possible and asks for a valid date.
  foreach(Match m in Matches(text,@"(?<![a-z0-9_])\d{4}-\d{1,2}-\d{1,2}(?![a-z0-9_])")){var valid=DateOnly.TryParseExact(m.Value,"yyyy-M-d",CultureInfo.InvariantCulture,DateTimeStyles.None,out var date)||DateOnly.TryParse(m.Value,CultureInfo.InvariantCulture,out date);Add("Date","日期",m.Value,valid?date.ToString("yyyy-MM-dd"):m.Value,possible:!valid,missing:valid?new[]{"对应事件 / 时区"}:new[]{"有效日期"});}
  // Relative and month-only expressions are kept verbatim and always Possible, so no deadline is
  // derived from them.
  foreach(Match m in Matches(text,@"\b(?:before|by|after|around)\s+(?:Jan\w*|Feb\w*|Mar\w*|Apr\w*|May|Jun\w*|Jul\w*|Aug\w*|Sep\w*|Oct\w*|Nov\w*|Dec\w*)\b|\b(?:tomorrow|next week|next month)\b|明天|下周|下个月"))Add("Date","时间范围 / 相对日期",m.Value,m.Value,possible:true,missing:new[]{"年份 / 精确日期 / 时区 / 对应事件"},question:"请把这个时间范围确认成实际可用的日期、事件和时区；尚不设置截止日期。");
  // The \b boundaries keep codes inside longer words out. Up to 46 following letters, spaces or
  // hyphens become a place candidate: "FOB Shanghai port" gives TradeTerm FOB and NamedPlace
  // "Shanghai port".
  foreach(Match m in Matches(text,@"\b(?<r>EXW|FCA|FAS|FOB|CFR|CIF|CPT|CIP|DAP|DPU|DDP)\b(?:\s+(?<p>[A-Za-z][A-Za-z -]{1,45}))?")){Add("TradeTerm","贸易规则",m.Groups["r"].Value,m.Groups["r"].Value.ToUpperInvariant(),missing:new[]{"指定地点 / 规则版本 / 运输方式"});if(m.Groups["p"].Success)Add("NamedPlace","地点候选",m.Groups["p"].Value,m.Groups["p"].Value.Trim(),possible:true,missing:new[]{"正式地点名称及范围"});}
  // The place runs after the colon up to the next comma, semicolon or line break, at most 80
  // characters.
  foreach(Match m in Matches(text,@"(?:port|destination|目的港|起运港|地点)\s*[:：]\s*(?<p>[^,，;；\r\n]{1,80})"))Add("NamedPlace","地点候选",m.Value,m.Groups["p"].Value.Trim(),possible:true);
  foreach(Match m in Matches(text,@"\b(?:20GP|40GP|40HQ|40HC)\b"))Add("Container","柜型表达",m.Value,m.Value.ToUpperInvariant(),missing:new[]{"柜量 / 实际限制 / 货代确认"});
  // Remaining recognised business expressions stay source evidence; they never alter core data by themselves.
  foreach(var item in new[]{("Bank","银行相关内容",@"(?:bank|swift|账户|账号)\s*[:：]?[^\r\n,，;；]{0,100}"),("HS","商品编码候选",@"(?:HS\s*(?:code)?|商品编码)\s*[:：]?\s*\d{4,12}"),("Specification","规格 / 材质",@"(?:规格|材质|specification|material)\s*[:：]\s*[^\r\n,，;；]{1,150}"),("Tax","税费责任表达",@"包税|税费|tax\s+included|duties\s+included")})
    foreach(Match m in Matches(text,item.Item3))Add(item.Item1,item.Item2,m.Value,m.Value,possible:true,missing:new[]{"专业 / 适用对象确认"},question:item.Item1=="Bank"?"请通过已知可靠渠道和管理员核验银行账户；聊天内容不能直接改收款账户。":null);
  // A brief reply to a quotation can become a candidate only when a previous question identifies the price slot.
  var parts=text.Split(new[]{',','，',';','；','\n'},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Where(x=>x.Length>0).ToArray();var questions=context.PreviousQuestions?.Questions??Array.Empty<AssistQuestion>();
  // Parts are paired with questions by position only when their counts match. With questions
  // [Quantity, Price] and text "1000, 12.5", the second part gives a Price of 12.5; non-price
  // questions get nothing here.
  if(questions.Length>0&&parts.Length==questions.Length)for(int i=0;i<parts.Length;i++){var q=questions[i];if(candidates.Any(c=>c.QuestionId==q.Id))continue;if(q.Field=="Price"&&Has(parts[i],$@"^{SmartParser.N}$"))Add("Price","按上一轮问题识别的单价",parts[i],Number(parts[i]),currency:"",possible:true,missing:new[]{"币种","含税状态及计价单位"});}
  // Fallback when counts differ: if exactly one question asks for a price and exactly one part is
  // a bare number, that number becomes a Possible price that still needs linking to the question.
  if(!candidates.Any(c=>c.Field=="Price")&&questions.Count(q=>q.Field=="Price")==1&&parts.Count(p=>Has(p,$@"^{SmartParser.N}$"))==1){var p=parts.Single(p=>Has(p,$@"^{SmartParser.N}$"));Add("Price","可能回复单价问题",p,Number(p),possible:true,missing:new[]{"币种","含税状态及计价单位","是否对应单价问题"});}
  // "Same as before" is only a candidate, and only when exactly one previous question and a known value identify it.
  if(candidates.Count==0&&questions.Length==1&&Has(text,@"same as (?:before|last time)|和上次一样|同上|按上次")){var field=questions[0].Field;var value=context.Known.GetValueOrDefault(field)??context.Known.GetValueOrDefault("历史确认:"+field);if(!string.IsNullOrWhiteSpace(value)&&value.Length<500)Add(field,"根据已有上下文的候选",text,value,possible:true,missing:new[]{"本次是否明确沿用已有条件"},question:$"您说沿用上次，是否指{questions[0].Text}：{value}？请明确适用产品、单位和范围。");}
  // Aliases containing any non-ASCII character match anywhere in the text. ASCII aliases must not
  // touch letters or digits on either side, which keeps "CIF" out of "CIFS". Only terms with
  // RiskLevel 3 or more produce warnings, but all matched terms go into the result.
  var terms=pack.Terms.Where(t=>t.Aliases.Any(alias=>Has(text,alias.Any(c=>c>127)?Regex.Escape(alias):@"(?<![a-z0-9])"+Regex.Escape(alias)+@"(?![a-z0-9])"))).ToArray();foreach(var t in terms.Where(t=>t.RiskLevel>=3))warnings.Add(t.Chinese+"："+t.Explanation+" "+t.Question+" 这不是违法或合规结论。");if(candidates.Any(c=>c.Conflict))warnings.Add("原文与已有订单 / 成交资料不同；两份来源都保留，请核实后通过变更流程处理。");
  // Matched terms become candidates only when nothing else was found; their raw value is the term
  // id.
  if(candidates.Count==0)foreach(var term in terms)Add("Other",term.Chinese,term.Id,term.Explanation,missing:new[]{term.Context},question:term.Question,possible:term.Ambiguous);
  // Every candidate then goes through the hedging pass, which checks up to 35 characters before
  // the first occurrence of its raw text. In "3-5 pcs", the "3-" in front of "5 pcs" makes that
  // quantity Possible. If the raw text is not found, the whole message is checked.
  if(candidates.Count==0)Add("Other","尚需解释的原文",text,text,missing:new[]{"对方指的具体事项"},question:"请说明这段话涉及哪项产品、费用或安排，以及需要我确认什么？",possible:true);
  // Negative and uncertain expressions weaken the candidate without changing the received wording.
  for(int i=0;i<candidates.Count;i++){var c=candidates[i];var idx=text.IndexOf(c.Raw,StringComparison.OrdinalIgnoreCase);var before=idx<0?text:text.Substring(Math.Max(0,idx-35),Math.Min(35,idx));if(Has(before,@"around|about|approx|maybe|not\s|could|\d\s*[-–~]\s*$|[-−]\s*$|约|大概|可能|不是|不确定|预计"))candidates[i]=c with{Certainty=CandidateCertainty.Possible,Missing=c.Missing.Concat(new[]{"准确值 / 否定范围"}).Distinct().ToArray()};}
  // Candidate review includes the terms entering generation. Audit parameters record the parser/pack versions.
  return new(Guid.NewGuid().ToString("N"),message.Id,context,candidates.ToArray(),terms,warnings.ToArray(),$"识别到{candidates.Count}项表达；请先看待确认项。原文识别不等于交易条件已经确认。",Version,pack.Version);
 }
}
