/*
 * Builds data-entry dialogs. Each dialog has a hint at the top, a scrolling two-column grid of
 * captions and inputs, and a bottom panel holding an error label with Save and Cancel. Subclasses
 * add rows through the field helpers and set Commit, and optionally ContinueWithoutClosing. Save
 * runs SubmitWorkspace, which first lets ContinueWithoutClosing spend the click on advancing a
 * step, then runs Commit, and closes with OK unless Commit throws. EnableQuestionMode and
 * EnableGuidedPages both work by hiding grid rows so only part of the form shows at a time. Both
 * must be called after all fields exist, since they snapshot the visible rows.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

/// <summary>顺序录入表单。</summary>
public class EditorForm : Form
{
    /// <summary>
    /// Column 0 holds captions and column 1 holds the inputs, one field per row; the stepping modes
    /// only walk column-1 controls.
    /// </summary>
    protected readonly TableLayoutPanel Fields = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        ColumnCount = 2,
        Padding = new Padding(22, 18, 22, 10),
    };

    public Button SaveButton { get; } = new()
    {
        Text = "保存",
        Name = "save",
        AutoSize = true,
        MinimumSize = new Size(115, 38),
    };

    public Label ErrorLabel { get; } = new()
    {
        AutoSize = true,
        ForeColor = UiAppearance.Current.Palette.Error,
        MaximumSize = new Size(620, 0),
        Name = "error",
    };

    /// <summary>
    /// Runs only after ContinueWithoutClosing declines the click; any exception it throws is shown
    /// in ErrorLabel and the form stays open.
    /// </summary>
    protected Action? Commit;
    protected FlowLayoutPanel Actions { get; } = new() { AutoSize = true };
    /// <summary>
    /// Returning true consumes a Save click as a step change, without committing or closing;
    /// EnableQuestionMode does nothing on a form that already set this.
    /// </summary>
    protected Func<bool>? ContinueWithoutClosing;
    /// <summary>
    /// Called after a Commit or step exception has been written to ErrorLabel.
    /// </summary>
    protected Action? SaveFailed;
    public bool QuestionMode { get; private set; }
    /// <summary>
    /// Controls here are never made into questions, even if they are editable.
    /// </summary>
    private readonly HashSet<Control> existingValues = [];
    /// <summary>
    /// Controls here become questions even if their type would not qualify.
    /// </summary>
    private readonly HashSet<Control> explicitQuestions = [];
    /// <summary>
    /// Maps a companion control to the question whose step also shows it.
    /// </summary>
    private readonly Dictionary<Control, Control> questionCompanions = [];

    /// <summary>Marks a picker as a step of the sequential questionnaire.</summary>
    protected void IncludeQuestion(Control control) => explicitQuestions.Add(control);

    /// <summary>Keeps a controlled companion control visible on its question's step.</summary>
    protected void ShowWithQuestion(Control control, Control question) =>
        questionCompanions[control] = question;

    /// <summary>Preserve a known snapshot that never becomes an editable question.</summary>
    protected void UseExistingValue(Control control) => existingValues.Add(control);

    /// <summary>Uses a supplier's saved contact only when this requirement is blank.</summary>
    public void SupplyManualSource(TextBox control, string source)
    {
        // A non-blank requirement keeps its own text; either way the control is excluded from the
        // questionnaire.
        if (string.IsNullOrWhiteSpace(control.Text)) control.Text = source;
        UseExistingValue(control);
    }

    /// <summary>A requirement currently using manual fallback may be replaced after a supplier is saved.</summary>
    public void SupplyManualSource(TextBox control, Func<string> source)
    {
        if (string.IsNullOrWhiteSpace(control.Text)) control.Text = source();
        UseExistingValue(control);
        // Wraps the current Commit, so a later plain assignment to Commit would drop this refresh;
        // call it after the form's own Commit is set.
        var original = Commit;
        Commit = () =>
        {
            // Blank text, or text still starting with the manual-entry prefix, is refreshed from
            // the source at save time, before the wrapped commit reads it.
            if (string.IsNullOrWhiteSpace(control.Text) ||
                control.Text.StartsWith("Manual Entry /"))
                control.Text = source();
            original?.Invoke();
        };
    }

    /// <summary>Marks the form as already in question mode, so the step-by-step questionnaire is not applied.</summary>
    protected void KeepSingleQuestion() => QuestionMode = true;

    public void EnableQuestionMode()
    {
        // Runs at most once, and never on forms that do their own stepping through
        // ContinueWithoutClosing.
        if (QuestionMode || ContinueWithoutClosing is not null) return;
        QuestionMode = true;
        // Only rows visible now take part; rows hidden at this point are left untouched by Show.
        var rows = Fields.Controls.Cast<Control>().Where(c => Fields.GetColumn(c) == 1 && c.Visible).OrderBy(Fields.GetRow).ToArray();
        // Read-only text boxes and other displays are not steps, but they stay in rows, so they
        // appear only in the complete view or as companions.
        var questions = rows.Where(c => !existingValues.Contains(c) &&
            (explicitQuestions.Contains(c) || (c is TextBox { ReadOnly: false } or ComboBox or DateTimePicker or CheckBox))).ToArray();
        // With no questions the form stays fully visible, yet QuestionMode is already true, so
        // later calls also return.
        if (questions.Length == 0) return;
        // The original caption is restored on the last step, and a plain "保存" becomes "确认保存".
        var lastText = SaveButton.Text;
        var step = 0;
        var completeView = false;
        // Cell (0,2) of the constructor's layout is the bottom button panel.
        var position = (FlowLayoutPanel)((TableLayoutPanel)Controls[0]).GetControlFromPosition(0, 2)!;
        // A stable, hidden field records the one visible question.
        var marker = new TextBox { Name = "questionPosition", Visible = false, Text = "0" };
        // Other code can set this box's text to jump to a step by index.
        position.Controls.Add(marker);
        var nav = new FlowLayoutPanel { AutoSize = true };
        Button? previous = null;
        previous = FlowUi.Button(nav, "← 上一步", "questionPrevious", () => { step = Math.Max(0, step - 1); Show(); });
        var expand = new CheckBox { Text = "查看本步骤全部内容 ▾", Name = "questionAll", AutoSize = true };
        nav.Controls.Add(expand);
        expand.CheckedChanged += (_, _) => { completeView = expand.Checked; Show(); };
        position.Controls.Add(nav);
        // Index 0 puts the navigation above the error label and the Save/Cancel row.
        position.Controls.SetChildIndex(nav, 0);
        marker.TextChanged += (_, _) =>
        {
            // Non-numbers, out-of-range indexes and the current step are ignored, which also keeps
            // Show's own write-back from re-entering.
            if (int.TryParse(marker.Text, out var requested) && requested >= 0 &&
                requested < questions.Length && requested != step)
            {
                step = requested;
                Show();
            }
        };
        ContinueWithoutClosing = () =>
        {
            // In complete view, or on the last step, the click falls through to Commit.
            if (completeView || step >= questions.Length - 1) return false;
            step++;
            Show();
            return true;
        };
        // The Cancel button sits inside the Actions panel, one level below the button panel, hence
        // the nested search.
        foreach (var button in position.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<Button>().Where(b => b.DialogResult == DialogResult.Cancel)) button.Text = "返回";
        Show();

        void Show()
        {
            // A row shows in complete view, when it is the current question, or when it is that
            // question's companion. Every LinkLabel also shows while the current question is named
            // "guidedSupplier".
            foreach (var row in rows)
                SetFieldVisible(row, completeView || row == questions[step] ||
                    questionCompanions.GetValueOrDefault(row) == questions[step] ||
                    questions[step].Name == "guidedSupplier" && row is LinkLabel);
            previous.Visible = !completeView && step > 0;
            // With 3 questions, steps 0 and 1 show "下一步"; step 2 shows "确认保存" when the original
            // text was "保存", otherwise the original text.
            SaveButton.Text = !completeView && step < questions.Length - 1
                ? "下一步" : lastText == "保存" ? "确认保存" : lastText;
            // The check avoids a redundant TextChanged when the marker already matches.
            if (marker.Text != step.ToString()) marker.Text = step.ToString();
        }
    }

    protected void Field(string label, Control control)
    {
        // The post-increment returns the old count as the new row index and grows the grid by one.
        var row = Fields.RowCount++;
        Fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Fields.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 9, 6, 7) }, 0, row);
        control.Dock = DockStyle.Top;
        control.Margin = new Padding(0, 5, 0, 9);
        Fields.Controls.Add(control, 1, row);
    }

    protected void SetFieldVisible(Control control, bool visible)
    {
        var row = Fields.GetRow(control);
        control.Visible = visible;
        var caption = Fields.GetControlFromPosition(0, row);
        if (caption is not null) caption.Visible = visible;
        // Hidden rows become a fixed height of 0 so they collapse; an AutoSize row ignores the
        // Height set below.
        Fields.RowStyles[row]. SizeType = visible ? SizeType.AutoSize : SizeType.Absolute;
        Fields.RowStyles[row].Height = 0;
    }
    /// <summary>
    /// MaxLength is 8000 for multiline, 128 for password and 500 otherwise; multiline wins if both
    /// flags are set.
    /// </summary>
    protected TextBox Input(string label, string name, string value = "", bool multiline = false, bool password = false)
    {
        var box = new TextBox
        {
            Text = value,
            Name = name,
            AccessibleName = label,
            Multiline = multiline,
            Height = multiline ? 86 : 30,
            MaxLength = multiline ? 8000 : password ? 128 : 500,
            UseSystemPasswordChar = password,
            ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
        };
        Field(label, box);
        return box;
    }
    /// <summary>
    /// With an empty options array the selection passed on is null.
    /// </summary>
    protected ComboBox Choice(string label, string name, string[] options) => Choice(label, name, options, options.FirstOrDefault()!);
    protected ComboBox Choice(string label, string name, string[] options, string selected)
    {
        var box = new ExplicitChoiceBox { Name = name, DropDownStyle = ComboBoxStyle.DropDownList };
        box.Items.AddRange(options);
        box.SelectedItem = selected;
        Field(label, box);
        return box;
    }
    protected DateTimePicker DateInput(string label, string name, DateOnly? value = null)
    {
        // An unchecked picker means unknown; the value still defaults to today, so the control
        // always holds a date.
        var picker = new DateTimePicker
        {
            Name = name,
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "yyyy-MM-dd",
            ShowCheckBox = true,
            Value = (value ?? DateOnly.FromDateTime(DateTime.Today)).ToDateTime(TimeOnly.MinValue),
            Checked = value is not null,
        };
        Field(label + "（未勾选=未知）", picker);
        return picker;
    }
    /// <summary>
    /// Creates the picker with an empty Name.
    /// </summary>
    protected DateTimePicker Date(string label, DateOnly? value = null) => DateInput(label, "", value);
    protected void Add(string label, Control control) => Field(label, control);
    /// <summary>
    /// Replaces Commit outright, dropping any wrapper installed earlier.
    /// </summary>
    protected void Complete(Action commit) => Commit = commit;
    /// <summary>
    /// Returns null for an unchecked picker, matching DateInput's "unknown" convention.
    /// </summary>
    protected static DateOnly? DateValue(DateTimePicker picker) =>
        picker.Checked ? DateOnly.FromDateTime(picker.Value) : null;

    /// <summary>Progresses a long questionnaire in small, explicitly completable steps.</summary>
    public void EnableGuidedPages(int pageSize = 5)
    {
        // The Tag string marks the grid as paged, so a second call does nothing.
        if (Fields.Tag as string == "guided-pages") return;
        var rows = Fields.Controls.Cast<Control>().Where(c => Fields.GetColumn(c) == 1 && c.Visible).OrderBy(Fields.GetRow).ToArray();
        // Forms that fit on one page are left unpaged.
        if (rows.Length <= pageSize) return;
        Fields.Tag = "guided-pages";
        var page = 0;
        var pagerPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        var label = FlowUi.Label("", 10);
        pagerPanel.Controls.Add(label);
        Button? previous = null;
        Button? next = null;
        // Page cannot go below 0 or past the end, because Previous is disabled on the first page
        // and Next is hidden on the last.
        previous = FlowUi.Button(pagerPanel, "上一组", "guidedPreviousFields", () => { page--; Show(); });
        next = FlowUi.Button(pagerPanel, "继续填写下一组", "guidedNextFields", () => { page++; Show(); });
        var position = (FlowLayoutPanel)((TableLayoutPanel)Controls[0]).GetControlFromPosition(0, 2)!;
        position.Controls.Add(pagerPanel);
        position.Controls.SetChildIndex(pagerPanel, 0);
        Show();

        void Show()
        {
            // Ceiling division: 12 rows with pageSize 5 give 3 pages, and rows 10–11 land on page
            // index 2.
            var pages = (rows.Length + pageSize - 1) / pageSize;
            for (var i = 0; i < rows.Length; i++) SetFieldVisible(rows[i], i / pageSize == page);
            label.Text = $"第 {page + 1}/{pages} 组 · 最后统一核对保存";
            previous.Enabled = page > 0;
            next.Visible = page < pages - 1;
            // Save only appears on the final group, so a partial form cannot be submitted from an
            // earlier page.
            SaveButton.Visible = page == pages - 1;
            // Enter advances groups; only the final group submits the form.
            AcceptButton = next.Visible ? next : SaveButton;
        }
    }
    /// <summary>Submits the form, or advances to the next step when one remains.</summary>
    public bool SubmitWorkspace()
    {
        try
        {
            ErrorLabel.Text = "";
            // A true result means a step advanced; false is returned because the form is still
            // open.
            if (ContinueWithoutClosing?.Invoke() == true) return false;
            Commit?.Invoke();
            // OK is set before Close so callers can tell a completed save from a cancel.
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including validation thrown by Commit or ContinueWithoutClosing,
            // becomes the visible message.
            ErrorLabel.Text = ex.Message;
            SaveFailed?.Invoke();
            return false;
        }
    }

    /// <summary>
    /// The given size overrides the default size set by the chained constructor.
    /// </summary>
    public EditorForm(string title, int width, int height) : this(title) => Size = new Size(width, height);
    public EditorForm(string title = "", string hint = "填写完成后点击保存。未填写的资料可稍后补充。")
    {
        Text = title;
        Size = new Size(710, 620);
        MinimumSize = new Size(650, 450);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiAppearance.Font();
        BackColor = UiAppearance.Current.Palette.DialogCanvas;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Three rows: the hint, a scrolling field area that takes the remaining height, and the
        // button panel. This layout is Controls[0], which the stepping modes look up.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(layout);

        var headingLabel = new Label { Text = hint, AutoSize = true, MaximumSize = new Size(640, 0), Padding = new Padding(22, 18, 22, 6) };
        layout.Controls.Add(headingLabel, 0, 0);
        var fieldPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        fieldPanel.Controls.Add(Fields);
        layout.Controls.Add(fieldPanel, 0, 1);
        Fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        Fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var buttonPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Padding = new Padding(22, 8, 22, 15),
        };
        buttonPanel.Controls.Add(ErrorLabel);
        var actions = Actions;
        actions.Controls.Add(SaveButton);
        // Cancel closes through its DialogResult without running Commit.
        var cancel = new Button { Text = "取消", AutoSize = true, MinimumSize = new Size(85, 38), DialogResult = DialogResult.Cancel };
        actions.Controls.Add(cancel);
        buttonPanel.Controls.Add(actions);
        layout.Controls.Add(buttonPanel, 0, 2);
        // Enter triggers Save; SaveButton has no DialogResult, so the form closes only through
        // SubmitWorkspace.
        AcceptButton = SaveButton;
        CancelButton = cancel;
        SaveButton.Click += (_, _) => SubmitWorkspace();
    }
}
public sealed class LoginForm : EditorForm
{
    public LoginForm(AppSession session) : base(
        BetaIdentity.Display + (session.Auth.NeedsInitialization ? " · 建立管理员" : " · 登录"),
        session.Auth.NeedsInitialization
            ? "先建立一位管理员，用于企业设置、银行账户和备份恢复。没有默认密码，请妥善保管。"
            : "请输入本地账号。所有数据保存在这台电脑，AI 保持关闭。")
    {
        Size = new Size(650, 440);
        // Whether to create an administrator is decided once, when the form is built.
        var initialize = session.Auth.NeedsInitialization;
        var username = Input("用户名", "username");
        var password = Input("密码（12～128 字符）", "password", password: true);
        var confirm = initialize ? Input("再次输入密码", "confirmPassword", password: true) : null;
        SaveButton.Text = initialize ? "建立管理员并继续" : "登录";
        Commit = () =>
        {
            if (initialize)
            {
                // A mismatch throws, which SubmitWorkspace shows in the error label.
                if (password.Text != confirm!.Text) throw new ArgumentException("两次密码不一致。");
                session.Auth.InitializeAdministrator(username.Text, password.Text);
            }
            else session.Auth.Login(username.Text, password.Text);
        };
        // Password boxes are emptied when the dialog closes, whatever the outcome.
        FormClosed += (_, _) => { password.Clear(); confirm?.Clear(); };
    }
}
public sealed class RecoveryLoginForm : EditorForm
{
    public RecoveryLoginForm(string root, string archive) : base(
        "备份恢复 · 管理员验证",
        "请输入所选备份中的管理员账号。原数据会完整保留在 recovery。恢复完成后请重新启动软件。")
    {
        var name = Input("管理员用户名", "username");
        var password = Input("管理员密码", "password", password: true);
        SaveButton.Text = "验证并恢复";
        Commit = () =>
        {
            // The message box is reached only if the restore call returns without throwing.
            AppSession.RecoverFromBackup(root, archive, name.Text, password.Text);
            MessageBox.Show(this, "恢复完成，请重新打开软件。", "恢复完成");
        };
        FormClosed += (_, _) => password.Clear();
    }
}
public sealed class EnterpriseWizard : EditorForm
{
    /// <summary>
    /// False while the name step shows; once true, the next Save commits.
    /// </summary>
    private bool secondStep;

    public EnterpriseWizard(AppSession session) : base(
        "首次企业设置 · 两步完成",
        "只需公司中文名称即可开始，其他资料可以稍后在“企业资料”补充。")
    {
        var chinese = Input("公司中文名称 *", "companyChinese");
        var english = Input("公司英文名称（可选）", "companyEnglish");
        var phone = Input("联系电话（可选）", "phone");
        var email = Input("Email（可选）", "email");
        // Starts on step 1 and sets the caption, then Save reads as "下一步".
        SetStep(false);
        SaveButton.Text = "下一步";
        ContinueWithoutClosing = () =>
        {
            if (secondStep) return false;
            // The step change is blocked until a Chinese name is entered.
            if (string.IsNullOrWhiteSpace(chinese.Text)) throw new ArgumentException("请先填写公司中文名称。");
            SetStep(true);
            SaveButton.Text = "完成企业设置";
            return true;
        };
        // Passes the stored profile's Revision, or 0 when no profile exists yet.
        Commit = () => session.Enterprise.SaveProfile(new()
        {
            ChineseName = chinese.Text,
            EnglishName = english.Text,
            Phone = phone.Text,
            Email = email.Text,
        }, session.Enterprise.GetProfile()?.Revision ?? 0);
    }

    private void SetStep(bool second)
    {
        secondStep = second;
        // Rows 0-1 belong to step 1, rows 2-3 to step 2.
        for (var row = 0; row < 4; row++)
        {
            // Step 1 shows rows 0–1 (the two names); step 2 shows rows 2–3 (phone and email).
            var visible = second ? row >= 2 : row < 2;
            Fields.GetControlFromPosition(0, row)!.Visible = visible;
            Fields.GetControlFromPosition(1, row)!.Visible = visible;
        }
        Text = second ? "首次企业设置 · 第 2 步：联系方式（可跳过）" : "首次企业设置 · 第 1 步：公司名称";
    }
}
public sealed class BankEditForm : EditorForm
{
    /// <summary>
    /// Set only by Commit, so it is valid only after the dialog closes with OK.
    /// </summary>
    public BankChangePreview Preview { get; private set; } = null!;

    public BankEditForm(AppSession session, BankAccount? account = null) : base(account is null ? "新增银行账户" : "修改银行账户")
    {
        // A new account defaults the beneficiary to the company's Chinese name, or "" without a
        // profile, and starts marked TestOnly.
        var data = account ?? new BankAccount
        {
            Beneficiary = session.Enterprise.GetProfile()?.Data.ChineseName ?? "",
            TestOnly = true,
        };
        var beneficiary = Input("受益人", "beneficiary", data.Beneficiary);
        var currency = Input("币种", "currency", data.Currency);
        var bank = Input("银行名称", "bankName", data.BankName);
        var account_ = Input("账号", "account", data.AccountNumber);
        var swift = Input("SWIFT/BIC（可选）", "swift", data.SwiftBic);
        var address = Input("银行地址（可选）", "address", data.BankAddress, true);
        var middle = Input("中转行（可选）", "middle", data.Intermediary, true);
        var notes = Input("备注（可选）", "notes", data.Notes, true);
        var enabled = new CheckBox { Text = "启用此账户", Name = "enabled", Checked = data.Enabled };
        var testOnly = new CheckBox
        {
            Text = "仅用于参考，未完成真实收款核对",
            Name = "testOnly",
            Checked = data.TestOnly,
        };
        // The checkboxes take column 1 with no caption; SetFieldVisible copes with the empty
        // caption cell.
        Fields.Controls.Add(enabled, 1, Fields.RowCount++);
        Fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Fields.Controls.Add(testOnly, 1, Fields.RowCount++);
        Fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The with-expression copies every property of data not listed here onto the edited
        // values.
        Commit = () =>
        {
            // Saving always happens in a separate review step.
            Preview = session.Banks.PrepareChange(data with
            {
                Beneficiary = beneficiary.Text,
                Currency = currency.Text,
                BankName = bank.Text,
                AccountNumber = account_.Text,
                SwiftBic = swift.Text,
                BankAddress = address.Text,
                Intermediary = middle.Text,
                Notes = notes.Text,
                Enabled = enabled.Checked,
                TestOnly = testOnly.Checked,
            });
        };
    }
}
