/*
 * Lets the user attach a customs agency to one clearance record, either by picking an enabled
 * existing agency or by saving a new one from the typed fields. Selector index 0 means new; any
 * other index, minus one, points into the enabled list.
 */
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
/// <summary>
/// Each non-blank contact line is split on '|' into name, phone, messaging ID and email, and
/// missing trailing parts become empty. For example, "Li|138" gives empty third and fourth parts.
/// </summary>
public sealed class CustomsAgencyForm:EditorForm{public CustomsAgencyForm(AppSession s,ClearanceRecord r):base("报关服务方","选择已有服务方，或填写一个简单新资料。联系人一行一位：姓名|电话|微信|Email。"){var agencies=s.Sources.Agencies().Where(a=>a.Enabled).ToArray();var selector=Choice("选择已有 / 新增","agencySelect",new[]{"新增"}.Concat(agencies.Select(a=>a.Name)).ToArray(),"新增");var name=Input("公司名称","agencyName");var contacts=Input("联系人","agencyContacts",multiline:true);var ports=Input("常用 / 擅长口岸","agencyPorts");var note=Input("备注","agencyNote",multiline:true);Commit=()=>{var a=selector.SelectedIndex>0?agencies[selector.SelectedIndex-1]:s.Sources.SaveAgency(new CustomsAgency("",0,name.Text,contacts.Lines.Where(x=>!string.IsNullOrWhiteSpace(x)).Select(x=>{var b=x.Split('|');return new CustomsContact(b[0],b.ElementAtOrDefault(1)??"",b.ElementAtOrDefault(2)??"",b.ElementAtOrDefault(3)??"","");}).ToArray(),ports.Text,note.Text,true));s.Customs.SetAgency(r.Id,r.Version,a.Id,"选择本批报关服务方");};}}
