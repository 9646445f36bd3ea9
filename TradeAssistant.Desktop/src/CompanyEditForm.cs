/*
 * Edits the company profile in four sections, each with its own button that saves just that
 * section's fields, while the form's Commit saves every field at once. Each save merges the edited
 * fields into the Data of the record held in this window with a record expression, and passes that
 * record's Revision. The record returned by a save replaces the held one, so later section saves
 * and the final Commit start from the latest stored data and revision.
 */
using TradeAssistant.Core;namespace TradeAssistant.Desktop;

public sealed class CompanyEditForm:EditorForm
{
 /// <summary>
 /// Each section button saves only its own fields, applied to the data as last saved in this window;
 /// 保存 saves every field.
 /// </summary>
 public CompanyEditForm(AppSession session,EnterpriseRecord record):base("公司资料","资料作为固定文件年月目录下的快照保存；资质文件会保存并计算校验值。")
 {
  // The inputs are filled once from the data as the window opened; section saves do not reload
  // them.
  var data=record.Data;
  var cn=Input("中文名称","enterpriseChineseName",data.ChineseName);
  var en=Input("英文名称","enterpriseEnglishName",data.EnglishName);
  var code=Input("统一社会信用代码","enterpriseCreditCode",data.CreditCode);
  var person=Input("法定代表人","enterpriseLegalRepresentative",data.LegalRepresentative);
  var saveScreen=new FlowLayoutPanel{AutoSize=true};
  // Assigning the result back makes the next save send the new revision instead of the one from
  // before this save.
  FlowUi.Button(saveScreen,"只保存工商登记情况","saveCompannBasicData",()=>
   record=session.Enterprise.SaveProfile(record.Data with{ChineseName=cn.Text,EnglishName=en.Text,CreditCode=code.Text,LegalRepresentative=person.Text},record.Revision));
  Add("保存本页",saveScreen);
  var phone=Input("电话","enterprisePhone",data.Phone);
  var email=Input("邮箱","enterpriseEmail",data.Email);
  var web=Input("网站","enterpriseWebsite",data.Website);
  var address=Input("英文地址","enterpriseEnglishAddress",data.EnglishAddress);
  var saveScreenTwo=new FlowLayoutPanel{AutoSize=true};
  FlowUi.Button(saveScreenTwo,"只保存联系情况","saveCompannContactData",()=>
   record=session.Enterprise.SaveProfile(record.Data with{Phone=phone.Text,Email=email.Text,Website=web.Text,EnglishAddress=address.Text},record.Revision));
  Add("联系情况",saveScreenTwo);
  var registered=Input("注册地址","enterpriseRegisteredAddress",data.RegisteredAddress);
  var scope=Input("经营范围","enterpriseBusinessScope",data.BusinessScope,true);
  var start=Date("成立日期",data.EstablishedDate);
  // The term list comes from CompanyChoices.BusinessTerms, and the initial choice is the stored
  // BusinessTerm.
  var term=Choice("营业期限","enterpriseTerm",CompanyChoices.BusinessTerms,data.BusinessTerm);
  var end=Date("期限截止",data.TermEnd);
  // The end date can be edited only when the term is the fixed end-date option, but its value is
  // still saved either way.
  end.Enabled=term.Text=="截止日期";
  // This runs on each term change, so picking 截止日期 enables the end date and any other term
  // disables it.
  term.SelectedIndexChanged+=(_,_)=>end.Enabled=term.Text=="截止日期";
  var saveScreenThree=new FlowLayoutPanel{AutoSize=true};
  FlowUi.Button(saveScreenThree,"只保存期限和经营范围","saveCompannTermsData",()=>
   record=session.Enterprise.SaveProfile(record.Data with{RegisteredAddress=registered.Text,BusinessScope=scope.Text,EstablishedDate=DateValue(start),BusinessTerm=term.Text,TermEnd=DateValue(end)},record.Revision));
  Add("期限",saveScreenThree);
  var notes=Input("备注","enterpriseNotes",data.Notes,true);
  var saveScreenFour=new FlowLayoutPanel{AutoSize=true};
  FlowUi.Button(saveScreenFour,"只保存备注","saveCompannOtherData",()=>
   record=session.Enterprise.SaveProfile(record.Data with{Notes=notes.Text},record.Revision));
  Add("备注",saveScreenFour);
  // Commit starts from record.Data as last saved here, so profile fields this form does not show
  // carry over unchanged.
  Commit=()=>session.Enterprise.SaveProfile(record.Data with{ChineseName=cn.Text,EnglishName=en.Text,CreditCode=code.Text,LegalRepresentative=person.Text,Phone=phone.Text,Email=email.Text,Website=web.Text,EnglishAddress=address.Text,RegisteredAddress=registered.Text,BusinessScope=scope.Text,EstablishedDate=DateValue(start),BusinessTerm=term.Text,TermEnd=DateValue(end),Notes=notes.Text},record.Revision);
 }
}
/// <summary>Choice lists for company fields; BusinessTerms are the values EnterpriseService accepts.</summary>
public static class CompanyChoices{public static readonly string[] BusinessTerms=["未知","长期","截止日期"];}
