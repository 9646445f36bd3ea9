/*
 * A WinForms window that shows and edits enterprise settings on four tab pages: company profile,
 * qualifications, bank accounts and local users. Every page is rebuilt from session data by
 * RefreshPages after a child dialog returns OK. All buttons come from the Button helper, which
 * enables them by permission and sends clicks through Safe, so errors appear in the status label
 * and a lost login closes the form for re-login. A busy flag is shared with the automatic backup,
 * which runs when the form is shown and then on a timer; while the flag is set, closing, logging
 * out and opening maintenance are refused.
 */
using System.Text;
using System.Text.Json;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class EnterpriseForm : Form
{
    /// <summary>
    /// All data and state reads and writes go through this session's Auth, Enterprise, Banks and
    /// Audit services and its state store.
    /// </summary>
    private readonly AppSession session;
    /// <summary>
    /// Receives the selected-tab state through Schedule. It is flushed before maintenance opens and
    /// disposed when the form closes.
    /// </summary>
    private readonly AutoSaveService autoSave;
    private readonly TabControl tabs = new(){Dock = DockStyle.Fill,Name="settingsTabs",Padding=new Point(20,10)};
    private readonly Label status = new(){Name="mainStatus",AutoSize=true,Text="本地数据已就绪",ForeColor=Color.SeaGreen,Padding=new Padding(12)};
    private readonly System.Windows.Forms.Timer timer = new();
    /// <summary>
    /// True only while AutomaticBackup runs. Timer ticks, FormClosing, ReLogin and ShowMaintenance
    /// all check it.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set only by ReLogin just before Close, so the caller can tell a logout or re-login apart
    /// from an ordinary close.
    /// </summary>
    public bool LoginAgain { get; private set; }
    /// <summary>
    /// The permission check runs before any UI is built and returns the user whose name, role and
    /// id are used below.
    /// </summary>
    public EnterpriseForm(AppSession session,bool workspaceSettings=false){this.session=session;var user=session.Auth.Require(Permission.ReadEnterprise);autoSave=new AutoSaveService(session);
        Text=BetaIdentity.Display+" · 企业设置";
        Font=new Font("Microsoft YaHei UI",10)
        ;Size=new Size(1140,790);MinimumSize=new Size(960,670);StartPosition=FormStartPosition.CenterScreen;
        BackColor=Color.FromArgb(246,248,251);
        var shell=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,175));shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        Controls.Add(shell);
        var nav=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(18,25,10,10),BackColor=Color.FromArgb(25,44,64)};
        nav.Controls.Add(new Label{Text="海川外贸业务助手\nInternal Beta",ForeColor=Color.White,AutoSize=true,Margin=new Padding(0,0,0,24)});
        // Adds one label for each of the seven stages, so FlowStages.Names needs at least seven
        // entries.
        for(int i=1;i<=7;i++)nav.Controls.Add(new Label{Text=i+" "+FlowStages.Names[i-1],ForeColor=Color.LightSteelBlue,AutoSize=true,Margin=new Padding(0,0,0,22)});
        Button(nav,"客户","customers",()=>{using(var form=new MasterListForm(session,"customer"))form.ShowDialog(this);});
        Button(nav,"产品","products",()=>{using(var form=new MasterListForm(session,"product"))form.ShowDialog(this);});
        // The inner supplier button is made with the same Button helper, so its click also goes
        // through Safe. Its panel is not the navy colour, so it keeps the default styling.
        Button(nav,"资料管理","masterManagement",()=>{using var form=new Form{Text="资料管理",Size=new Size(400,180),StartPosition=FormStartPosition.CenterParent};var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20)};form.Controls.Add(panel);Button(panel,"供应商","suppliers",()=>{using(var supplierForm=new MasterListForm(session,"supplier"))supplierForm.ShowDialog(form);});form.ShowDialog(this);});
        nav.Controls.Add(new Label{Text="业务流程\n请回到工作台\n\n企业设置\n\n本地运行\nAI 关闭",ForeColor=Color.White,AutoSize=true});
        shell.Controls.Add(nav,0,0);
        // In workspace mode the navigation column is collapsed to zero width rather than removed,
        // which keeps root in column 1.
        if(workspaceSettings){nav.Visible=false;shell.ColumnStyles[0].Width=0;}
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,Padding=new Padding(20)};root.RowStyles.Add(new RowStyle(SizeType.AutoSize));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        shell.Controls.Add(root,1,0);
        var header=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,Margin=new Padding(0,0,0,14)};
        header.Controls.Add(new Label{Text="企业设置",Font=new Font(Font.FontFamily,21),AutoSize=true});
        header.Controls.Add(new Label{Text=$"{user.Username} · {(user.Role==UserRole.Admin?"管理员":"普通用户")}    软件 {Versions.Software} / 数据库 {session.DatabaseVersion}",AutoSize=true,ForeColor=Color.DimGray});
        var actions=new FlowLayoutPanel{AutoSize=true};Button(actions,"数据备份与恢复","backupRestore",ShowMaintenance,Permission.BackupRestore);Button(actions,"修改本人密码","ownPassword",()=>{using var dialog=new PasswordForm(session,null);if(dialog.ShowDialog(this)==DialogResult.OK)ReLogin();});Button(actions,"退出登录","logout",ReLogin);
        header.Controls.Add(actions);root.Controls.Add(header,0,0);
        // Pages are built here, before the saved tab index is applied. Otherwise TabCount would
        // still be zero and every saved index would fail the range check.
        root.Controls.Add(tabs,0,1);root.Controls.Add(status,0,2);RefreshPages();
        // The stored value is used only if it parses and is in range. With four tabs, "3" selects
        // Users, while "7" or a non-numeric value is ignored.
        if(int.TryParse(session.ReadState("user:"+user.Id+":settings-tab"),out var saved)&&saved>=0&&saved<tabs.TabCount)tabs.SelectedIndex=saved;
        // The handler is attached after the restore, so restoring the saved index does not write
        // it back.
        tabs.SelectedIndexChanged+=(_,_)=>autoSave.Schedule("user:"+user.Id+":settings-tab",tabs.SelectedIndex.ToString());
        // Minutes become milliseconds, for example 30 → 1,800,000. BackupMinutes has to be
        // positive for the WinForms timer to accept it. A tick that arrives while a backup is
        // running is skipped, not queued.
        timer.Interval=session.Settings.BackupMinutes*60000;timer.Tick+=async(_,_)=>{if(!busy)await AutomaticBackup();};
        // The first backup runs on first display. The timer starts only after that backup
        // finishes, so the next backup comes one full interval later.
        Shown+=async(_,_)=>{await AutomaticBackup();timer.Start();};
        // Closing is cancelled while a backup runs. If disposing the auto-save service throws, the
        // close is also cancelled and the error is shown, so the window stays open instead of
        // dropping the workspace state.
        FormClosing+=(_,e)=>{if(busy){e.Cancel=true;status.Text="备份正在进行，请稍后关闭。";return;}try{autoSave.Dispose();timer.Stop();}catch(Exception ex){e.Cancel=true;status.Text="工作区状态尚未保存："+ex.Message;}};
        FormClosed+=(_,_)=>timer.Dispose();
    }
    /// <summary>
    /// Refuses while a backup is running. Otherwise it flags the re-login and closes, and the
    /// FormClosing checks still apply.
    /// </summary>
    private void ReLogin() { if(busy){status.Text="请等待备份完成后退出登录。";return;} LoginAgain=true;
        Close(); }
    /// <summary>
    /// Wraps every button action. Any exception shows its message in red, and if Auth has no
    /// current user afterwards, the form closes for a new login. The red colour stays until a later
    /// automatic backup sets it back to green.
    /// </summary>
    private void Safe(Action action)
    { try { action(); } catch(Exception ex) { status.ForeColor=Color.Firebrick; status.Text=ex.Message;
            if(session.Auth.CurrentUser==null) ReLogin(); } }
    /// <summary>
    /// A button is enabled when no permission is given or when Auth.Can grants the permission.
    /// Buttons for admin-only actions therefore stay visible but disabled for other users.
    /// </summary>
    private Button Button(Control parent,string title,string name,Action action,Permission? permission=null)
    { var b=new Button{Text=title,Name=name,AutoSize=true,MinimumSize=new Size(100,35),Margin=new Padding(0,5,10,7),Enabled=permission is not{}m||session.Auth.Can(m)};
        b.Click+=(_,_)=>Safe(action);
        // Recognises the navigation panel by its navy background and gives its buttons light
        // colours so they stay readable.
        if(parent.BackColor==Color.FromArgb(25,44,64)){b.BackColor=Color.WhiteSmoke;b.ForeColor=Color.FromArgb(25,44,64);}
        parent.Controls.Add(b);return b; }
    /// <summary>
    /// Adds a tab page and returns a top-down, scrolling panel that the page builders fill.
    /// </summary>
    private FlowLayoutPanel Page(string title)
    { var page=new TabPage(title){BackColor=Color.White,Padding=new Padding(12)};tabs.TabPages.Add(page);
        var p=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};page.Controls.Add(p);return p; }
    /// <summary>
    /// Labels wrap at 760 pixels wide. Headings are 14-point bold and body text is 10-point
    /// regular.
    /// </summary>
    private static void TextBlock(Control parent,string text,bool heading=false)=>parent.Controls.Add(new Label{Text=text,AutoSize=true,MaximumSize=new Size(760,0),Font=new Font("Microsoft YaHei UI",heading?14:10,heading?FontStyle.Bold:FontStyle.Regular),Margin=new Padding(3,6,3,12)});
    /// <summary>
    /// Shows a placeholder for null, empty or whitespace-only values.
    /// </summary>
    private static string Display(string? value)=>string.IsNullOrWhiteSpace(value)?"待补充":value;
    /// <summary>
    /// Copies the pages to an array before removing and disposing them, because the collection
    /// changes during the loop. The pages are rebuilt in a fixed order (company, qualifications,
    /// bank, users), which is the order the saved tab index refers to.
    /// </summary>
    private void RefreshPages()
    { var selected=tabs.SelectedIndex;foreach(TabPage page in tabs.TabPages.Cast<TabPage>().ToArray()){tabs.TabPages.Remove(page);page.Dispose();}
        CompanyPage();QualificationPage();BankPage();UsersPage(); if(selected>=0&&selected<tabs.TabCount)tabs.SelectedIndex=selected; }
    private void CompanyPage()
    { var p=Page("企业资料");var data=session.Enterprise.GetProfile();
        // With no profile yet, the page shows only the setup wizard button and stops.
        if(data==null){TextBlock(p,"先填写一个公司名称，即可完成基础设置。",true);Button(p,"开始企业设置","companyWizard",RunEnterpriseWizard,Permission.EditEnterprise);return;}
        var e=data.Data;TextBlock(p,e.ChineseName,true);TextBlock(p,Display(e.EnglishName));TextBlock(p,$"资料版本 {data.Revision} · 修改会另存历史版本，供未来正式文件引用。");
        var edit=new FlowLayoutPanel{AutoSize=true};p.Controls.Add(edit);
        // All four group buttons open the same CompanyEditForm and differ only in text and name.
        // Each click reads the profile again so the dialog gets current data.
        foreach(var group in new[]{"基本资料","联系方式","登记信息","备注"})Button(edit,"编辑"+group,"edit"+group,()=>{using var form=new CompanyEditForm(session,session.Enterprise.GetProfile()!);if(form.ShowDialog(this)==DialogResult.OK)RefreshPages();},Permission.EditEnterprise);
        TextBlock(p,$"统一社会信用代码：{Display(e.CreditCode)}\n法定代表人：{Display(e.LegalRepresentative)}\n联系电话：{Display(e.Phone)}\nEmail：{Display(e.Email)}\n网站：{Display(e.Website)}\n注册地址：{Display(e.RegisteredAddress)}\n对外英文地址：{Display(e.EnglishAddress)}\n成立日期：{e.EstablishedDate?.ToString("yyyy-MM-dd")??"未知"}    营业期限：{e.BusinessTerm}{e.TermEnd?.ToString(" yyyy-MM-dd")}");
        TextBlock(p,"经营范围原文",true);TextBlock(p,Display(e.BusinessScope));
        // Rejects images larger than 6000 pixels in either dimension. It copies the decoded image
        // into a new Bitmap so the stream and the original can be disposed at once. On any failure
        // a text note replaces the preview, and the empty box is still added. The Disposed handler
        // frees the bitmap when RefreshPages discards the page.
        TextBlock(p,"Logo 与营业执照",true);if(e.LogoAttachmentId!=null){var picture=new PictureBox{Width=180,Height=85,SizeMode=PictureBoxSizeMode.Zoom,BorderStyle=BorderStyle.FixedSingle};try{using var stream=new MemoryStream(session.Enterprise.ReadAttachment(e.LogoAttachmentId));using var original=Image.FromStream(stream);if(original.Width>6000||original.Height>6000)throw new InvalidDataException("图片尺寸过大。");picture.Image=new Bitmap(original);}catch{TextBlock(p,"Logo 预览不可用，原始附件仍可导出检查。");}picture.Disposed+=(_,_)=>picture.Image?.Dispose();p.Controls.Add(picture);}        var ids=new FlowLayoutPanel{AutoSize=true};p.Controls.Add(ids);
        foreach(var purpose in new[]{"logo","license"})
        {
            var kind=purpose=="logo"?"Logo":"营业执照";
            // Imports the chosen file first, then saves a copy of the profile with only that
            // purpose's attachment id changed. It passes along the Revision read just before.
            Button(ids,"上传／更换"+kind,"upload"+purpose,()=>{using var dialog=new OpenFileDialog{Filter=purpose=="logo"?"图片|*.png;*.jpg;*.jpeg":"营业执照|*.png;*.jpg;*.jpeg;*.pdf"};if(dialog.ShowDialog(this)!=DialogResult.OK)return;var old=session.Enterprise.GetProfile()!;var attachment=session.Enterprise.ImportAttachment(dialog.FileName,purpose);var next=purpose=="logo"?old.Data with{LogoAttachmentId=attachment.Id}:old.Data with{LicenseAttachmentId=attachment.Id};session.Enterprise.SaveProfile(next,old.Revision);RefreshPages();},Permission.EditEnterprise);
            // An export button appears only for a purpose that already has an attachment. The id
            // is captured separately for each loop pass.
            var attachmentId=purpose=="logo"?e.LogoAttachmentId:e.LicenseAttachmentId;if(attachmentId!=null)Button(ids,"导出"+kind+"附件","export"+purpose,()=>ExportAttachment(attachmentId));
        }
        // Admin-only: shows the audit trail stored under the fixed key "enterprise:1".
        TextBlock(p,"备注："+Display(e.Notes));Button(p,"查看企业修改记录","enterpriseAudit",()=>ShowAudit("enterprise:1"),Permission.ManageUsers);
    }
    /// <summary>
    /// Writes the stored bytes unchanged, offering the attachment's original file name as the
    /// default.
    /// </summary>
    private void ExportAttachment(string id)
    { var info=session.Enterprise.GetAttachment(id);using var dialog=new SaveFileDialog{FileName=info.OriginalName,Filter="原始附件|*.*"};if(dialog.ShowDialog(this)==DialogResult.OK){File.WriteAllBytes(dialog.FileName,session.Enterprise.ReadAttachment(id));status.Text="附件已导出。";}
    }
    /// <summary>
    /// Single-selection detail list whose columns come as name and width pairs.
    /// </summary>
    private static ListView Listing(Control parent,string name,params(string Name,int Width)[] columns)
    { var list=new ListView{Name=name,View=View.Details,FullRowSelect=true,MultiSelect=false,HideSelection=false,Width=770,Height=260};foreach(var c in columns)list.Columns.Add(c.Name,c.Width);parent.Controls.Add(list);return list; }
    /// <summary>
    /// Throws unless exactly one row is selected, and Safe shows that message. Each row's Tag must
    /// hold a T.
    /// </summary>
    private static T Selected<T>(ListView list)where T:class{if(list.SelectedItems.Count!=1)throw new InvalidOperationException("请先选择一条记录。");return(T)list.SelectedItems[0].Tag!;}
    private void QualificationPage()
    { var p=Page("企业资质");TextBlock(p,"记录经营与资质资料",true);TextBlock(p,"仅记录原文、附件与状态，不判断产品能否经营或出口。日期到期提示不代表资格结论。");
        // Flags an expiry date strictly before today. An item dated yesterday reads
        // "Status（日期已到）", one dated today is not flagged, and a missing date shows "未知".
        var list=Listing(p,"qualifications",("名称",220),("编号",160),("状态",110),("到期日期",140));foreach(var item in session.Enterprise.ListQualifications()){var state=item.Status+(item.ExpiryDate is{}d&&d<DateOnly.FromDateTime(DateTime.Today)?"（日期已到）":"");var row=new ListViewItem(new[]{item.Name,item.Number,state,item.ExpiryDate?.ToString("yyyy-MM-dd")??"未知"}){Tag=item};list.Items.Add(row);}
        var actions=new FlowLayoutPanel{AutoSize=true};p.Controls.Add(actions);
        Button(actions,"新增资质","addQualification",()=>{using var form=new QualificationForm(session,null);if(form.ShowDialog(this)==DialogResult.OK)RefreshPages();},Permission.EditEnterprise);
        Button(actions,"修改所选资质","editQualification",()=>{using var form=new QualificationForm(session,Selected<Qualification>(list));if(form.ShowDialog(this)==DialogResult.OK)RefreshPages();},Permission.EditEnterprise);
        Button(actions,"查看详细资料","viewQualification",()=>{var x=Selected<Qualification>(list);ShowText(x.Name,$"编号：{x.Number}\r\n机构：{x.Issuer}\r\n生效：{x.EffectiveDate}\r\n到期：{x.ExpiryDate}\r\n状态：{x.Status}\r\n备注：{x.Notes}\r\n附件：{string.Join("、",x.AttachmentIds.Select(id=>session.Enterprise.GetAttachment(id).OriginalName))}");});
        // Throws when the qualification has no attachments. Otherwise the user picks one
        // attachment id to export.
        Button(actions,"导出资质附件","exportQualification",()=>{var x=Selected<Qualification>(list);if(x.AttachmentIds.Length==0)throw new InvalidOperationException("这项资质尚未添加附件。");using var form=new AttachmentSelectionForm(session,x.AttachmentIds);if(form.ShowDialog(this)==DialogResult.OK&&form.SelectedId!=null)ExportAttachment(form.SelectedId);});
    }
    private void BankPage()
    { var p=Page("银行账户");TextBlock(p,"收款银行账户",true);
        // The explanatory text depends on whether the current user has ManageBank.
        TextBlock(p,session.Auth.Can(Permission.ManageBank)?"新增、修改和停用均需核对并再次输入管理员密码。保存后保留每个历史版本。":"只显示管理员已批准并启用的账户。普通用户不能新增、修改或停用账户。");
        var list=Listing(p,"banks",("收款人",220),("币种",65),("银行",190),("账号尾号",110),("状态",130));
        // Shows at most the last four characters. For example, "6222001234" becomes "…1234", "12"
        // becomes "…12", and an empty number shows "…" alone.
        foreach(var item in session.Banks.List()){list.Items.Add(new ListViewItem(new[]{item.Beneficiary,item.Currency,item.BankName,"…"+item.AccountNumber[^Math.Min(4,item.AccountNumber.Length)..],item.Enabled?"已批准 · 启用":"停用"}){Tag=item});}
        var actions=new FlowLayoutPanel{AutoSize=true};p.Controls.Add(actions);
        Button(actions,"新增银行账户","addBank",()=>EditBank(null),Permission.ManageBank);
        Button(actions,"修改／停用所选账户","editBank",()=>EditBank(Selected<BankAccount>(list)),Permission.ManageBank);
        Button(actions,"查看账户详情","viewBank",()=>{var x=Selected<BankAccount>(list);ShowText("银行账户资料",$"收款人：{x.Beneficiary}\r\n币种：{x.Currency}\r\n银行：{x.BankName}\r\n银行地址：{x.BankAddress}\r\nAccount Number：{x.AccountNumber}\r\nSWIFT/BIC：{x.SwiftBic}\r\n中间行：{x.Intermediary}\r\n备注：{x.Notes}\r\n版本：{x.Revision}\r\n创建：{x.CreatedUtc}\r\n修改：{x.ModifiedUtc}");});
        Button(actions,"查看账户修改记录","bankAudit",()=>ShowAudit(Selected<BankAccount>(list).Id),Permission.ManageBank);
    }
    /// <summary>
    /// Saving takes two steps: the edit form only produces a preview, and BankConfirmForm commits
    /// it. Pages refresh only after that confirmation returns OK. A cancelled edit or a missing
    /// preview ends silently.
    /// </summary>
    private void EditBank(BankAccount? account)
    { using var form=new BankEditForm(session,account);if(form.ShowDialog(this)!=DialogResult.OK||form.Preview is not BankChangePreview preview)return;using var confirm=new BankConfirmForm(session,preview);if(confirm.ShowDialog(this)==DialogResult.OK){status.Text="银行账户已确认保存，历史版本与操作记录已保留。";RefreshPages();}
    }
    /// <summary>
    /// Users without ManageUsers see guidance text instead of the list and actions.
    /// </summary>
    private void UsersPage()
    { var p=Page("用户");TextBlock(p,"本地用户",true);if(!session.Auth.Can(Permission.ManageUsers)){TextBlock(p,"您是普通用户，可以查看企业资料及已批准账户。\n企业设置、银行账户、用户管理和备份恢复由管理员操作。\n可从顶部“修改本人密码”更新密码。");return;}
        var list=Listing(p,"users",("用户名",260),("角色",150),("状态",100));foreach(var user in session.Auth.ListUsers())list.Items.Add(new ListViewItem(new[]{user.Username,user.Role==UserRole.Admin?"管理员":"普通用户",user.Enabled?"启用":"停用"}){Tag=user});
        var actions=new FlowLayoutPanel{AutoSize=true};p.Controls.Add(actions);
        Button(actions,"新增用户","addUser",()=>{using var form=new UserEditForm(session,null);if(form.ShowDialog(this)==DialogResult.OK)RefreshPages();},Permission.ManageUsers);
        // After an edit, a missing current user means the change affected the login in use, so the
        // form closes for re-login instead of refreshing.
        Button(actions,"角色与启用状态","editUser",()=>{using var form=new UserEditForm(session,Selected<UserInfo>(list));if(form.ShowDialog(this)==DialogResult.OK){if(session.Auth.CurrentUser==null)ReLogin();else RefreshPages();}},Permission.ManageUsers);
        Button(actions,"重置所选用户密码","resetPassword",()=>{using var form=new PasswordForm(session,Selected<UserInfo>(list));if(form.ShowDialog(this)==DialogResult.OK&&session.Auth.CurrentUser==null)ReLogin();},Permission.ManageUsers);
        Button(actions,"查看操作日志","allAudit",()=>ShowAudit(null),Permission.ManageUsers);
        TextBlock(p,"用户只能停用，至少保留一位启用管理员。权限或密码修改后，旧登录状态失效。");
    }
    /// <summary>
    /// Lists entries in the reverse of the order Audit.List returns them. A null target means all
    /// entries. Times are parsed and shown in local time.
    /// </summary>
    private void ShowAudit(string? target)
    { var text=new StringBuilder();foreach(var e in session.Audit.List(target).Reverse())text.AppendLine($"{DateTime.Parse(e.OccurredUtc).ToLocalTime():yyyy-MM-dd HH:mm:ss}  {e.ActorName}  {e.Action}\r\n修改前：\r\n{DescribeAudit(e.BeforeJson)}\r\n修改后：\r\n{DescribeAudit(e.AfterJson)}\r\n");ShowText("操作日志 · 只读",text.Length==0?"暂无记录。":text.ToString());
    }
    /// <summary>
    /// Turns one JSON snapshot into "label：value" lines. JSON null becomes "无". Properties with no
    /// label are skipped, and a snapshot that yields no lines reads "操作已记录".
    /// </summary>
    private string DescribeAudit(string json)
    {
        using var root=JsonDocument.Parse(json);if(root.RootElement.ValueKind==JsonValueKind.Null)return"无";
        var names=new Dictionary<string,string>{["ChineseName"]="公司中文名称",["EnglishName"]="公司英文名称",["CreditCode"]="统一社会信用代码",["LegalRepresentative"]="法定代表人",["RegisteredAddress"]="注册地址",["EnglishAddress"]="对外英文地址",["BusinessScope"]="经营范围原文",["EstablishedDate"]="成立日期",["BusinessTerm"]="营业期限",["TermEnd"]="截止日期",["Phone"]="联系电话",["Email"]="Email",["Website"]="网站",["Notes"]="备注",["Revision"]="版本",["Beneficiary"]="收款人",["Currency"]="币种",["BankName"]="银行名称",["BankAddress"]="银行地址",["AccountNumber"]="账号",["SwiftBic"]="SWIFT/BIC",["Intermediary"]="中间行",["Enabled"]="启用",["Approved"]="已批准",["CreatedUtc"]="创建时间",["ModifiedUtc"]="修改时间",["Username"]="用户名",["Role"]="角色",["Name"]="名称",["Number"]="编号",["Issuer"]="相关机构",["EffectiveDate"]="生效日期",["ExpiryDate"]="到期日期",["Status"]="记录状态",["OriginalName"]="文件名",["Purpose"]="附件用途",["Size"]="文件字节数",["passwordChanged"]="密码已更新",["locked"]="暂时锁定",["requireLogin"]="需重新登录",["previousStorePreserved"]="已保留恢复前目录",["originalAuditPreserved"]="原审计日志将保留"};
        var lines=new List<string>();Visit(root.RootElement);return lines.Count==0?"操作已记录":string.Join("\r\n",lines);
        void Visit(JsonElement value)
        {
            // A non-object value, including an array, is added as its raw text.
            if(value.ValueKind!=JsonValueKind.Object){lines.Add(value.ToString());return;}
            foreach(var property in value.EnumerateObject())
            {
                // A nested Data object is flattened, so its fields appear as if they were
                // top-level.
                if(property.Name=="Data")
                {
                    Visit(property.Value);
                    continue;
                }
                // Accepts one id or an array of ids and drops nulls. Ids that cannot be looked up
                // show as "历史附件". A null logo id produces "Logo：" with nothing after it.
                if(property.Name=="LogoAttachmentId"||property.Name=="LicenseAttachmentId"||property.Name=="AttachmentIds"){var ids=(property.Value.ValueKind==JsonValueKind.Array?property.Value.EnumerateArray().Select(j=>j.GetString()).ToArray():[property.Value.ValueKind==JsonValueKind.Null?null:property.Value.GetString()]).Where(j=>j!=null).Select(id=>{try{return session.Enterprise.GetAttachment(id!).OriginalName;}catch{return "历史附件";}});lines.Add((property.Name=="LogoAttachmentId"?"Logo":property.Name=="LicenseAttachmentId"?"营业执照":"附件")+"："+string.Join("、",ids));continue;}
                if(!names.TryGetValue(property.Name,out var label))continue;
                var text=property.Value.ValueKind==JsonValueKind.Null?"未知／未填写":property.Value.ValueKind==JsonValueKind.True?"是":property.Value.ValueKind==JsonValueKind.False?"否":property.Value.ToString();
                // Role is stored as a number, and 0 is shown as administrator. Any other number is
                // shown as an ordinary user.
                if(property.Name=="Role")text=property.Value.GetInt32()==0?"管理员":"普通用户";
                lines.Add(label+"："+text);
            }
        }
    }
    /// <summary>
    /// Modal, read-only, scrollable text view used for details and audit logs.
    /// </summary>
    private void ShowText(string title,string value)
    { using var form=new Form{Text=title,Size=new Size(780,560),StartPosition=FormStartPosition.CenterParent,Font=Font};
        form.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Both,Text=value});form.ShowDialog(this);
    }
    /// <summary>
    /// Refuses while a backup runs and re-checks the permission. It flushes auto-save and stops the
    /// timer so no backup starts during maintenance. The finally block restarts the timer unless a
    /// restore happened, even if the dialog throws. After a restore the form closes for re-login.
    /// </summary>
    private void ShowMaintenance()
    { if(busy)throw new InvalidOperationException("自动备份尚未完成，请稍后打开数据维护。");session.Auth.Require(Permission.BackupRestore);autoSave.Flush();timer.Stop();using var form=new MaintenanceForm(session);try{form.ShowDialog(this);}finally{if(!form.Restored)timer.Start();}if(form.Restored)ReLogin();
    }
    /// <summary>
    /// Runs the backup on the thread pool so the window stays responsive. The status label is
    /// updated after the await returns, and busy is cleared whether the backup succeeds or fails.
    /// </summary>
    private async Task AutomaticBackup(){busy=true;try{await Task.Run(session.BackupCore);status.ForeColor=Color.SeaGreen;status.Text="自动备份已完成并通过校验。";}catch(Exception ex){status.ForeColor=Color.Firebrick;status.Text="自动备份失败："+ex.Message;}finally{busy=false;}
    }
    /// <summary>
    /// Pages are rebuilt only when the wizard returns OK.
    /// </summary>
    private void RunEnterpriseWizard(){using var form=new EnterpriseWizard(session);if(form.ShowDialog(this)==DialogResult.OK)RefreshPages();}
}
