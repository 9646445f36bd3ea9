/*
 * Imports a supplier's Excel product catalogue through a dialog. The user picks a workbook,
 * chooses a sheet, maps its columns to catalogue fields, reviews a preview and only then confirms.
 * LoadWorkbook selects a sheet, which fires MapSheet, which calls BuildPreview. BuildPreview
 * stores the preview in pending and enables confirmation only when no row issue or mapping error
 * remains. Editing a default, a column choice or the acknowledgement checkbox clears pending and
 * disables confirm, so an import always uses the preview currently shown.
 */
using TradeAssistant.Core;
namespace TradeAssistant.Desktop;
public sealed class CatalogImportForm : Form
{
    private readonly AppSession s;
    private readonly string supplier;
    private readonly FlowLayoutPanel top = new() { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
    private readonly DataGridView preview = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells, ShowCellToolTips = true, Name = "catalogImportRows" };
    private readonly Label message = FlowUi.Label("");
    private readonly ComboBox sheets = new() { DropDownStyle = ComboBoxStyle.DropDownList, Name = "catalogSheet", Width = 240 };
    private readonly FlowLayoutPanel maps = new() { AutoSize = true, MaximumSize = new Size(800, 0) };
    private CatalogWorkbook? workbook;
    /// <summary>
    /// Holds the last preview that had no issues; null means there is nothing to confirm.
    /// </summary>
    private CatalogImportPreview? pending;
    private string file = "";
    /// <summary>
    /// Keyed by catalogue field name; each combo's SelectedIndex minus one gives the sheet column
    /// index, or -1 for the placeholder entry.
    /// </summary>
    private Dictionary<string, ComboBox> mapping = [];
    private Button confirm = null!;
    private readonly CheckBox showMapping = new() { Text = "查看 / 调整Excel列对应关系", AutoSize = true, Name = "catalogShowMapping" };
    private readonly ComboBox defaultCurrency = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130, Name = "catalogDefaultCurrency" };
    private readonly TextBox defaultUnit = new() { Width = 120, Name = "catalogDefaultUnit", PlaceholderText = "例如：PCS、KG" };
    private readonly CheckBox checkedChanges = new() { Text = "已逐项核对相同型号的规格变化，保留旧版本并更新目录", AutoSize = true, Name = "catalogCheckedChanges" };
    public CatalogImportForm(AppSession session, string supplierId)
    {
        s = session; supplier = supplierId;
        Text = "导入厂家Excel产品目录"; Size = new Size(920, 700);
        UiAppearance.ApplyWindow(this);
        Controls.Add(preview); Controls.Add(top);
        FlowUi.Button(top, "选择Excel文件", "catalogChooseExcel", () => { using var d = new OpenFileDialog { Filter = "Excel工作簿|*.xlsx" }; if (d.ShowDialog(this) == DialogResult.OK) LoadWorkbook(d.FileName); });
        top.Controls.Add(sheets); top.Controls.Add(maps); top.Controls.Add(message);
        sheets.SelectedIndexChanged += (_, _) => MapSheet();
        top.Controls.Add(showMapping);
        showMapping.CheckedChanged += (_, _) => maps.Visible = showMapping.Checked;
        maps.Visible = false;
        var defaults = new FlowLayoutPanel { AutoSize = true };
        defaults.Controls.Add(FlowUi.Label("Excel未写币种时，按"));
        defaultCurrency.Items.Add("暂不确定"); defaultCurrency.Items.AddRange([.. s.Pricing.Catalog().Currencies.Select(c => c.Code)]); defaultCurrency.SelectedIndex = 0;
        defaults.Controls.Add(defaultCurrency); defaults.Controls.Add(FlowUi.Label("未写计价单位时，按")); defaults.Controls.Add(defaultUnit);
        top.Controls.Add(defaults);
        // Changing a default changes the mapped products, so the current preview is stale and must
        // be rebuilt before confirming.
        defaultCurrency.SelectedIndexChanged += (_, _) => { pending = null; confirm.Enabled = false; };
        defaultUnit.TextChanged += (_, _) => { pending = null; confirm.Enabled = false; };
        top.Controls.Add(checkedChanges);
        checkedChanges.CheckedChanged += (_, _) => { pending = null; confirm.Enabled = false; };
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        Controls.Add(bottom);
        FlowUi.Button(bottom, "更新导入预览", "catalogPreview", BuildPreview);
        confirm = FlowUi.Button(bottom, "确认导入厂家资料库", "catalogConfirmImport", () =>
        {
            try
            {
                if (pending == null) throw new ArgumentException("请先查看无异常的导入预览。");
                // Imports the previewed rows, not the current grid contents. Throws when nothing
                // valid is pending, and the catch shows the message.
                var result = s.SupplierCatalog.Import(pending, true);
                message.Text = $"✓ 新增{result.Added}，更新{result.Updated}，跳过{result.Skipped}，异常{result.Invalid}。未加入任何客户报价。";
                // Clearing pending stops the same preview from being imported twice.
                pending = null; confirm.Enabled = false;
                // A new undo button is added after each successful import, each bound to its own
                // import id through the captured result.
                FlowUi.Button(bottom, "撤销本次导入", "catalogUndo", () =>
                {
                    try { s.SupplierCatalog.UndoImport(result.Id, "用户发现导入内容不适用"); message.Text = "已撤销本次目录变更，历史及业务引用仍保留。"; }
                    catch (Exception ex) { message.Text = ex.Message; }
                });
            }
            catch (Exception ex) { message.Text = ex.Message; }
        }); confirm.Enabled = false;
        FlowUi.Button(bottom, "返回原任务", "catalogImportReturn", Close);
        message.Name = "catalogImportResult";
        top.Name = "catalogImportHeader";
        // Caps widths so wrapping labels and panels stay inside the window, never narrower than
        // 180 pixels.
        void fit()
        {
            var width = Math.Max(180, ClientSize.Width - top.Padding.Horizontal - 12);
            message.MaximumSize = new Size(width, 0);
            checkedChanges.MaximumSize = new Size(width, 0);
            defaults.MaximumSize = new Size(width, 0);
            maps.MaximumSize = new Size(width, 0);
        }

        SizeChanged += (_, _) => fit();
        fit();
    }
    public void LoadWorkbook(string path)
    {
        try
        {
            // The change acknowledgement belongs to one workbook, so it is reset. Selecting sheet
            // 0 after clearing the list raises SelectedIndexChanged, which runs MapSheet and a
            // fresh preview. A workbook with no sheets makes that selection throw, and the message
            // is shown.
            workbook = CatalogExcel.Read(path); file = path; checkedChanges.Checked = false; sheets.Items.Clear();
            sheets.Items.AddRange([.. workbook.Sheets.Select(x => x.Name)]); sheets.SelectedIndex = 0;
        }
        catch (Exception ex) { message.Text = ex.Message; pending = null; confirm.Enabled = false; }
    }
    private void MapSheet()
    {
        if (workbook == null || sheets.SelectedIndex < 0) return;
        // Rebuilt per sheet because header lists differ between sheets.
        maps.Controls.Clear(); mapping.Clear();
        var sheet = workbook.Sheets[sheets.SelectedIndex]; var suggested = CatalogExcel.Suggest(sheet);
        foreach (var col in CatalogExcel.Columns)
        {
            var box = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
            box.Controls.Add(FlowUi.Label(col.Chinese));
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 135, Name = "map" + col.Field }; combo.Items.Add("未提供 / 待确认");
            combo.Items.AddRange([.. sheet.Headers.Select((h, i) => $"{i + 1}. {h}")]);
            // Suggestions are column indexes with -1 for none; adding one skips the placeholder.
            // For example, a suggestion of 2 selects "3. header" and -1 selects the placeholder.
            combo.SelectedIndex = suggested[col.Field] + 1; box.Controls.Add(combo); mapping[col.Field] = combo; maps.Controls.Add(box);
            combo.SelectedIndexChanged += (_, _) => { pending = null; confirm.Enabled = false; };
        }
        BuildPreview();
    }
    private void BuildPreview()
    {
        try
        {
            if (workbook == null) return;
            // An empty currency string is passed when the placeholder is selected.
            var mapped = CatalogExcel.Map(workbook.Sheets[sheets.SelectedIndex], mapping.ToDictionary(x => x.Key, x => x.Value.SelectedIndex - 1), defaultCurrency.SelectedIndex > 0 ? defaultCurrency.Text : "", defaultUnit.Text.Trim());
            // When the checkbox is ticked, every mapped SKU is passed as acknowledged, otherwise
            // null. The evidence records the sheet, mapping and defaults used.
            pending = s.SupplierCatalog.Preview(supplier, mapped.Products, "Excel：" + Path.GetFileName(file), workbook.Hash, checkedChanges.Checked ? [.. mapped.Products.Select(p => p.Sku)] : null, new CatalogImportEvidence(workbook.Sheets[sheets.SelectedIndex], mapping.ToDictionary(x => x.Key, x => x.Value.SelectedIndex - 1), defaultCurrency.SelectedIndex > 0 ? defaultCurrency.Text : "", defaultUnit.Text.Trim()));
            preview.DataSource = pending.Rows.Select(r =>
            {
                // Fetches the exact version the row would replace, so old name, material and
                // specification appear beside the new ones. Single throws unless exactly one
                // version matches, and the catch reports it.
                var oldVersion = r.ExistingId == null ? null : s.SupplierCatalog.History(r.ExistingId).Single(v => v.Version == r.ExistingVersion);
                return new
                {
                    行 = r.Row,
                    厂家型号 = r.Product.Sku,
                    厂家名称 = r.Product.Name,
                    原厂家名称 = oldVersion?.Product.Name ?? "",
                    旧材质 = oldVersion?.Product.Material ?? "",
                    材质 = r.Product.Material,
                    旧规格 = oldVersion?.Product.Specification ?? "",
                    规格 = r.Product.Specification,
                    厂家价格 = r.Product.Price,
                    币种 = r.Product.Currency,
                    计价单位 = r.Product.Unit,
                    状态 = r.Change switch { CatalogChange.New => "新增", CatalogChange.Updated => "更新", CatalogChange.Unchanged => "未变化", _ => "需要核对" },
                    说明 = string.Join("；", r.Issues)
                };
            }).ToArray();
            var issues = pending.Rows.Count(r => r.Issues.Length > 0);
            // Only the first three mapping errors are shown in the message.
            message.Text = $"识别{pending.Rows.Length}行；需核对{issues}行。{string.Join("；", mapped.Errors.Take(3))}";
            // An unmapped SKU or name column reveals the mapping panel so the user can fix it.
            if (mapping["Sku"].SelectedIndex == 0 || mapping["Name"].SelectedIndex == 0) showMapping.Checked = true;
            confirm.Enabled = issues == 0 && mapped.Errors.Length == 0;
            // A preview with problems is discarded so confirm cannot use it.
            if (!confirm.Enabled) pending = null;
        }
        catch (Exception ex) { message.Text = ex.Message; pending = null; confirm.Enabled = false; }
    }
}
