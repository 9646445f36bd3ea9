/*
 * Shows a draft document's key data and preview issues, offers a PDF layout preview, and lets the
 * user mark the document reviewed. The single preview built on open supplies the issues, the PDF
 * bytes and the token later passed to Review.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core; using TradeAssistant.Documents;
namespace TradeAssistant.Desktop;
public sealed class DocumentPreviewForm:EditorForm{public DocumentPreviewForm(AppSession s,string id):base("文档预览 · 草稿 / DRAFT","核对卖方、买方、产品、金额、币种、贸易条件、付款和收款账户。正式保存后不可覆盖。"){Size=new(1050,760);
  var preview=s.Documents.Preview(id,new DocumentExporter());
  // Shown only for documents bound to a baseline, with that baseline's version number.
  var record=s.Documents.Get(id);if(record.Options.BaselineId!=null)Field("成交来源",FlowUi.Label("已确认的成交条件 · 第"+s.Baselines.Get(record.Options.BaselineId).Data.Version+"版"));
   var presented=CustomerDocumentPresentation.Project(record.Snapshot,record.Template,true);
  // Lists header and footer fields except CONTRACT.SOURCE, then each product numbered from 1 with
  // its non-empty template product fields, all under Chinese labels.
  var text=string.Join("\n",presented.Fields.Where(f=>f.Key!="CONTRACT.SOURCE"&&(record.Template.HeaderFields.Contains(f.Key)||record.Template.FooterFields.Contains(f.Key))).Select(f=>DocumentDictionary.Field(f.Key).Chinese+"："+f.Value))+
      "\n\n"+string.Join("\n\n",presented.Lines.Select((l,i)=>"产品 "+(i+1)+"\n"+string.Join("\n",l.Where(x=>x.Value.Length>0&&record.Template.ProductFields.Contains(x.Key)).Select(x=>DocumentDictionary.Field(x.Key).Chinese+"："+x.Value))));
  // A multiline TextBox needs CRLF to break lines, and MaxLength is raised above the default
  // 32767.
  var output=Input("关键交易数据","documentPreview",text.Replace("\n","\r\n"),true);output.ReadOnly=true;output.Height=360;output.MaxLength=1000000;output.TabStop=false;output.SelectionStart=0;output.SelectionLength=0;foreach(var issue in preview.Issues)Field(issue.Warning?"请注意":"需要补齐",FlowUi.Label(issue.Message));
  // Each click writes a new uniquely named PDF under the store's exports folder and opens it
  // through the shell. A failure shows in the error label.
  var open=new Button{Name="openDraftPdf",Text="打开PDF排版预览",AutoSize=true};Field("排版预览",open);open.Click+=(_,_)=>{try{var folder=Path.Combine(s.Paths.Store,"exports","document-previews");Directory.CreateDirectory(folder);var path=Path.Combine(folder,Guid.NewGuid().ToString("N")+"-DRAFT.pdf");File.WriteAllBytes(path,preview.Files.Single(f=>f.Extension=="pdf").Bytes);Process.Start(new ProcessStartInfo(path){UseShellExecute=true});}catch(Exception ex){ErrorLabel.Text=ex.Message;}};
   var confirmed=new CheckBox{Name="confirmDocument",Text="我已核对以上交易数据和文件预览",AutoSize=true};Field("用户确认",confirmed);
   // Saving is disabled while any non-warning issue remains; warnings alone still allow it.
   SaveButton.Text="确认检查完成";SaveButton.Enabled=!preview.Issues.Any(i=>!i.Warning);
 // An unchecked confirmation box aborts the commit with a message.
 Commit=()=>{if(!confirmed.Checked)throw new InvalidOperationException("请先核对并勾选确认。");s.Documents.Review(id,preview.Token);};}}
