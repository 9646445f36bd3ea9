/*
 * Shows every business document for the order behind one quote, and rebuilds the whole window from
 * session services after each action. Reload finds the order from the quote's pricing version. It
 * adds creation buttons for each document type and language, then one row per existing document
 * whose buttons depend on its state: editing and checks for DRAFT or REVIEWED, and opening, export
 * and events for the rest. Every button runs through Run, which reloads after success. In guided
 * mode, Simplify hides all of that in a panel and adds a picker. The picker's main button finds a
 * button inside the hidden panel by its Name and clicks it, so the button names are the link
 * between the two views.
 */
using System.Diagnostics;
using TradeAssistant.Core;
using TradeAssistant.Documents;
namespace TradeAssistant.Desktop;
/// <summary>
/// selectedType and selectedLanguage live outside body, so the guided picker's choice survives each
/// Reload. body is the only container that is cleared and refilled.
/// </summary>
public sealed class DocumentHubForm:Form{readonly AppSession session;readonly string quoteId;readonly bool guided;DocumentType selectedType=DocumentType.Contract;string selectedLanguage="en";readonly FlowLayoutPanel body=new(){Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new(20)};
 /// <summary>
 /// Reload is called directly here rather than through Run, so an exception while building the
 /// first view escapes the constructor instead of appearing in a message box.
 /// </summary>
 public DocumentHubForm(AppSession s,string quote,bool guided=false){session=s;quoteId=quote;this.guided=guided;Text="上拓外贸业务助手 · 成交文件与历史";Size=new(1050,760);UiAppearance.ApplyWindow(this);Controls.Add(body);Reload();}
 /// <summary>
 /// Reload runs only when the action returns normally. It also runs when a dialog inside the action
 /// was cancelled. An exception skips the reload and shows only its message.
 /// </summary>
 void Run(Action action){try{action();Reload();}catch(Exception e){MessageBox.Show(this,e.Message,"请检查",MessageBoxButtons.OK,MessageBoxIcon.Information);}}
 /// <summary>
 /// The name given here is the key that Simplify's Prepare later searches for with Descendants, so
 /// renaming a button breaks the guided mode.
 /// </summary>
 void Button(Control parent,string label,string name,Action action)=>FlowUi.Button(parent,label,name,()=>Run(action));
 /// <summary>
 /// The old children are disposed before Clear because clearing a WinForms collection only detaches
 /// controls and does not dispose them. In guided mode this also disposes the hidden panel that
 /// Simplify built.
 /// </summary>
 void Reload(){foreach(var child in body.Controls.Cast<Control>().ToArray())child.Dispose();body.Controls.Clear();var order=session.Pricing.Get(quoteId).Version.OrderId;body.Controls.Add(FlowUi.Label("业务文件分类型、分版本保存。正式发送优先使用PDF；内部文件请勿发给客户。",15));body.Controls.Add(FlowUi.Label("商业发票（Commercial Invoice，CI）与装箱单（Packing List，PL）仅接受成交快照及本批实际出货数据。请在订单的“分批发货 / 运输”中确认实际装货并创建本批文件。",10));
 // A fresh row panel capped at 950 pixels wide lets its buttons wrap onto further lines.
 if(session.Negotiation.Current(order)!=null)Button(body,"采购合同 / 成交原件","coreContracts",()=>{using var form=new CoreContractForm(session,order);form.ShowWorkspace(this);});var row=new FlowLayoutPanel{AutoSize=true,MaximumSize=new(950,0)};body.Controls.Add(row);
 // Contract gets three languages and the other five types get two each, giving 13 creation
 // buttons. The template is the highest Version among ACTIVE templates with matching type and
 // language. First throws when none exists, and Run shows that message. Nothing is created unless
 // the options dialog returns OK.
 foreach(var type in new[]{DocumentType.Quotation,DocumentType.PI,DocumentType.Contract,DocumentType.CostSheet,DocumentType.PurchaseProduction,DocumentType.InspectionRecord}){foreach(var language in type==DocumentType.Contract?new[]{"zh","en","zh-en"}:new[]{"en","zh-en"}){Button(row,"新建"+(type switch{DocumentType.Quotation=>"报价单",DocumentType.PI=>"形式发票",DocumentType.Contract=>"销售合同",DocumentType.CostSheet=>"内部成本表",DocumentType.PurchaseProduction=>"内部采购/生产任务单",_=>"内部验货记录"})+(language=="en"?"（英文）":language=="zh"?"（中文）":"（双语）"),"newDocument-"+type+"-"+language,()=>{using var form=new DocumentOptionsForm(session,DocumentOptionsForm.ForNewDocument(session,quoteId,type),type==DocumentType.Quotation);if(form.ShowWorkspace(this)==DialogResult.OK){var template=session.Documents.Templates().OrderByDescending(t=>t.Version).First(t=>t.DocumentType==type&&t.Language==language&&t.Status=="ACTIVE");session.Documents.Create(quoteId,template.TemplateId,template.Version,form.Result);}});}}
 // The warnings from baselines and shipments are placed above the document's header line. The
 // baseline version is appended only when the options carry a BaselineId. Each document then
 // starts its own button row.
 foreach(var d in session.Documents.List(order)){foreach(var issue in session.Baselines.DocumentWarnings(d.Id).Concat(session.Documents.ShipmentWarnings(d.Id)))body.Controls.Add(FlowUi.Label(issue.Message,10));body.Controls.Add(FlowUi.Label(d.Number+" · "+d.State+" · 模板V"+d.Template.Version+(d.Options.BaselineId==null?"":" · 成交条件V"+session.Baselines.Get(d.Options.BaselineId).Data.Version),13));row=new FlowLayoutPanel{AutoSize=true,MaximumSize=new(950,0)};body.Controls.Add(row);
  // The comparison skips this document, VOID documents and internal types. If d itself is
  // internal, the filter removes everything and the "none" message appears. Each listed document
  // shows only its failed checks, so one with no failures appears as a bare number.
  Button(row,"跨文件一致性检查","compareDocument-"+d.Id,()=>{var others=session.Documents.List(order).Where(x=>x.Id!=d.Id&&x.State!=DocumentState.VOID&&!ExtendedDocumentRules.Internal(x.Type)&&!ExtendedDocumentRules.Internal(d.Type)).ToArray();var lines=others.Select(x=>x.Number+"\n"+string.Join("\n",session.Documents.Compare(d.Id,x.Id).Where(c=>!c.Passed).Select(c=>c.Field+" / "+c.Kind+"："+c.Explanation)));MessageBox.Show(this,others.Length==0?"暂无同业务其他客户文件。":string.Join("\n\n",lines),"按数据来源检查差异");});
         // Only an Admin sees this, and only for a Contract whose options include contract
         // details.
         if(d.Type==DocumentType.Contract&&d.Options.Contract!=null&&session.Auth.CurrentUser?.Role==UserRole.Admin)Button(row,"登记企业审核方案","saveLegalDefault-"+d.Id,()=>session.Documents.SaveLegalDefault(d.Options.Contract.Choices,d.Options.Contract.ReviewReference));
  // All saves in this branch pass d.Revision as it was captured during the last Reload.
  if(d.State is DocumentState.DRAFT or DocumentState.REVIEWED){if(!ContractBusinessService.Managed(d.Type))Button(row,"填写 / 同步资料","editDocument-"+d.Id,()=>{using var form=new DocumentOptionsForm(session,DocumentOptionsForm.ForEditing(session,d),d.Type==DocumentType.Quotation);if(form.ShowWorkspace(this)==DialogResult.OK)session.Documents.Save(d.Id,d.Revision,form.Result);});
   Button(row,"自动检查与预览","previewDocument-"+d.Id,()=>{using(var preview=new DocumentPreviewForm(session,d.Id))preview.ShowWorkspace(this);});
   // The section index picks both the label and the section that ContractDetailsForm opens. The
   // with-expression replaces only Contract and keeps the other options.
   if(d.Type==DocumentType.Contract)foreach(var section in new[]{0,1,2,3})Button(row,new[]{"质量与验货","付款计划","法律选择","条款审核"}[section],"contractSection-"+section+"-"+d.Id,()=>{using var form=new ContractDetailsForm(session,d,section);if(form.ShowWorkspace(this)==DialogResult.OK)session.Documents.Save(d.Id,d.Revision,d.Options with{Contract=form.Result});});
   if(ExtendedDocumentRules.Internal(d.Type))Button(row,"内部记录资料","internalDetails-"+d.Id,()=>{using var form=new InternalDocumentForm(d.Options.Internal);if(form.ShowWorkspace(this)==DialogResult.OK)session.Documents.Save(d.Id,d.Revision,d.Options with{Internal=form.Result});});
   // All issues drive the repair buttons below, but at most eight are shown as labels.
   var issues=session.Documents.Validate(d.Id);foreach(var issue in issues.Take(8))body.Controls.Add(FlowUi.Label(issue.Message,10));
   // The true argument selects the seller side and false (next line) the buyer side. After OK, the
   // existing options are saved again unchanged.
   if(issues.Any(i=>i.Target=="SELLER"))Button(row,"现在填写企业资料","repairSeller-"+d.Id,()=>{using var form=new DocumentPartyForm(session,order,true);if(form.ShowWorkspace(this)==DialogResult.OK)session.Documents.Save(d.Id,d.Revision,d.Options);});
   if(issues.Any(i=>i.Target=="BUYER"))Button(row,"现在填写客户资料","repairBuyer-"+d.Id,()=>{using var form=new DocumentPartyForm(session,order,false);if(form.ShowWorkspace(this)==DialogResult.OK)session.Documents.Save(d.Id,d.Revision,d.Options);});
   // Bank repair is offered only to an Admin, even when a BANK issue exists.
   if(issues.Any(i=>i.Target=="BANK")&&session.Auth.CurrentUser?.Role==UserRole.Admin)Button(row,"现在维护企业银行账户","repairBank-"+d.Id,()=>{using var form=new EnterpriseForm(session);form.ShowWorkspace(this);});
   if(issues.Any(i=>i.Target is "PRODUCT" or "QUOTE"))Button(row,"返回业务与报价完善","repairQuote-"+d.Id,()=>{using var form=new OrderOverviewForm(session,order);form.ShowWorkspace(this);});
   // Finalizing is offered only from REVIEWED, not from DRAFT.
   if(d.State==DocumentState.REVIEWED)Button(row,"保存正式文件（FINAL）","finalDocument-"+d.Id,()=>session.Documents.FinalizeDocument(d.Id,new DocumentExporter()));
   }else{
    // The else branch covers FINAL, SENT, VOID and any other state. The PDF is copied under the
    // store's exports folder with a GUID suffix, so repeated opens never reuse a file name.
    // UseShellExecute hands it to the system's default viewer. The success box appears only if
    // Verify returns without throwing.
    if(d.State is DocumentState.FINAL or DocumentState.SENT)Button(row,"打开已生成PDF","openFinalDocument-"+d.Id,()=>{var bytes=session.Documents.ReadFile(d.Id,"pdf");var dir=Path.Combine(session.Paths.Store,"exports","document-previews");Directory.CreateDirectory(dir);var fileName=Path.Combine(dir,d.Number+"-"+Guid.NewGuid().ToString("N")+".pdf");File.WriteAllBytes(fileName,bytes);System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fileName){UseShellExecute=true});});Button(row,"检查文件完整性","verifyDocument-"+d.Id,()=>{session.Documents.Verify(d.Id);MessageBox.Show(this,"正式文件校验通过。");});
    // Contract-family types export as pdf and docx, and every other type as pdf and xlsx. VOID
    // documents get no export buttons.
    foreach(var ext in d.Type is DocumentType.Contract or DocumentType.PurchaseContract or DocumentType.ContractAmendment?new[]{"pdf","docx"}:new[]{"pdf","xlsx"})if(d.State!=DocumentState.VOID)Button(row,"导出 "+ext.ToUpperInvariant(),"exportDocument-"+ext+"-"+d.Id,()=>{using var dialog=new SaveFileDialog{Filter=ext+"|*."+ext,FileName=d.Number+"."+ext,OverwritePrompt=true};if(dialog.ShowWorkspace(this)==DialogResult.OK)session.Documents.Export(d.Id,ext,dialog.FileName);});
    // Supplier confirmation is recorded only when a confirmation text dialog returns OK. The sent
    // and void events are both handled by DocumentEventForm, selected by its boolean.
    if(d.Type==DocumentType.PurchaseContract&&d.State!=DocumentState.VOID)Button(row,"厂家已确认","supplierConfirmed-"+d.Id,()=>{using var text=new DealTextForm("厂家确认","请输入厂家明确确认依据","");if(text.ShowWorkspace(this)==DialogResult.OK)session.Contracts.ConfirmSupplier(d.Id,text.Value);});if((d.Type==DocumentType.Contract||d.Type==DocumentType.PurchaseContract)&&d.State!=DocumentState.VOID)Button(row,"补充协议 / 变更建议","amendment-"+d.Id,()=>{using var box=new ContractAmendmentForm(session,d.Id);box.ShowWorkspace(this);});if(d.State!=DocumentState.VOID){Button(row,"标记已发送","sentDocument-"+d.Id,()=>{using var box=new DocumentEventForm(session,d.Id,true);box.ShowWorkspace(this);});Button(row,"作废并保留原件","voidDocument-"+d.Id,()=>{using var box=new DocumentEventForm(session,d.Id,false);box.ShowWorkspace(this);});}
    // This button is not limited by the VOID state. The new version uses the newest ACTIVE
    // template for the same type and language, reuses d.Options, and passes d.Id along.
    if(!ContractBusinessService.Managed(d.Type))Button(row,"创建下一版本","reviseDocument-"+d.Id,()=>{if(session.Documents.WasSent(d.Id))MessageBox.Show(this,"旧版本曾对外发送，请确保相关方收到新版本。");var active=session.Documents.Templates().OrderByDescending(t=>t.Version).First(t=>t.DocumentType==d.Type&&t.Language==d.Template.Language&&t.Status=="ACTIVE");session.Documents.Create(quoteId,active.TemplateId,active.Version,d.Options,d.Id);});}}
   // Simplify must run last because it moves every control already built into its hidden panel.
   if(guided)Simplify(order);}
 /// <summary>
 /// With a null draft, only a prompt is shown. Warnings are dropped, and duplicates are merged by
 /// message, so the count is of distinct messages. For example, three issues sharing two messages
 /// report 2. The upgrade button appears whenever ContentVersion differs from the literal. The
 /// new-account currency falls back to USD when the snapshot has none. BankConfirmForm opens only
 /// when the edit returned OK with a preview.
 /// </summary>
 void ShowReadiness(FlowLayoutPanel panel,DocumentRecord? d){foreach(var child in panel.Controls.Cast<Control>().ToArray())child.Dispose();panel.Controls.Clear();if(d==null){panel.Controls.Add(FlowUi.Label("先建立文件草稿，软件会逐项列出需要补齐的内容。",10));return;}panel.Controls.Add(FlowUi.Label("已准备的信息",14));panel.Controls.Add(FlowUi.Label(d.Snapshot.Lines.Length+" 项产品 · 合计："+d.Snapshot.Fields.GetValueOrDefault("QUOTE.TOTAL","")+" "+d.Snapshot.Fields.GetValueOrDefault("QUOTE.CURRENCY","")+"\n产品、数量及已有交易条件已带入，预览时逐项核对。",10));var prepared=FlowUi.Label(string.Join("；",d.Snapshot.Lines.Select(l=>l.GetValueOrDefault("PRODUCT.NAME","")+" / "+l.GetValueOrDefault("PRODUCT.QUANTITY","")+" "+l.GetValueOrDefault("PRODUCT.UNIT","")))+"\n付款："+d.Snapshot.Fields.GetValueOrDefault("PAYMENT.TERMS","")+"\n贸易条件："+d.Snapshot.Fields.GetValueOrDefault("TRADE.TERM",""),10);prepared.Visible=false;var showPrepared=new CheckBox{Name="documentShowPreparedDetails",Text="查看已带入的产品和交易条件",AutoSize=true};showPrepared.CheckedChanged+=(_,_)=>prepared.Visible=showPrepared.Checked;panel.Controls.Add(showPrepared);panel.Controls.Add(prepared);var issues=session.Documents.Validate(d.Id).Where(i=>!i.Warning).ToArray();panel.Controls.Add(FlowUi.Label(issues.Length==0?"✓ 必要资料已具备，请预览并核对。":"还缺的信息（补齐后留在此处）",14));var issueDetails=new FlowLayoutPanel{Name="documentReadinessDetails",AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Visible=false,MaximumSize=new(900,0)};foreach(var issue in issues.DistinctBy(i=>i.Message))issueDetails.Controls.Add(FlowUi.Label("⚠ "+issue.Message,10));if(issues.Length>0){panel.Controls.Add(FlowUi.Label("还有 "+issues.DistinctBy(i=>i.Message).Count()+" 项需要核对。请从下方对应入口补齐；未审核的合同条款仍可保留在草稿中，不能正式发布。",10));var showIssues=new CheckBox{Name="documentShowReadinessDetails",Text="展开具体缺项",AutoSize=true};showIssues.CheckedChanged+=(_,_)=>issueDetails.Visible=showIssues.Checked;panel.Controls.Add(showIssues);panel.Controls.Add(issueDetails);}if(d.Template.ContentVersion!="BIZ-OUT-1.1")Button(panel,"采用新版对外格式（保留原草稿）","documentUpgradeTemplate",()=>session.Documents.UseCurrentTemplate(d.Id,d.Revision));Button(panel,"现在核对产品英文描述","documentEnglish",()=>{using var form=new DocumentEnglishForm(session,d);form.ShowWorkspace(this);});if(ExtendedDocumentRules.Bank(d.Type)){Button(panel,"核对本次汇款所需银行资料","documentPaymentInstructions",()=>{using var form=new PaymentInstructionForm(session,d);form.ShowWorkspace(this);});if(session.Auth.Can(Permission.ManageBank)){Button(panel,"现在新增企业收款账户","documentAddBank",()=>{using var edit=new BankEditForm(session,new(){Currency=d.Snapshot.Fields.GetValueOrDefault("QUOTE.CURRENCY","USD"),TestOnly=session.Beta.IsTest(d.OrderId)});if(edit.ShowWorkspace(this)==DialogResult.OK&&edit.Preview!=null){using var confirm=new BankConfirmForm(session,edit.Preview);confirm.ShowWorkspace(this);}});Button(panel,"选择并确认本次收款账户","documentChooseBank",()=>{using var form=new DocumentBankForm(session,d);form.ShowWorkspace(this);});}else panel.Controls.Add(FlowUi.Label("收款账户须由管理员维护和确认；其他文件资料可以先准备。",10));}if(d.Type==DocumentType.Contract)foreach(var section in new[]{0,1,2,3})Button(panel,new[]{"现在核对质量、验货及所需文件","现在核对付款与银行费用约定","现在确认适用法律及争议条款","现在核对合同条款审核依据"}[section],"documentReadinessSection"+section,()=>{using var form=new ContractDetailsForm(session,d,section);if(form.ShowWorkspace(this)==DialogResult.OK)session.Documents.Save(d.Id,d.Revision,d.Options with{Contract=form.Result});});}
 /// <summary>
 /// The moved controls stay alive inside the hidden panel, which is what allows PerformClick on
 /// them later. Any stored type other than Contract maps to index 1, and any stored language other
 /// than "en" also maps to 1.
 /// </summary>
 void Simplify(string order){var existing=body.Controls.Cast<Control>().ToArray();body.Controls.Clear();var full=new FlowLayoutPanel{Name="documentAllContents",AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Visible=false};full.Controls.AddRange(existing);body.Controls.Add(FlowUi.Label("现在准备哪一份成交文件？",17));body.Controls.Add(FlowUi.Label("交易资料沿用已确认版本，正式文件仍须预览并明确确认。",10));var type=new ComboBox{Name="guidedContractType",DropDownStyle=ComboBoxStyle.DropDownList,Width=260};type.Items.AddRange(new object[]{"销售合同","形式发票（PI）"});type.SelectedIndex=selectedType==DocumentType.Contract?0:1;body.Controls.Add(type);var language=new ComboBox{Name="guidedContractLanguage",DropDownStyle=ComboBoxStyle.DropDownList,Width=260};language.Items.AddRange(new object[]{"英文","中英双语"});language.SelectedIndex=selectedLanguage=="en"?0:1;body.Controls.Add(language);var readiness=new FlowLayoutPanel{Name="documentReadiness",AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,MaximumSize=new(900,0)};body.Controls.Add(readiness);var primary=new Button{Name="guidedContractNext",AutoSize=true};body.Controls.Add(primary);var detail=new CheckBox{Name="documentShowAll",Text="查看本步骤全部内容",AutoSize=true};body.Controls.Add(detail);body.Controls.Add(full);detail.CheckedChanged+=(_,_)=>full.Visible=detail.Checked;Button? target=null;
  void Prepare() {
   selectedType = type.SelectedIndex == 0 ? DocumentType.Contract : DocumentType.PI;
   selectedLanguage = language.SelectedIndex == 0 ? "en" : "zh-en";
   // The baseline filter compares against the current baseline's id, or null when none exists. In
   // that case only documents without a BaselineId match.
   var documents = session.Documents.List(order).Where(d => d.Type == selectedType && d.Template.Language == selectedLanguage && d.Snapshot.QuoteId == quoteId && d.Options.BaselineId == session.Baselines.Current(order)?.Data.Id).ToArray();
   // Both picks take the first match in list order.
   var draft=documents.FirstOrDefault(d=>d.State is DocumentState.DRAFT or DocumentState.REVIEWED);
   var final=documents.FirstOrDefault(d=>d.State is DocumentState.FINAL or DocumentState.SENT);
   // A draft outranks a final document, so the final-file state appears only when no draft
   // matches.
   if(draft==null&&final!=null) {
    foreach(var child in readiness.Controls.Cast<Control>().ToArray())child.Dispose();readiness.Controls.Clear();readiness.Controls.Add(FlowUi.Label("✓ 文件已生成："+final.Number,14));readiness.Controls.Add(FlowUi.Label("打开已保存的正式文件核对或交付；如需修改，请在全部内容中创建下一版本，原文件保持不变。",10));
    // A missing button leaves target null, and the main button disabled.
    target=Descendants(full).OfType<Button>().FirstOrDefault(b=>b.Name=="openFinalDocument-"+final.Id);primary.Text="打开已生成PDF";primary.Enabled=target!=null;return;
   }
   // The flag is true for a contract draft that has a baseline and that either lacks contract
   // details or has a snapshot CONTRACT.SOURCE containing that baseline id.
   var contractUpdate=draft?.Type==DocumentType.Contract
    &&draft.Options.BaselineId!=null
    &&(draft.Options.Contract==null||draft.Snapshot.Fields.GetValueOrDefault("CONTRACT.SOURCE","").Contains(draft.Options.BaselineId));
   // For example, with no draft this becomes "newDocument-Contract-en". The edit button only
   // exists for types that Managed rejects, so otherwise the lookup fails and the main button
   // stays disabled.
   var name=contractUpdate?"editDocument-"+draft!.Id
    :draft==null?"newDocument-"+selectedType+"-"+selectedLanguage
    :"previewDocument-"+draft.Id;
   target=Descendants(full).OfType<Button>().FirstOrDefault(b=>b.Name==name);
   primary.Text=contractUpdate?"下一步：同步已确认成交条件":draft==null?"下一步：补充文件条件":"下一步：核对文件预览";
   primary.Enabled=target!=null;
   ShowReadiness(readiness,draft);
   // A REVIEWED draft overrides the previous target with its finalize button.
   if(draft?.State==DocumentState.REVIEWED) {
    target=Descendants(full).OfType<Button>().FirstOrDefault(b=>b.Name=="finalDocument-"+draft.Id);
    primary.Text="核对已完成：生成正式文件";primary.Enabled=target!=null;
   }
  }
  // Changing either box only re-runs Prepare, with no Reload.
  type.SelectedIndexChanged+=(_,_)=>Prepare();language.SelectedIndexChanged+=(_,_)=>Prepare();
  Prepare();
  // WinForms PerformClick does nothing on a button that cannot be selected, so the panel is shown
  // during the click. The action's Reload disposes this panel, which is why IsDisposed is checked
  // before restoring the checkbox's visibility.
  primary.Click+=(_,_)=>{if(target==null)return;full.Visible=true;try{target.PerformClick();}finally{if(!full.IsDisposed)full.Visible=detail.Checked;}};
 }
 /// <summary>
 /// Children are yielded depth-first, each before its own descendants.
 /// </summary>
 internal static IEnumerable<Control> Descendants(Control c){foreach(Control child in c.Controls){yield return child;foreach(var d in Descendants(child))yield return d;}}}
