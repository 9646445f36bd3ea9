/*
 * Defines the desktop screens for preparing outgoing material. The hub gathers audience, contact,
 * language, supplier, shipment and spec version into a MaterialRequest, creates a material and
 * opens it in a preview. The preview shows the stored snapshot, copies or exports it, and opens
 * regenerated or derived materials in new previews. The sent, language and history forms record
 * actual sending, store language preferences and reopen saved materials. Indexes into Audiences
 * are cast directly to and from MaterialAudience, so the array and the enum must keep the same
 * order.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public static class MaterialUi
{
    /// <summary>
    /// Position matters: index 1 is supplier, 2 is forwarder and 3 is customs, and the visibility
    /// rules in MaterialHubForm depend on these indexes.
    /// </summary>
    public static readonly string[] Audiences = { "发给客户", "发给厂家 / 供应商", "发给货代", "发给报关 / 清关", "内部使用" };
    public static readonly string[] Languages = { "中文", "英文", "中英双语" };
    /// <summary>
    /// Runs parallel to Languages, so the combo box index selects the code at the same position.
    /// </summary>
    public static readonly string[] LanguageCodes = { "zh", "en", "bi" };
}
public sealed class MaterialHubForm : EditorForm
{
    public MaterialHubForm(AppSession s, string? order = null, string? product = null)
        : base("生成资料", "同一数据只维护一次。选择接收对象，软件整理当前已有资料；预估和待确认会保留标识。")
    {
        var audience = Choice("准备发给", "materialAudience", MaterialUi.Audiences, MaterialUi.Audiences[(int)s.Materials.SuggestAudience(order)]);
        var contact = Input("联系人 / 接收方", "materialContact");
        var language = Choice("资料语言", "materialLanguage", MaterialUi.Languages, "中文");
        var suppliers = s.Masters.Search("supplier").Where(x => x.Enabled).ToArray();
        var supplier = Choice("适用厂家（按需选择）", "materialSupplier", (new[] { "暂不指定" }).Concat(suppliers.Select(x => x.Name)).ToArray(), "暂不指定");
        var shipments = order == null ? Array.Empty<ShipmentRecord>() : s.Shipments.List(order);
        var shipment = Choice("本批货物（如适用）", "materialShipment", (new[] { "尚未指定Shipment" }).Concat(shipments.Select(x => x.Number)).ToArray(), "尚未指定Shipment");
        // Flattens every version of every variant of the product into one list. Its order matches
        // the labels on the next line, which the index lookup in Request relies on.
        var specifications = product == null ? Array.Empty<SpecificationVersion>() : s.ProductSpecs.Variants(product).SelectMany(v => s.ProductSpecs.Versions(v.Id)).ToArray();
        // Each label reads as the variant name plus the version, for example "Steel / V3".
        var spec = Choice("产品型号规格版本（按需）", "materialSpecVersion", (new[] { "不另选型号版本" }).Concat(specifications.Select(v => s.ProductSpecs.Variants(v.ProductId).Single(x => x.Id == v.VariantId).Name + " / V" + v.Version)).ToArray(), "不另选型号版本");
        // Hides or shows every control in the same layout row, so a field's caption goes with its
        // editor.
        void SetVisible(Control control, bool visible)
        {
            int row = Fields.GetRow(control);
            foreach (Control item in Fields.Controls) if (Fields.GetRow(item) == row) item.Visible = visible;
        }
        void Signal()
        {
            // The supplier picker appears only for the supplier (1) and forwarder (2) audiences.
            SetVisible(supplier, audience.SelectedIndex is 1 or 2);
            // The shipment picker needs an order and appears only for the forwarder (2) or customs
            // (3) audiences.
            SetVisible(shipment, order != null && audience.SelectedIndex is 2 or 3);
            SetVisible(spec, product != null);
            var suggested = s.Materials.SuggestLanguage(Request());
            // An unknown suggested code falls back to index 0, Chinese. For example, "fr" gives
            // IndexOf −1, and Math.Max turns it into 0. Because Signal runs again on every
            // audience or supplier change and whenever the contact field loses focus, a language
            // picked by hand is replaced by the suggestion.
            language.SelectedIndex = Math.Max(0, Array.IndexOf(MaterialUi.LanguageCodes, suggested));
        }
        // Index 0 of each optional picker is a placeholder that means null, so selection i maps to
        // array element i−1.
        MaterialRequest Request() => new(order, (MaterialAudience)audience.SelectedIndex, MaterialUi.LanguageCodes[language.SelectedIndex], contact.Text, shipment.SelectedIndex == 0 ? null : shipments[shipment.SelectedIndex - 1].Id, product, supplier.SelectedIndex == 0 ? null : suppliers[supplier.SelectedIndex - 1].Id, null, spec.SelectedIndex == 0 ? null : specifications[spec.SelectedIndex - 1].Id);
        audience.SelectedIndexChanged += (_, _) => Signal();
        supplier.SelectedIndexChanged += (_, _) => Signal();
        contact.Leave += (_, _) => Signal();
        // Runs once so the initial visibility and language match the default audience.
        Signal();
        SaveButton.Text = "整理并预览";
        ContinueWithoutClosing = () =>
        {
            // Each click creates a new material, with no parent, from the current choices.
            var material = s.Materials.Create(Request(), null, "AUD-1.0");
            using var preview = new MaterialPreviewForm(s, material.Id);
            WorkspaceAdapter.ShowWorkspace(preview, this);
            return true;
        };
        var tools = new FlowLayoutPanel { AutoSize = true };
        Field("按需查看", tools);
        FlowUi.Button(tools, "历史资料 / 发送记录", "materialHistory", () => { using var f = new MaterialHistoryForm(s, order, product); WorkspaceAdapter.ShowWorkspace(f, this); });
        if (s.Auth.Can(Permission.EditOrders)) FlowUi.Button(tools, "附件对象审核", "materialAttachments", () => { using var f = new MaterialAttachmentForm(s, order, product); WorkspaceAdapter.ShowWorkspace(f, this); });
        FlowUi.Button(tools, "默认语言", "materialDefaults", () =>
        {
            // The language owner is the chosen supplier; otherwise the order's customer when the
            // audience is CUSTOMER and an order exists; otherwise the contact text.
            var root = Request(); var owner = root.SupplierId ?? (root.Audience == MaterialAudience.CUSTOMER && order != null ? s.Orders.Get(order).CustomerId : null) ?? root.Contact;
            if (string.IsNullOrWhiteSpace(owner)) throw new ArgumentException("请先选择客户 / 厂家或填写联系人。");
            using var language = new MaterialLanguageForm(s, owner, contact.Text);
            // Signal runs again afterwards so a preference saved in that form changes the
            // suggested language right away.
            WorkspaceAdapter.ShowWorkspace(language, this); Signal();
        });
    }
}
public sealed class MaterialPreviewForm : EditorForm
{
    public MaterialPreviewForm(AppSession s, string id) : base("资料预览 · 复制前核对", "资料保留当前快照。复制不代表发送，标记已发送须由您明确确认。")
    {
        var view = s.Materials.Get(id); var m = view.Data;
        // Every row not marked Confirmed counts as estimated or pending.
        var unresolved = m.Rows.Count(r => r.Confidence != MaterialConfidence.Confirmed);
        var status = FlowUi.Label($"准备发给：{MaterialUi.Audiences[(int)m.Request.Audience]} {m.Request.Contact}\n已整理 {m.Rows.Length} 项；其中 {unresolved} 项为预估 / 待确认。{view.Warning}", 10);
        // The status shows the warning colour if any row is unresolved or the material is stale,
        // and the success colour only when neither holds.
        status.ForeColor = unresolved > 0 || view.Stale ? UiAppearance.Current.Palette.Warning : UiAppearance.Current.Palette.Success;
        Field("当前资料", status);
        var text = Input("内容", "materialText", s.Materials.PreviewText(id), true);
        text.ReadOnly = true; text.Height = 240;
        Shown += (_, _) => SaveButton.Focus();
        var more = new CheckBox { Name = "materialMore", Text = "查看详细字段与来源", AutoSize = true };
        Field("详细资料", more);
        // Each row appears as key, confidence text in the request's language, and source,
        // separated by pipes.
        var details = Input("字段与来源", "materialFields", string.Join("\r\n", m.Rows.Select(r => r.Key + " | " + MaterialText.State(r.Confidence, m.Request.Language) + " | " + r.Source)), true);
        details.ReadOnly = true;
        void Signal()
        {
            int row = Fields.GetRow(details);
            foreach (Control control in Fields.Controls) if (Fields.GetRow(control) == row) control.Visible = more.Checked;
        }
        Signal(); more.CheckedChanged += (_, _) => Signal();
        SaveButton.Text = "预览并复制";
        // Copying only fills the clipboard and relabels the button; sending is recorded separately
        // through the sent form.
        ContinueWithoutClosing = () => { Clipboard.SetText(s.Materials.CopyText(id)); SaveButton.Text = "已复制（尚未发送）"; return true; };
        var actions = new FlowLayoutPanel { AutoSize = true };
        Field("按需操作", actions);
        FlowUi.Button(actions, "保存XLSX / PDF", "materialExport", () =>
        {
            using var folder = new FolderBrowserDialog { Description = "选择保存资料副本的文件夹" };
            if (WorkspaceAdapter.ShowWorkspace(folder, this) != DialogResult.OK) return;
            // Export files are named from the material id and version, for example
            // "Material-42-V2.pdf".
            foreach (var file in s.Materials.Export(id, new TradeAssistant.Documents.MaterialExporter())) File.WriteAllBytes(Path.Combine(folder.SelectedPath, "Material-" + m.Id + "-V" + m.Version + "." + file.Extension), file.Bytes);
            var attachments = s.Materials.Attachments(id);
            // The index in each attachment name keeps attachments with the same name apart.
            // Path.GetFileName drops any directory part of the stored name.
            for (int i = 0; i < attachments.Length; i++) File.WriteAllBytes(Path.Combine(folder.SelectedPath, "Material-" + m.Id + "-attachment-" + i + "-" + Path.GetFileName(attachments[i].Name)), attachments[i].Bytes);
        });
        FlowUi.Button(actions, "标记已发送", "materialSent", () => { using var f = new MaterialSentForm(s, id); WorkspaceAdapter.ShowWorkspace(f, this); });
        FlowUi.Button(actions, "按最新资料重新生成", "materialRegenerate", () =>
        {
            // Rebuilds the same request with this material as the parent, so the new version
            // reflects the current data.
            var next = s.Materials.Create(m.Request, id, "AUD-1.0"); using var f = new MaterialPreviewForm(s, next.Id); WorkspaceAdapter.ShowWorkspace(f, this);
        });
        if (m.Request.Audience == MaterialAudience.LOGISTICS)
        {
            // This button appears only for forwarder material that has a row key containing
            // "missingpack".
            if (m.Rows.Any(r => r.Key.Contains("missingpack"))) FlowUi.Button(actions, "向厂家确认包装", "materialAskPacking", () =>
            {
                var next = s.Materials.PrepareSupplierPacking(id); using var f = new MaterialPreviewForm(s, next.Id); WorkspaceAdapter.ShowWorkspace(f, this);
            });
        }
        var order = m.Request.OrderId;
        if (order != null)
        {
            FlowUi.Button(actions, "粘贴回复 / 逐项确认", "materialReply", () =>
            {
                // The message role follows the audience, and any audience not matched becomes
                // Customer. The contact comes from the SENT event when there is one and otherwise
                // from the request. SingleOrDefault expects at most one such event.
                using var f = new CommunicationCockpitForm(s, order, null, m.Request.Audience switch { MaterialAudience.SUPPLIER => MessageRole.Supplier, MaterialAudience.LOGISTICS => MessageRole.Logistics, MaterialAudience.CUSTOMS => MessageRole.Customs, _ => MessageRole.Customer }, view.Events.SingleOrDefault(e => e.Kind == "SENT")?.Contact ?? m.Request.Contact, m.Request.ShipmentId);
                WorkspaceAdapter.ShowWorkspace(f, this);
            });
            FlowUi.Button(actions, "补充产品规格", "materialSpecifications", () => { using var f = new OrderSpecHubForm(s, order); WorkspaceAdapter.ShowWorkspace(f, this); });
        }
        var parent = m.Request.ParentMaterialId;
        if (parent != null) FlowUi.Button(actions, "返回原货代资料", "materialReturn", () =>
        {
            // Recreates the parent's request as a new material whose parent is the original id,
            // rather than reopening the old snapshot.
            var original = s.Materials.Read(parent); var next = s.Materials.Create(original.Request, parent, "AUD-1.0"); using var f = new MaterialPreviewForm(s, next.Id); WorkspaceAdapter.ShowWorkspace(f, this);
        });
    }
}
public sealed class MaterialSentForm : EditorForm
{
    public MaterialSentForm(AppSession s, string id) : base("记录实际发送", "软件不会替您发送。请在实际发送后记录对象和联系人。")
    {
        var old = s.Materials.Read(id);
        // Both fields start from the request's contact, so the recipient should be corrected if it
        // differs.
        var recipient = Input("接收公司 / 对象", "materialRecipient", old.Request.Contact);
        var contact = Input("联系人", "materialSentContact", old.Request.Contact);
        var yes = new CheckBox { Name = "materialSentConfirmed", Text = "我确认已实际发送这份资料", AutoSize = true };
        Field("实际确认", yes);
        SaveButton.Text = "保存发送记录";
        // The confirmation checkbox value is passed to MarkSent together with the two text fields.
        Commit = () => s.Materials.MarkSent(id, recipient.Text, contact.Text, yes.Checked);
    }
}
public sealed class MaterialLanguageForm : EditorForm
{
    public MaterialLanguageForm(AppSession s, string entity, string contact = "") : base("常用语言", "zh中文、en英文、bi中英双语。其他语言代码可以记录偏好，当前输出仍使用已支持语言。")
    {
        // Both codes default to "zh" when no preference is stored for this entity and contact.
        var old = s.Materials.Language(entity, contact); var chat = Input("沟通语言代码", "materialChatLanguage", old?.Communication ?? "zh"); var docs = Input("资料语言代码", "materialDocumentLanguage", old?.Documents ?? "zh");
        // Passes the stored version, or 0 when no preference exists yet.
        Commit = () => s.Materials.SaveLanguage(entity, contact, chat.Text, docs.Text, old?.Version ?? 0);
    }
}
public sealed class MaterialHistoryForm : EditorForm
{
    public MaterialHistoryForm(AppSession s, string? order, string? product) : base("历史资料与发送记录", "历史资料不自动改变。过期的已发送资料需要重新整理并确认是否补发。")
    {
        var items = s.Materials.List(order, product);
        // The status label gives stale priority over sent, and sent priority over not yet sent.
        var list = Choice("已保存资料", "materialSaved", (new[] { "请选择" }).Concat(items.Select(m => "V" + m.Data.Version + " " + MaterialUi.Audiences[(int)m.Data.Request.Audience] + " / " + (m.Stale ? "旧资料基于旧数据" : m.Sent ? "已发送" : "尚未发送") + " / " + m.Data.Utc)).ToArray(), "请选择");
        SaveButton.Text = "查看资料";
        ContinueWithoutClosing = () =>
        {
            // Index 0 is the prompt entry, so item i in the list is items[i−1].
            if (list.SelectedIndex == 0) throw new ArgumentException("请先选择资料。");
            using var form = new MaterialPreviewForm(s, items[list.SelectedIndex - 1].Data.Id);
            WorkspaceAdapter.ShowWorkspace(form, this); return true;
        };
    }
}
