/*
 * Records a question about destination rules or special risk against one clearance record, either
 * updating an existing check or adding a new one, together with its status, source institution,
 * date, confirmer and result.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core; using TradeAssistant.Documents;
namespace TradeAssistant.Desktop;
public sealed class CustomsCheckForm:EditorForm{public CustomsCheckForm(AppSession s,ClearanceRecord r):base("目的国要求 / 特殊风险核验","不确定时向进口商、清关代理或目的国官方渠道确认。软件不作法律结论。"){var old=r.Checks;var select=Choice("已有问题 / 新问题","regulatorySelect",new[]{"新问题"}.Concat(old.Select(c=>c.Question)).ToArray(),"新问题");var kind=Choice("类型","regulatoryKind",new[]{"目的国要求","贸易限制 / 特殊风险"},"目的国要求");var country=Input("地区","regulatoryCountry");var question=Input("需要确认什么","regulatoryQuestion");var status=Choice("状态","regulatoryStatus",new[]{"待核验","已核验","存在问题"},"待核验");var critical=new CheckBox{Text="本问题在申报前必须确认",AutoSize=true};Field("关键程度",critical);
var sources=s.Sources.List();var source=Choice("来源","regulatorySource",sources.Select(x=>x.Institution).ToArray(),sources[0].Institution);
// An existing question keeps its Id, while a new one gets a 32-hex-digit GUID. The status index is
// cast straight to RegulatoryCheckStatus, so the three choices must follow the enum order. A check
// that is still pending (index 0) carries no evidence; otherwise the result text fills both text
// slots of the evidence.
var date=DateInput("查询日期","regulatoryDate");var who=Input("确认人","regulatoryWho");var result=Input("结果及依据","regulatoryResult",multiline:true);Commit=()=>{var a=sources[source.SelectedIndex];s.Customs.SaveCheck(r.Id,r.Version,new RegulatoryCheck(select.SelectedIndex>0?old[select.SelectedIndex-1].Id:Guid.NewGuid().ToString("N"),kind.SelectedIndex==0?"CountryRequirement":"TradeRestriction",country.Text,question.Text,(RegulatoryCheckStatus)status.SelectedIndex,status.SelectedIndex==0?null:new ProfessionalEvidence(result.Text,a.Id,a.Version,DateValue(date),who.Text,result.Text,Array.Empty<string>()),critical.Checked),"用户记录外部核验结果");};}}
