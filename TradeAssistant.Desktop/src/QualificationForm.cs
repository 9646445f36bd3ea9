/*
 * Edits one company qualification, starting from a blank record when none is given, and saves it
 * with its certificate files through the enterprise service on Commit.
 */
using TradeAssistant.Core;namespace TradeAssistant.Desktop;

public sealed class QualificationForm:EditorForm
{
 /// <summary>
 /// Edits one qualification certificate together with the files attached to it.
 /// </summary>
 public QualificationForm(AppSession session,Qualification? data):base("公司资质","报关专用证书要与本司编码证据一致，并随文件文件层级保留。")
 {
  data??=new();
  // The attachment ids are copied into a new list that grows as files are picked; the record
  // receives them only on Commit.
  var attachments=data.AttachmentIds.ToList();var files=new ListBox{Height=90};
  foreach(var id in attachments)files.Items.Add(session.Enterprise.GetAttachment(id).OriginalName);
  var add=new Button{Text="选择证书文件",AutoSize=true};
  add.Click+=(_,_)=>{using var dialog=new OpenFileDialog{Filter="资质文件|*.png;*.jpg;*.jpeg;*.pdf"};
   if(WorkspaceAdapter.ShowWorkspace(dialog,this)!=DialogResult.OK)return;
   // Each picked file is imported at once; if the import throws, the message goes to ErrorLabel
   // and neither list changes.
   try
   {var file=session.Enterprise.ImportAttachment(dialog.FileName,"qualification");attachments.Add(file.Id);files.Items.Add(file.OriginalName);}
   catch(Exception error){ErrorLabel.Text=error.Message;}};
  Add("证书文件",add);Add("已选择文件",files);
  var name=Input("证书名称","qualificationName",data.Name);
  var number=Input("证书编号","qualificationNumber",data.Number);
  var issuer=Input("发证机关","qualificationIssuer",data.Issuer);
  var effective=Date("生效日期",data.EffectiveDate);
  var expiry=Date("到期日期",data.ExpiryDate);
  var status=Choice("状态","qualificationStatus",["待核实","有效","已到期","停用"],data.Status);
  var notes=Input("备注","qualificationNotes",data.Notes,true);
  // Attachment ids are saved in the order they were listed, existing ones first.
  Commit=()=>session.Enterprise.SaveQualification(data with{Name=name.Text,Number=number.Text,Issuer=issuer.Text,EffectiveDate=DateValue(effective),ExpiryDate=DateValue(expiry),Status=status.Text,Notes=notes.Text,AttachmentIds=attachments.ToArray()});
 }
}
