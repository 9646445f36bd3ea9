/*
 * Builds the desktop screens for customer, product and supplier records: a searchable list, an
 * editor, a contact editor, a duplicate-review dialog, a category and special-attribute dialog,
 * and a read-only detail view with versions, attachments and purchase prices. The kind string
 * selects titles, fields and buttons, and any kind other than "customer" or "product" is handled
 * as a supplier. The list keeps each row's record Id in its Tag, fetches the stored record again
 * for every action, and reloads after an editor closes with OK. Dialogs are shown through
 * WorkspaceAdapter.ShowWorkspace. Each editor sets its Commit delegate, which builds the result
 * and saves it through session.Masters. Which editor fields are hidden comes from rules that
 * TableSpecStore reads from session state.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

/// <summary>
/// Every toolbar action and the double-click go through Run, so an exception becomes red text under
/// the list instead of escaping the event handler.
/// </summary>
public sealed class MasterListForm : Form
{
    private readonly AppSession session;
    /// <summary>
    /// Either "customer" or "product"; every other value gets the supplier title, columns and
    /// buttons.
    /// </summary>
    private readonly string kind;
    /// <summary>
    /// Single selection only, because Selected accepts exactly one row; Reload stores each item's
    /// record Id in its Tag.
    /// </summary>
    private readonly ListView list = new() { Name = "records", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
    private readonly TextBox search = new() { Name = "search", Width = 240, PlaceholderText = "输入名称、型号或联系方式" };
    private readonly Label error = new() { AutoSize = true, ForeColor = Color.Firebrick };

    public MasterListForm(AppSession session, string kind)
    {
        this.session = session; this.kind = kind;
        Text = kind == "customer" ? "客户" : kind == "product" ? "产品" : "供应商";
        Size = new(1050, 720); MinimumSize = new(850, 550); StartPosition = FormStartPosition.CenterParent; Font = new("Microsoft YaHei UI", 10F);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new(20) };
        // Three rows: the auto-sized toolbar, the list taking all remaining height (100 percent),
        // and the auto-sized error label.
        root.RowStyles.Add(new(SizeType.AutoSize)); root.RowStyles.Add(new(SizeType.Percent, 100)); root.RowStyles.Add(new(SizeType.AutoSize));
        Controls.Add(root);
        var tools = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        root.Controls.Add(tools); tools.Controls.Add(search);
        // "New" passes null to Edit, so MasterEditForm starts a blank record of this kind; "View"
        // opens the detail form for the record Selected fetches.
        Add(tools, "新建", "new", () => Edit(null)); Add(tools, "查看", "view", () => { using var form = new MasterDetailForm(session, Selected()); WorkspaceAdapter.ShowWorkspace(form, this); });
        // Saves a copy with Enabled flipped, passing true as Save's second argument, the same
        // value the editor passes after duplicates were reviewed, then reloads so the status
        // column shows the stored state.
        Add(tools, "编辑", "edit", () => Edit(Selected())); Add(tools, "启用 / 停用", "toggle", () => { var r = Selected(); session.Masters.Save(r with { Enabled = !r.Enabled }, true); Reload(); });
        if (kind == "product") {
            // Product-only buttons; each opens a workspace form for the selected product's Id.
            Add(tools, "生成资料", "generateMaterial", () => { using var form = new MaterialHubForm(session, null, Selected().Id); WorkspaceAdapter.ShowWorkspace(form, this); });
            Add(tools, "型号 / 动态规格", "dynamicSpecs", () => { using var form = new ProductVariantForm(session, Selected().Id); WorkspaceAdapter.ShowWorkspace(form, this); });
            Add(tools, "分类 / 特殊属性", "definitions", () => { using var f = new DefinitionForm(session); WorkspaceAdapter.ShowWorkspace(f, this); });
        }
        // Customers and suppliers get a language button that opens MaterialLanguageForm with the
        // selected record's Id.
        if (kind is "customer" or "supplier") Add(tools, "常用语言", "materialLanguage", () => { using var form = new MaterialLanguageForm(session, Selected().Id, ""); WorkspaceAdapter.ShowWorkspace(form, this); });
        // Column order must match the four strings Reload puts into each ListViewItem; the second
        // column's meaning depends on the kind.
        list.Columns.Add("名称", 280); list.Columns.Add(kind == "product" ? "英文名称 / 型号" : "国家地区 / 主营产品", 300); list.Columns.Add("状态", 90); list.Columns.Add("版本", 70);
        root.Controls.Add(list, 0, 1); root.Controls.Add(error, 0, 2);
        // Every keystroke in the search box rebuilds the list. A double-click with nothing
        // selected shows the "请先选择一条资料" message through Run.
        search.TextChanged += (_, _) => Reload(); list.DoubleClick += (_, _) => Run(() => { using var detail = new MasterDetailForm(session, Selected()); WorkspaceAdapter.ShowWorkspace(detail, this); });
        Reload();
    }
    /// <summary>
    /// Clears the old message first, so a successful action also removes a stale error.
    /// </summary>
    private void Run(Action action) { try { error.Text = ""; action(); } catch (Exception ex) { error.Text = ex.Message; } }
    private void Add(Control parent, string label, string name, Action action)
    {
        var button = new Button { Text = label, Name = name, AutoSize = true, Height = 34 };
        button.Click += (_, _) => Run(action); parent.Controls.Add(button);
    }
    /// <summary>
    /// Throws unless exactly one row is selected, then loads the record by the Id kept in the row's
    /// Tag, so actions use stored data rather than the row's display text.
    /// </summary>
    private MasterRecord Selected()
    {
        if (list.SelectedItems.Count != 1) throw new InvalidOperationException("请先选择一条资料。");
        return session.Masters.Get((string)list.SelectedItems[0].Tag!);
    }
    /// <summary>
    /// The list reloads only when the editor returns OK; a cancelled edit leaves it untouched.
    /// </summary>
    private void Edit(MasterRecord? record)
    {
        using var form = new MasterEditForm(session, kind, record);
        if (WorkspaceAdapter.ShowWorkspace(form, this) == DialogResult.OK) Reload();
    }
    private void Reload()
    {
        // Rebuilding from scratch also drops the current selection.
        list.Items.Clear();
        // The search text is passed as typed, including empty, to Search along with the kind.
        foreach (var record in session.Masters.Search(kind, search.Text))
        {
            // Second column: for a product, EnglishName "Hex Bolt" and Model "M8-20" give "Hex
            // Bolt / M8-20"; for a customer, Country; otherwise, MainProducts.
            var item = new ListViewItem(new[] { record.Name,
                kind == "product" ? record.Value("EnglishName") + " / " + record.Value("Model") : kind == "customer" ? record.Value("Country") : record.Value("MainProducts"), record.Enabled ? "启用" : "停用", record.Revision.ToString() }) { Tag = record.Id };
            list.Items.Add(item);
        }
    }
}

/// <summary>
/// Builds one input per catalog field on the EditorForm layout, then assigns Commit, which merges
/// the inputs into the record and saves it; Saved receives the stored result.
/// </summary>
public sealed class MasterEditForm : EditorForm
{
    /// <summary>
    /// Text boxes keyed by MasterRecord.Fields key; Commit copies each one back under its key.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, TextBox> inputs = new();
    /// <summary>
    /// Set only by Commit after a Save call returns.
    /// </summary>
    public MasterRecord? Saved { get; private set; }
    public MasterEditForm(AppSession session, string kind, MasterRecord? existing = null)
        : base((existing is null ? "新建" : "编辑") + (kind == "customer" ? "客户" : kind == "product" ? "产品" : "供应商"),
            kind == "customer" ? "客户官网、地址和联系人可之后补充；只给名称也可以保留。" : kind == "product" ? "真实型号可能没有官网或贸易条款，软件会正常保存。" : "这里只记录供应商资料，不与进销存主数据合并。")
    {
        // A new record starts with this kind, an empty name and Enabled true.
        var data = existing ?? new MasterRecord { Kind = kind, Name = "", Enabled = true };
        void AddInput(string key, string label, bool multi = false) => inputs[key] = Input(label, key, data.Value(key), multi, false);
        // Every field list in MasterCatalog contains the "其他资料" label, so the rules load from the
        // region with table "master:" + kind and that label; a kind without it gets no rules.
        var adjustable = LabelForField(kind, MasterField.AdditionalFields);
        var formSpec = adjustable is null ? TableFieldSpec.Empty : session.TableSpecs.Load(new AdjustableFieldRegion(AdjustableTable.ForKind(kind), adjustable));
        // The name box is kept out of inputs because Commit writes it to Name, not to Fields;
        // Require marks its caption with " *".
        var name = Input(MasterCatalog.NameLabel(kind), "name", data.Name, false); Require(name);
        foreach (var (label, key) in MasterCatalog.Fields(kind))
        {
            // A label with no rule gets a null rule, and the field is shown; only Hidden == true
            // removes it.
            formSpec.TryFormRules.TryGetValue(label, out var rule);
            // Free-text fields such as notes, technical notes, main products, specifications and
            // "其他资料" get a multi-line box.
            if (rule?.Hidden != true) AddInput(key, label, label is "备注" or "技术说明" or "主营产品" or "规格说明" or MasterField.AdditionalFields);
        }
        var builtInCategories = MasterCatalog.BuiltInCategories(kind);
        ComboBox? category = null;
        // Products get a category choice made of the blank entry plus the saved product categories
        // (Definitions(false)); Commit reads its Text, so a typed value not in the list is kept.
        if (kind == "product") Field("分类（可以自填，不必来自清单）", category = Choice("分类", "Category", builtInCategories.Concat(session.Masters.Definitions(false)).ToArray(), data.Value("Category")));
        if (kind is "customer" or "supplier")
        {
            int firstAdvanced = 0, lastAdvanced = 0;
            // Unchecked by default, so the Load handler hides the advanced rows until it is
            // checked.
            var advanced = new CheckBox { Text = "显示联系人与基础附件", AutoSize = true };
            Field("高级资料", advanced);
            // Rows firstAdvanced to lastAdvanced-1 are the label and control cells of the four
            // contact and attachment rows added further down, right after this check box row.
            void ShowAdvanced() { firstAdvanced = Fields.GetPositionFromControl(advanced).Row + 1; lastAdvanced = firstAdvanced + 4; for (var row = firstAdvanced; row < lastAdvanced; row++) { Fields.GetControlFromPosition(0, row).Visible = advanced.Checked; Fields.GetControlFromPosition(1, row).Visible = advanced.Checked; } }
            // Called once when the form loads, after all rows exist, so the advanced rows start
            // hidden until the box is checked.
            advanced.CheckedChanged += (_, _) => ShowAdvanced(); Load += (_, _) => ShowAdvanced();
        }
        // Contacts and attachments are edited in local copies and reach the record only when
        // Commit builds the updated record.
        var contacts = data.Contacts.ToList(); var contactList = new ListBox { Width = 560, Height = 85 };
        void RefreshContacts() { contactList.Items.Clear(); foreach (var c in contacts) contactList.Items.Add(c.Name + " · " + c.Email); }
        // Adds a button to the given row and returns it, so the caller can attach a Click handler.
        Button Action(Control row, string text) { var b = new Button { Text = text, AutoSize = true }; row.Controls.Add(b); return b; }
        // A new contact is appended only when ContactForm returns OK, and its Result is used.
        var contactButtons = new FlowLayoutPanel { AutoSize = true }; Action(contactButtons, "新增联系人").Click += (_, _) => { using var form = new ContactForm(); if (WorkspaceAdapter.ShowWorkspace(form, this) == DialogResult.OK) { contacts.Add(form.Result!); RefreshContacts(); } };
        // With no list selection the click does nothing; otherwise the edited contact replaces the
        // one at the same index.
        Action(contactButtons, "编辑联系人").Click += (_, _) => { var i = contactList.SelectedIndex; if (i < 0) return; using var form = new ContactForm(contacts[i]); if (WorkspaceAdapter.ShowWorkspace(form, this) == DialogResult.OK) { contacts[i] = form.Result!; RefreshContacts(); } };
        // These two rows and the two attachment rows are the four rows after the check box that
        // ShowAdvanced toggles; products build the contact list but never place it.
        if (kind is "customer" or "supplier") { Field("联系人", contactList); Field("", contactButtons); }
        var files = data.Attachments.ToList(); var fileLabel = new Label { AutoSize = true, Text = files.Count == 0 ? "未添加图片、PDF 或文本。" : $"已保存 {files.Count} 个附件" };
        // Only png, jpg, jpeg, pdf and txt files are offered; the value ImportAttachment returns
        // is kept in files, and an import error appears in ErrorLabel instead of leaving the form.
        var attachmentButton = Action(new FlowLayoutPanel { AutoSize = true }, "添加图片、PDF 或文本"); attachmentButton.Click += (_, _) => { try { using var dialog = new OpenFileDialog { Filter = "基础附件|*.png;*.jpg;*.jpeg;*.pdf;*.txt" }; if (WorkspaceAdapter.ShowWorkspace(dialog, this) == DialogResult.OK) { files.Add(session.Masters.ImportAttachment(dialog.FileName)); fileLabel.Text = $"已保存 {files.Count} 个附件"; } } catch (Exception ex) { ErrorLabel.Text = ex.Message; } };
        if (kind is "customer" or "supplier") { Field("附件", fileLabel); Field("", attachmentButton); }
        // Fills the list box with the record's existing contacts.
        RefreshContacts();
        Commit = () => {
            // Starting from a copy of the existing fields keeps keys that have no input, such as
            // hidden fields, unchanged.
            var fields = new System.Collections.Generic.Dictionary<string, string>(data.Fields);
            foreach (var (key, box) in inputs) fields[key] = box.Text;
            if (category is not null) fields["Category"] = category.Text;
            // The with-expression leaves data as it was, so a retried save after duplicate review
            // uses the same updated record.
            var updated = data with { Name = name.Text, Fields = fields, Contacts = contacts.ToArray(), Attachments = files.ToArray() };
            // The first attempt passes false; when possible duplicate customers exist, Save throws
            // DuplicateCustomerException carrying the candidates.
            try { Saved = session.Masters.Save(updated, false); }
            catch (DuplicateCustomerException ex)
            {
                using var duplicates = new DuplicateReviewForm(ex.Candidates);
                // Closing the review without OK aborts Commit with a message, and Saved stays
                // unset.
                if (WorkspaceAdapter.ShowWorkspace(duplicates, this) != DialogResult.OK) throw new InvalidOperationException("尚未保存，请先核对已有客户。");
                // Saves again with true once the user has confirmed the candidates.
                Saved = session.Masters.Save(updated, true);
            }
        };
    }
    /// <summary>The caption of a field that must be filled gets a trailing " *".</summary>
    private void Require(Control control) { if (Fields.GetControlFromPosition(0, Fields.GetRow(control)) is Label caption) caption.Text += " *"; }
    /// <summary>The label of the kind's field with this label, or null when the kind has no such field.</summary>
    private static string? LabelForField(string kind, string label) => MasterCatalog.Fields(kind).Any(f => f.Label == label) ? label : null;
}

/// <summary>
/// Edits one Contact. Result is set only by Commit, and only when a name is given.
/// </summary>
public sealed class ContactForm : EditorForm
{
    public Contact? Result { get; private set; }
    public ContactForm(Contact? data = null) : base("客户联系人", "填写完成后点击保存。未填写的资料可稍后补充。")
    {
        // A blank contact with all eight values empty, in constructor order starting with Id.
        data ??= new Contact("", "", "", "", "", "", "", "");
        var name = Input("姓名", "contactName", data.Name, false);
        var position = Input("职位", "position", data.Position, false);
        var phone = Input("电话", "phone", data.Phone, false);
        var whatsApp = Input("WhatsApp", "whatsapp", data.WhatsApp, false);
        var email = Input("Email", "email", data.Email, false);
        var language = Input("首选语言", "language", data.Language, false);
        var notes = Input("备注", "notes", data.Notes, true);
        Commit = () => {
            if (string.IsNullOrWhiteSpace(name.Text)) throw new ArgumentException("请填写联系人姓名。");
            // Keeps data.Id, so an edited contact keeps its identity and a new one keeps the empty
            // Id.
            Result = new Contact(data.Id, name.Text, position.Text, phone.Text, whatsApp.Text, email.Text, language.Text, notes.Text);
        };
    }
}

/// <summary>
/// Shows one row per candidate record, captioned with its name, and renames the save button, so
/// confirming means choosing to save despite the matches.
/// </summary>
public sealed class DuplicateReviewForm : EditorForm
{
    public DuplicateReviewForm(System.Collections.Generic.IReadOnlyList<MasterRecord> records)
        : base("可能已经存在这个客户", "请查看下列资料。不会自动合并；确定是另一家公司时再继续保存。")
    {
        foreach (var record in records)
        {
            var title = record.Name;
            // Three lines: country and website, address, then each contact's name, email and phone
            // joined with " / ".
            var body = new Label { AutoSize = true, Text = $"{record.Value("Country")}  {record.Value("Website")}\n{record.Value("Address")}\n{string.Join(" / ", record.Contacts.Select(c => c.Name + " " + c.Email + " " + c.Phone))}" };
            Field(title, body);
        }
        SaveButton.Text = "已查看，仍要保存";
    }
}

public sealed class DefinitionForm : EditorForm
{
    public DefinitionForm(AppSession s)
        : base("分类与特殊属性", "名称可以扩展；这里只记录资料，不自动判断合规。")
    {
        // Index 0 adds a product category and index 1 a special attribute; Commit turns index 1
        // into true, the same flag Definitions(true) uses to list special attributes.
        var kind = Choice("新增类型", "kind", new[] { "产品分类", "特殊属性" }, "产品分类");
        var name = Input("名称", "definitionName", "", false);
        // MaximumSize with width 400 and height 0 wraps a long list onto extra lines without
        // limiting its height.
        Field("已有分类", new Label { AutoSize = true, MaximumSize = new Size(400, 0), Text = string.Join("、", s.Masters.Definitions(false)) });
        Field("已有特殊属性", new Label { AutoSize = true, MaximumSize = new Size(400, 0), Text = string.Join("、", s.Masters.Definitions(true)) });
        Commit = () => s.Masters.AddDefinition(kind.SelectedIndex == 1, name.Text);
    }
}

public sealed class MasterDetailForm : Form
{
    /// <summary>
    /// Captions for known field keys; Describe shows unknown keys as they are, with an "Attribute:"
    /// prefix replaced by "特殊属性：".
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> Labels = new() {
        ["EnglishName"] = "英文标准名称", ["Model"] = "型号 / 货号", ["Specifications"] = "规格", ["Category"] = "分类",
        ["Material"] = "材质 / 成分", ["Usage"] = "用途", ["Dimensions"] = "尺寸", ["Weight"] = "单件重量 kg", ["Packaging"] = "包装", ["Unit"] = "单位", ["EffectiveDate"] = "生效日期",
        ["Country"] = "国家 / 地区", ["Address"] = "地址", ["Website"] = "网站", ["Registration"] = "注册号 / 税号", ["Source"] = "客户来源", ["Notes"] = "备注",
        ["Contact"] = "联系人", ["Phone"] = "电话", ["WhatsApp"] = "WhatsApp", ["Email"] = "Email", ["MainProducts"] = "主营产品" };
    public MasterDetailForm(AppSession session, MasterRecord record)
    {
        Text = record.Name + " · 资料详情"; Size = new(900, 720); StartPosition = FormStartPosition.CenterParent; Font = new("Microsoft YaHei UI", 10F);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(20) };
        Controls.Add(panel);
        var details = new TextBox { Multiline = true, ReadOnly = true, Width = 800, Height = 250, ScrollBars = ScrollBars.Vertical, Text = Describe(record) }; panel.Controls.Add(details);
        var versions = new ComboBox { Name = "versions", Width = 380, DropDownStyle = ComboBoxStyle.DropDownList };
        // ComboBox item positions match history positions, so the selected index picks the version
        // directly.
        var history = session.Masters.Versions(record.Id);
        // CreatedUtc is parsed and converted to local time for display.
        foreach (var v in history) versions.Items.Add($"版本 {v.Number} · {DateTime.Parse(v.CreatedUtc).ToLocalTime():yyyy-MM-dd HH:mm}");
        panel.Controls.Add(versions);
        var attachments = new FlowLayoutPanel { AutoSize = true, MaximumSize = new(800, 0) }; panel.Controls.Add(attachments);
        // Rebuilds the attachment area for one version: an export button per attachment, plus a
        // thumbnail for image files.
        void ShowAttachments(MasterRecord value)
        {
            // Copies the controls to an array first because removing them changes the collection;
            // disposing also frees each thumbnail's bitmap.
            foreach (var child in attachments.Controls.Cast<Control>().ToArray()) { attachments.Controls.Remove(child); child.Dispose(); }
            foreach (var id in value.Attachments)
            {
                try
                {
                    var file = session.Masters.ReadAttachment(id);
                    var button = new Button { Text = "导出：" + file.Name, AutoSize = true };
                    // Export reads the attachment again when clicked and writes its bytes to the
                    // chosen path; a write error shows in a message box.
                    button.Click += (_, _) => { using var save = new SaveFileDialog { FileName = file.Name }; if (WorkspaceAdapter.ShowWorkspace(save, this) == DialogResult.OK) { try { System.IO.File.WriteAllBytes(save.FileName, session.Masters.ReadAttachment(id).Data); } catch (Exception ex) { MessageBox.Show(this, ex.Message); } } };
                    attachments.Controls.Add(button);
                    // Extension check is case-insensitive, so ".PNG" also gets a thumbnail.
                    if (System.IO.Path.GetExtension(file.Name).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg")
                    {
                        using var stream = new System.IO.MemoryStream(file.Data);
                        using var picture = Image.FromStream(stream);
                        // Images wider or taller than 6000 pixels are rejected; the catch adds a
                        // red label after the export button, which is already in place.
                        if (picture.Width > 6000 || picture.Height > 6000) throw new System.IO.InvalidDataException("图片尺寸过大");
                        // The Bitmap copy lets the stream and the decoded image be disposed at the
                        // end of this block, because an image from Image.FromStream depends on its
                        // stream staying open.
                        var image = new Bitmap(picture);
                        var thumbnail = new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom, Width = 160, Height = 110 };
                        // The thumbnail owns its bitmap and disposes it together with itself.
                        thumbnail.Disposed += (_, _) => thumbnail.Image?.Dispose();
                        attachments.Controls.Add(thumbnail);
                    }
                }
                catch (Exception ex) { attachments.Controls.Add(new Label { AutoSize = true, MaximumSize = new(700, 0), ForeColor = Color.Firebrick, Text = "附件无法读取：" + ex.Message }); }
            }
        }
        // Setting index 0 fires the handler, so the text and attachments shown first come from
        // history[0], replacing the initial Describe(record) text.
        versions.SelectedIndexChanged += (_, _) => { var v = history[versions.SelectedIndex]; details.Text = Describe(v.Data); ShowAttachments(v.Data); }; versions.SelectedIndex = 0;
        if (record.Kind is "product" or "supplier")
        {
            var priceList = new TextBox { Multiline = true, ReadOnly = true, Width = 800, Height = 150, ScrollBars = ScrollBars.Vertical }; panel.Controls.Add(priceList);
            // One line per price record: quote date, supplier name, the quoted product version's
            // name and number (looked up by ProductVersionId), price, currency, minimum order,
            // lead time and notes.
            void Prices() => priceList.Text = string.Join(Environment.NewLine, session.Masters.Prices(record.Id).Select(p =>
                $"{p.QuoteDate:yyyy-MM-dd}  {session.Masters.Get(p.SupplierId)?.Name} → {session.Masters.Versions(p.ProductId).Single(v => v.Id == p.ProductVersionId).Data.Name}（版本{session.Masters.Versions(p.ProductId).Single(v => v.Id == p.ProductVersionId).Number}）  {p.Price} {p.Currency}  最低起订量 {p.Moq}  交期 {p.LeadTime}  {p.Notes}"));
            Prices();
            // Recording a new purchase price is possible only while the record is enabled.
            var buy = new Button { Text = "记录供应商采购报价", Name = "addPrice", AutoSize = true, Enabled = record.Enabled }; panel.Controls.Add(buy);
            // The price list is rebuilt only when PriceForm returns OK.
            buy.Click += (_, _) => { using var form = new PriceForm(session, record); if (WorkspaceAdapter.ShowWorkspace(form, this) == DialogResult.OK) Prices(); };
        }
    }
    /// <summary>
    /// First line is name, revision and status, then one line per non-empty field, then one line
    /// per contact. For example, Fields {"Country":"Chile","Attribute:CE":"yes","Notes":""} gives
    /// "国家 / 地区：Chile" and "特殊属性：CE：yes", and Notes is skipped.
    /// </summary>
    private static string Describe(MasterRecord r)
        => $"{r.Name} · 版本 {r.Revision} · {(r.Enabled ? "启用" : "停用")}\r\n" + string.Join("\r\n", r.Fields.Where(x => x.Value.Length > 0).Select(x => (Labels.GetValueOrDefault(x.Key) ?? x.Key.Replace("Attribute:", "特殊属性：")) + "：" + x.Value)) + "\r\n" + string.Join("\r\n", r.Contacts.Select(c => $"联系人：{c.Name} / {c.Position} / {c.Phone} / {c.WhatsApp} / {c.Email} / {c.Language} / {c.Notes}"));
}

/// <summary>
/// Field lists of the master editor. Keys are the MasterRecord.Fields keys the core and documents read.
/// For customers and suppliers the 3rd to 6th fields are the ones shown by "显示联系人与基础附件".
/// </summary>
public static class MasterCatalog
{
    public static string NameLabel(string kind) => kind == "customer" ? "客户名称" : kind == "product" ? "产品中文名称" : "供应商名称";
    /// <summary>
    /// The default arm covers "supplier" and every other kind. Every list ends with the "其他资料"
    /// entry that LabelForField looks for.
    /// </summary>
    public static (string Label, string Key)[] Fields(string kind) => kind switch
    {
        "product" => [("英文标准名称", "EnglishName"), ("型号 / 货号", "Model"), ("规格说明", "Specifications"), ("材质 / 成分", "Material"), ("颜色", "Color"), ("用途", "Usage"), ("尺寸", "Dimensions"), ("单件重量 kg", "Weight"), ("包装", "Packaging"), ("单位", "Unit"), ("技术说明", "Notes"), (MasterField.AdditionalFields, "AdditionalFields")],
        "customer" => [("英文名称", "EnglishName"), ("英文地址", "EnglishAddress"), ("国家 / 地区", "Country"), ("地址", "Address"), ("网站", "Website"), ("注册号 / 税号", "Registration"), ("客户来源", "Source"), ("备注", "Notes"), (MasterField.AdditionalFields, "AdditionalFields")],
        _ => [("英文名称", "EnglishName"), ("主营产品", "MainProducts"), ("联系人", "Contact"), ("电话", "Phone"), ("WhatsApp", "WhatsApp"), ("Email", "Email"), ("国家 / 地区", "Country"), ("地址", "Address"), ("英文地址", "EnglishAddress"), ("网站", "Website"), ("备注", "Notes"), (MasterField.AdditionalFields, "AdditionalFields")],
    };
    /// <summary>The blank choice; the saved categories come from MasterDataService.Definitions.</summary>
    public static string[] BuiltInCategories(string kind) => kind == "product" ? [""] : [];
}
/// <summary>
/// Used as a field label in every catalog list and as the region label for the editor's field
/// rules.
/// </summary>
public static class MasterField { public const string AdditionalFields = "其他资料"; }

/// <summary>Which master table a field region belongs to.</summary>
public sealed record AdjustableTable(string Name) { public static AdjustableTable ForKind(string kind) => new("master:" + kind); }
public sealed record AdjustableFieldRegion(AdjustableTable Table, string Label);
/// <summary>
/// Hidden = true removes the field with this label from MasterEditForm.
/// </summary>
public sealed record TableFieldRule(bool Hidden);
/// <summary>Field rules of one region, keyed by field label.</summary>
public sealed record TableFieldSpec(IReadOnlyDictionary<string, TableFieldRule> TryFormRules) { public static readonly TableFieldSpec Empty = new(new Dictionary<string, TableFieldRule>()); }
/// <summary>Reads a region's field rules from the session state ("table-spec:" + table + ":" + label); none saved means no rules.</summary>
public sealed class TableSpecStore(AppSession session)
{
    /// <summary>
    /// A null or empty state value gives Empty; otherwise the JSON is decoded into rules keyed by
    /// field label, for example from key "table-spec:master:product:其他资料".
    /// </summary>
    public TableFieldSpec Load(AdjustableFieldRegion region) => session.ReadState("table-spec:" + region.Table.Name + ":" + region.Label) is { Length: > 0 } json ? new(OrderService.Decode<Dictionary<string, TableFieldRule>>(json)) : TableFieldSpec.Empty;
}
/// <summary>
/// Each access creates a new TableSpecStore, so every Load reads the current session state.
/// </summary>
internal static class TableSpecAccess { extension(AppSession session) { public TableSpecStore TableSpecs => new(session); } }
