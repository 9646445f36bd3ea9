/*
 * Windows Forms dialogs for container loading analysis of one order, optionally narrowed to one
 * shipment. LoadingPlannerForm collects the container choices and hands them to s.Loading.Save.
 * Its local functions share captured state: the chosen rules, the latest plan and any recorded
 * actual limits. Each sub-dialog passes back what the user entered through its Result or other
 * properties, and Describe turns a saved plan into text. The rules, limits and confirmation forms
 * fill their Result only in Commit. The history form lists earlier plans and records actual
 * loading feedback against one of them.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class LoadingPlannerForm : EditorForm
{
    public LoadingPlannerForm(AppSession s, string order,
        string? shipment = null) : base("装柜分析",
        "基础装载模拟/参考方案；请根据实际承运人、设备和操作条件确认。")
    {
        // The registry must hold at least one container, because its first entry is the default
        // selection and index 0 is read directly.
        ContainerSpec[] registry = s.Loading.Containers();
        ComboBox type = Choice("比较柜型", "loadingContainer",
            registry.Select(c => c.Code).ToArray(), registry[0].Code);
        TextBox count = Input("柜量", "loadingCount", "1"); TextBox extra = Input(
            "其他候选柜组合", "loadingExtra");
        extra.PlaceholderText = "可选：20GP:1,40HQ:1（另加，不替代上方）";
        TextBox info = Input("当前货物", "loadingInput", "", true);
        info.Height = 100; info.ReadOnly = true;
        TextBox output = Input("分析结果", "loadingResult", "尚未计算。", true);
        output.Height = 180; output.ReadOnly = true;
        // These values stay null until something sets them. Rules are set only by an OK from the
        // rules dialog, and the plan by the first save or a confirmation. The actual limits are
        // set only by an OK from the limits dialog.
        LoadingRule[]? rules = null;
        LoadingPlan? plan = null;
        ContainerSpec? actual = null;
        string actualPerson = "", actualEvidence = ""; DateOnly? actualDate = null;
        void refresh()
        {
            try
            {
                // Rules may be null here, so the summary uses whatever rules the loading service
                // applies by default until the rules dialog sets some. An ArgumentException is
                // shown in the info box instead of escaping.
                LoadingInput data = s.Loading.Input(order, shipment, rules);
                // Counts are weighted by each line's Count: lines of 3×10 KG and 2×20 KG give "5
                // 包装件；70 KG". Each question replaces raw box ids with positional labels, so the
                // first box's id becomes 包装1.
                info.Text = $"{data.Boxes.Sum(b => b.Count)} 包装件；{data.Boxes.Sum(b => b.GrossKg * b.Count):0.###} KG\r\n" +
                    string.Join(" / ", data.Boxes.Select(b => b.Trust == LoadingTrust.ActualCargo ? "✓ 实际Cargo" :
                        b.Trust == LoadingTrust.SupplierConfirmed ? "✓ 厂家包装确认" : "🟡 厂家预估").Distinct()) +
                    "\r\n" + string.Join("；", data.Questions.Select(q => data.Boxes.Select((b, i) =>
                        (b.Id, "包装" + (i + 1))).Aggregate(q, (text, b) => text.Replace(b.Id, b.Item2))));
            }
            catch (ArgumentException ex) { info.Text = "⚠ " + ex.Message; }
        }
        void Rules()
        {
            using LoadingRulesForm form = new(s.Loading.Input(order, shipment, rules));
            // Rules are replaced and the summary refreshed only on OK. Cancelling keeps the
            // previous rules.
            if (WorkspaceAdapter.ShowWorkspace(form, this) == DialogResult.OK) { rules = form.Result; refresh(); }
        }
        void Limits()
        {
            using LoadingLimitsForm form = new(registry[type.SelectedIndex]);
            if (WorkspaceAdapter.ShowWorkspace(form, this) == DialogResult.OK)
            { actual = form.Result; actualPerson = form.Person; actualEvidence = form.Evidence; actualDate = form.Date; }
        }
        void Manufacturer()
        {
            using FreightTextForm form = new("厂家装柜资料确认",
                s.Loading.AskManufacturer(order, shipment));
            WorkspaceAdapter.ShowWorkspace(form, this);
        }
        void HistoryForm()
        {
            using LoadingHistoryForm form = new(s, order);
            WorkspaceAdapter.ShowWorkspace(form, this);
        }
        void Packing()
        {
            using FreightPackingHistoryForm form = new(s, order);
            // The summary refreshes whatever the dialog returns, since packing data may have
            // changed while it was open.
            WorkspaceAdapter.ShowWorkspace(form, this); refresh();
        }
        void Details()
        {
            // Details, Ask and Confirm all need a plan, so the user must analyse and save first.
            if (plan == null) throw new ArgumentException("请先分析。");
            using FreightTextForm form = new("装柜参考与解决方向",
                Describe(plan, true));
            WorkspaceAdapter.ShowWorkspace(form, this);
        }
        void Ask()
        {
            if (plan == null) throw new ArgumentException("请先分析。");
            using FreightTextForm form = new("货代装柜确认",
                s.Loading.ForwarderText(plan));
            WorkspaceAdapter.ShowWorkspace(form, this);
        }
        void Confirm()
        {
            if (plan == null) throw new ArgumentException("请先分析。");
            using LoadingConfirmForm form = new(s, plan);
            // A confirmed plan replaces the current one, so the next save passes the confirmed
            // plan's id and version.
            if (WorkspaceAdapter.ShowWorkspace(form, this) == DialogResult.OK)
            { plan = form.Result; output.Text = Describe(plan, false); }
        }
        // Runs once before the buttons are built, so the cargo summary is filled when the form
        // opens.
        refresh();
        FlowLayoutPanel tools = new() { AutoSize = true };
        Field("需要时", tools);
        FlowUi.Button(tools, "包装方向与堆叠", "loadingRules", Rules);
        FlowUi.Button(tools, "本次实际设备限制", "loadingLimits", Limits);
        FlowUi.Button(tools, "生成厂家确认内容", "loadingAskFactory", Manufacturer);
        FlowUi.Button(tools, "更新厂家包装", "loadingPacking", Packing);
        FlowUi.Button(tools, "查看解决方案 / 计算依据", "loadingDetails", Details);
        FlowUi.Button(tools, "给货代的确认资料", "loadingAskForwarder", Ask);
        FlowUi.Button(tools, "记录货代已确认", "loadingConfirm", Confirm);
        FlowUi.Button(tools, "历史方案与实际反馈", "loadingHistory", HistoryForm);
        SaveButton.Text = "分析并保存参考方案";
        ContinueWithoutClosing = () =>
        {
            // Rejects non-numbers and values below 1, for example "0" or "abc".
            if (!int.TryParse(count.Text, out int n) || n < 1) throw new ArgumentException("请输入正整数柜量。");
            ContainerSpec selected = registry[type.SelectedIndex];
            ContainerSpec chosen = actual ?? selected;
            // Example: limits recorded for 40HQ, then 20GP selected. chosen is 40HQ but selected
            // is 20GP, so saving throws until the limits are recorded again.
            if (actual != null && chosen.Code != selected.Code)
                throw new ArgumentException("切换柜型后请重新核对本次实际限制。");
            List<ContainerChoice> choices = [new(chosen, n, actual != null, actualPerson, actualDate, actualEvidence)];
            // "20GP:1,40HQ:1" adds two non-actual choices of one container each. Empty entries are
            // skipped, so a trailing comma is harmless. Each code must match exactly one registry
            // entry, or Single throws.
            foreach (string part in extra.Text.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var x = part.Trim().Split(':');
                if (x.Length != 2 || !int.TryParse(x[1], out int q))
                    throw new ArgumentException("组合格式示例20GP:1,40HQ:1。");
                choices.Add(new(registry.Single(c => c.Code == x[0]), q, false, "", null, ""));
            }
            // The first save passes a null id and version 0. Later saves pass the current plan's
            // id and version, so the same plan is saved again.
            plan = s.Loading.Save(order, shipment, choices.ToArray(), rules, plan?.Id, plan?.Version ?? 0);
            output.Text = Describe(plan, false); refresh(); return true;
        };
    }

    internal static string Describe(LoadingPlan p, bool details)
    {
        LoadingResult r = p.Result;
        // Reference capacity is summed over all choices times their counts.
        decimal payload = p.Choices.Sum(c => c.Container.PayloadKg * c.Count);
        decimal cbm = p.Choices.Sum(c => c.Container.ReferenceCbm * c.Count);
        // Example: one container with 26000 KG payload and 68 m³, against a result of 70 m³ and
        // 20000 KG. The ratios are about 1.03 and 0.77, which selects "体积先达到参考限制".
        decimal cbmRatio = r.Cbm / cbm, kgRatio = r.GrossKg / payload;
        string overview = cbmRatio >= 1 && kgRatio < 1 ? "体积先达到参考限制"
            : (kgRatio >= 1 && cbmRatio < 1 ? "重量先达到参考限制" :
                (cbmRatio >= 1 && kgRatio >= 1 ? "体积与重量均达到参考限制" :
                "体积与重量总量均有参考余量（仍需排列/柜门核对）"));
        // The summary shows only the first two warnings plus a count of the rest. Details mode
        // lists every warning, then the planning basis and one block per bin.
        string text = (p.State == LoadingState.ForwarderConfirmed ? "✓ 货代方案已确认" : "🟡 软件预估 / 基础模拟") +
            "\r\n" + overview + $"\r\nNW {r.NetKg:0.###} KG / GW {r.GrossKg:0.###} KG / {r.Cbm:0.######} m³\r\n" +
            $"保守计划装载 {r.Loaded} / {r.Total} 包装件（理论排列参考{r.TheoreticalMaximum}件）；还有 {r.Remaining.Values.Sum()} 件未装入\r\n" +
            string.Join("\r\n", details ? r.Warnings : r.Warnings.Take(2)) +
            "\r\n" + (r.Warnings.Length > 2 && !details ? $"另外{r.Warnings.Length - 2}项提示，可查看详细依据。" : "") +
            "\r\n" + string.Join("\r\n", r.Directions);
        if (details) text += "\r\n" + string.Join("\r\n", r.PlanningBasis ?? []);
        if (details) text += "\r\n" + string.Join("\r\n", r.Bins.Select(b =>
            $"柜{b.Number} {b.Container.Code}：{b.Placements.Sum(o => o.Count)}件，" +
            $"GW {b.GrossKg}KG，CBM {b.Cbm}，参考容积利用{b.Cbm / b.Container.ReferenceCbm:P1}；来源{b.Container.Source} / {b.Container.VerifiedDate}\r\n" +
            string.Join("\r\n", b.Placements.Select(x => $"{x.PackageId}：{x.Count}件，方向{x.Orientation}；横向{x.Across}，{x.Layers}层；起点{x.X}m"))));
        // Package ids become 包装1, 包装2… in the summary only; details keep the raw ids.
        if (!details)
            foreach ((string from, string to) in p.Input.Boxes.Select((b, i) =>
                (b.Id, "包装" + (i + 1))))
                text = text.Replace(from, to);
        return text;
    }
}
public sealed class LoadingRulesForm : EditorForm
{
    /// <summary>
    /// Stays empty unless Commit runs.
    /// </summary>
    public LoadingRule[] Result { get; private set; } = [];

    public LoadingRulesForm(LoadingInput input) : base("包装方向与堆叠",
        "没有可靠依据时保持直立、不堆叠；托盘不能为增加数量而侧放。")
    {
        DataGridView grid = new()
        {
            Name = "loadingRulesGrid", Height = 230, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells
        };
        grid.AllowUserToAddRows = false;
        foreach (string n in new[] { "包装ID", "方向：直立/任意/指定",
            "允许方向如LWH,WLH", "可堆叠：是/否", "最大层数", "顶部承重KG（可空）", "来源" })
            grid.Columns.Add(n, n);
        // One row per box. Any orientation other than Any or Specified is shown as 直立.
        foreach (LoadingBox b in input.Boxes)
            grid.Rows.Add(b.Id, b.Rule.Orientation == LoadingOrientation.Any ? "任意" :
                b.Rule.Orientation == LoadingOrientation.Specified ? "指定" : "直立",
                string.Join(',', b.Rule.Allowed ?? []),
                b.Rule.Stackable ? "是" : "否", b.Rule.MaxLayers,
                b.Rule.MaxTopLoadKg?.ToString() ?? "", b.Rule.Source);
        // The id column is read-only because each rule is matched back to its box by this id.
        grid.Columns[0].ReadOnly = true; Field("逐包装限制", grid);
        DateTimePicker date = new() { Value = DateTime.Today }; Field("确认日期", date);
        SaveButton.Text = "使用这些限制";
        // A blank or non-numeric max-layer cell makes int.Parse throw. A blank top-load cell
        // becomes null. Every rule gets the same date from the picker.
        Commit = () => Result = grid.Rows.Cast<DataGridViewRow>().Select(r =>
        {
            string A(int i) => r.Cells[i].Value?.ToString() ?? "";
            // Only the three listed words are accepted; any other text throws.
            LoadingOrientation o = A(1) switch
            {
                "直立" => LoadingOrientation.Upright,
                "任意" => LoadingOrientation.Any,
                "指定" => LoadingOrientation.Specified,
                _ => throw new ArgumentException("请选择直立、任意或指定。")
            };
            return new LoadingRule(A(0), o, A(2).Split(',', StringSplitOptions.RemoveEmptyEntries),
                A(3) == "是", int.Parse(A(4)), string.IsNullOrWhiteSpace(A(5)) ? null : decimal.Parse(A(5)),
                A(6), DateOnly.FromDateTime(date.Value));
        }).ToArray();
    }
}
public sealed class LoadingLimitsForm : EditorForm
{
    public ContainerSpec Result { get; private set; }
    public DateOnly Date { get; private set; }
    public string Person { get; private set; } = "";
    public string Evidence { get; private set; } = "";

    public LoadingLimitsForm(ContainerSpec c) : base("本次实际设备限制",
        $"{c.Code}：请使用本次承运人/Booking提供的数据；尺寸统一以米输入。")
    {
        TextBox l = Input("柜内长m", "limitL", c.Length.ToString()); TextBox w = Input("柜内宽m", "limitW", c.Width.ToString());
        TextBox h = Input("柜内高m", "limitH", c.Height.ToString()); TextBox dw = Input("门宽m", "limitDoorW", c.DoorWidth.ToString());
        TextBox dh = Input("门高m", "limitDoorH", c.DoorHeight.ToString()); TextBox payload = Input("允许货物重量KG", "limitPayload", c.PayloadKg.ToString());
        TextBox person = Input("确认人", "limitPerson"); TextBox evidence = Input("Booking/承运人依据", "limitEvidence");
        SaveButton.Text = "记录本次限制";
        Commit = () => {
            // The date is always today. Person and evidence are checked before any number is
            // parsed.
            Person = person.Text; Evidence = evidence.Text; Date=DateOnly.FromDateTime(DateTime.Today);
            if (string.IsNullOrWhiteSpace(Person) || string.IsNullOrWhiteSpace(Evidence))
                throw new ArgumentException("请填写实际来源和确认人。");
            // The with-expression copies the selected spec and replaces only the dimensions,
            // payload, source and verified date. The evidence text becomes the source.
            // decimal.Parse uses the current culture's number format.
            Result = c with { Length = decimal.Parse(l.Text), Width = decimal.Parse(w.Text), Height = decimal.Parse(h.Text),
                DoorWidth = decimal.Parse(dw.Text), DoorHeight = decimal.Parse(dh.Text), PayloadKg = decimal.Parse(payload.Text),
                Source = Evidence, VerifiedDate = Date };
            // Validation runs on the finished spec, after all fields have parsed.
            LoadingEngine.Validate(Result);
        };
    }
}
public sealed class LoadingConfirmForm : EditorForm
{
    public LoadingPlan Result { get; private set; }
    public LoadingConfirmForm(AppSession s, LoadingPlan p) : base("货代方案确认", "仅在货代实际确认后记录；软件模拟不等于专业确认。")
    { TextBox who = Input("货代确认人", "loadingWho"); TextBox evidence = Input("确认依据/原文", "loadingEvidence", "", true);
      // The order id, plan id and version come from the plan being confirmed. The returned plan
      // becomes Result.
      SaveButton.Text = "记录货代确认"; Commit = () => Result = s.Loading.Confirm(p.OrderId, p.Id, p.Version, who.Text, evidence.Text); }
}
public sealed class LoadingHistoryForm : EditorForm
{
    public LoadingHistoryForm(AppSession s, string order) : base("装柜历史与实际反馈", "旧方案保持；实际数据仅从Shipment已确认装货读取。")
    {
        LoadingPlan[] plans = s.Loading.History(order);
        // Each entry reads "id Vversion / utc". The first plan is preselected, or an empty
        // selection when there is no history.
        ComboBox pick = Choice("历史版本", "loadingHistoryChoice", plans.Select(p => $"{p.Id} V{p.Version} / {p.Utc}").ToArray(), plans.FirstOrDefault() is { } first ? $"{first.Id} V{first.Version} / {first.Utc}" : "");
        TextBox view = Input("参考详情", "loadingHistoryText", "", true); view.Height = 220; view.ReadOnly = true;
        void show() { if (pick.SelectedIndex >= 0) {
            // If the staleness check throws, the plan is treated as stale and the warning is
            // shown.
            LoadingPlan p = plans[pick.SelectedIndex]; bool stale; try { stale = s.Loading.Stale(p); } catch { stale = true; }
            // Only feedback recorded for the selected plan's id is appended.
            view.Text = (stale ? "⚠ 原包装/Shipment已变化，不直接套用历史方案。\r\n" : "") + LoadingPlannerForm.Describe(p, true) + "\r\n" +
                string.Join("\r\n", s.Loading.Feedbacks(order).Where(f => f.PlanId == p.Id).Select(f => $"实际 {f.Utc}：{f.ContainerCount}×{f.ContainerType}，{f.Packages}件，GW {f.GrossKg}KG，{f.Cbm}m³；{f.Reason}"));
        }}
        pick.SelectedIndexChanged += (_, _) => show();
        show();
        TextBox reason = Input("实际差异原因/待核实", "loadingDifference"); SaveButton.Text = "读取实际装柜反馈";
        // Feedback goes to the selected plan and version. The view is then redrawn so the new
        // entry appears without closing the form.
        ContinueWithoutClosing = () => { if (pick.SelectedIndex < 0) throw new ArgumentException("请先选方案。");
            s.Loading.RecordActual(order, plans[pick.SelectedIndex].Id, reason.Text, plans[pick.SelectedIndex].Version);
            show(); return true; };
    }
}
