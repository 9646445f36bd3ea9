/*
 * Dialogs for creating and editing business orders, built on EditorForm helpers such as Input,
 * Choice and Field. FlowLabels turns status enums and field keys into Chinese display text and
 * supplies option arrays whose positions the forms map to and from InformationStatus values. Each
 * form builds its controls in the constructor and assigns a Commit closure that reads the
 * controls, throws ArgumentException with a user-facing message on bad input, and then calls the
 * session services. OrderEditForm keeps a local copy of the order's items, edits each one through
 * OrderItemForm, and writes everything in one update against the order's revision.
 */
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public static class FlowLabels
{
    /// <summary>
    /// Any node state not listed here, including values added to the enum later, falls through to
    /// the recheck label.
    /// </summary>
    public static string Status(NodeStatus state) => state switch
    {
        NodeStatus.NOT_STARTED => "尚未到这一步",
        NodeStatus.AVAILABLE => "可以开始",
        NodeStatus.IN_PROGRESS => "正在处理",
        NodeStatus.WAITING => "正在等待",
        NodeStatus.COMPLETE => "已完成",
        NodeStatus.SKIPPED => "本订单不适用",
        NodeStatus.BLOCKED => "被阻断",
        _ => "需要重新检查"
    };

    /// <summary>
    /// Any order state not matched above is shown with the archived label.
    /// </summary>
    public static string Status(OrderStatus state) => state switch
    {
        OrderStatus.Draft => "草稿",
        OrderStatus.Active => "进行中",
        OrderStatus.Waiting => "等待中",
        OrderStatus.Paused => "已暂停",
        OrderStatus.Cancelled => "已取消",
        OrderStatus.Completed => "已完成",
        _ => "已归档"
    };

    /// <summary>
    /// Forms index this array with (int)InformationStatus and cast SelectedIndex back, so each
    /// position must match the enum value with the same number.
    /// </summary>
    public static readonly string[] Information =
    [
        "已确认", "暂时不知道", "等待客户", "等待供应商", "等待官方核实", "等待公司内部"
    ];

    public static readonly string[] Waiting =
    [
        "客户", "供应商", "内部人员", "官方确认", "其他"
    ];

    /// <summary>
    /// NewBusinessForm preselects the first entry as the default progress for a new order.
    /// </summary>
    public static readonly string[] Progress =
    [
        "刚开始谈", "客户已经提出具体需求", "客户让我报价", "已经报价", "准备下单", "已经下单"
    ];

    /// <summary>
    /// Keys with no mapping are shown as the raw key, so a new field still gets a label.
    /// </summary>
    public static string Field(string key) => key switch
    {
        "Products" => "产品", "Country" => "国家 / 地区", "Quantity" => "数量", "Unit" => "单位",
        "Customer" => "客户", "Progress" => "当前进度", "RequirementsBlocked" => "是否存在尚未解决的要求",
        "PreparationNotes" => "准备情况", "ReadinessNotes" => "前置准备确认", "ClosingNotes" => "遗留事项",
        "PendingNotes" => "待确认事项",
        _ => key
    };
}

public sealed class NewBusinessForm : EditorForm
{
    /// <summary>
    /// Stays null unless the Commit closure completes without throwing.
    /// </summary>
    public BusinessOrder? CreatedOrder { get; private set; }
    public NewBusinessForm(AppSession s) : base("开始一笔新业务", "先回答几个简单问题。客户、数量暂时不知道也可以保存。")
    {
        Size = new Size(750, 700);
        // At commit, option index 1 marks the order as a test order.
        var purpose = Choice("业务性质", "businessKind", ["正式业务", "测试业务 TEST"], "正式业务");
        // DropDown style allows typing a product that is not in the master list; SelectedItem is
        // then null, so ProductId becomes null and the typed text is kept as the item name.
        var product = new ComboBox { Name = "product", DropDownStyle = ComboBoxStyle.DropDown, DisplayMember = "Name" };
        product.Items.AddRange(s.Masters.Search("product", "").Where(x => x.Enabled).ToArray());
        Field("卖什么？", product);
        var country = Input("卖到哪里？", "country", ""); country.PlaceholderText = "国家 / 地区，暂时未知可留空";
        var quantity = Input("大约多少？", "quantity", ""); quantity.PlaceholderText = "暂时不知道可留空";
        var unit = Input("单位", "unit", "");
        var progress = Choice("当前进行到哪里？", "progress", FlowLabels.Progress, FlowLabels.Progress[0]);
        var customer = new ComboBox { Name = "customer", DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name" };
        // This placeholder is the first entry; at commit any record whose Id has zero length
        // becomes a null CustomerId.
        customer.Items.Add(new MasterRecord { Name = "暂时未知" });
        customer.Items.AddRange(s.Masters.Search("customer", "").Where(x => x.Enabled).ToArray());
        // With DropDownList style and index 0 preselected, SelectedItem is not null, which the
        // cast at commit depends on.
        customer.SelectedIndex = 0;
        Field("客户（可以稍后）", customer);
        var newCustomer = new Button { Text = "创建基础客户", Name = "newCustomer", AutoSize = true };
        Field("", newCustomer);
        // A customer saved from the sub-dialog is added to the list and selected, so there is no
        // need to reopen this form.
        newCustomer.Click += (_, _) =>
        {
            using var dialog = new MasterEditForm(s, "customer");
            if (dialog.ShowDialog(this) == DialogResult.OK && dialog.Saved is not null)
            {
                customer.Items.Add(dialog.Saved);
                customer.SelectedItem = dialog.Saved;
            }
        };
        SaveButton.Text = "建立业务";
        Commit = () =>
        {
            decimal? amount = null;
            // A blank quantity stays null and is stored as UNKNOWN; any other text must parse as a
            // decimal in the current culture. For example, "12.5" gives 12.5 marked CONFIRMED,
            // while "abc" throws.
            if (quantity.Text.Trim().Length > 0)
            {
                if (!decimal.TryParse(quantity.Text, out var parsed)) throw new ArgumentException("数量请填写数字，或暂时留空。");
                amount = parsed;
            }
            var selectedProduct = product.SelectedItem as MasterRecord;
            var selected = (MasterRecord)customer.SelectedItem!;
            CreatedOrder = s.Orders.Create(new OrderDraft
            {
                IsTest = purpose.SelectedIndex == 1,
                Country = country.Text,
                Progress = progress.Text,
                CustomerId = selected.Id.Length == 0 ? null : selected.Id,
                Items =
                [
                    new OrderItem
                    {
                        // Name always comes from the combo text, whether it was picked from the
                        // list or typed.
                        ProductId = selectedProduct?.Id, Name = product.Text, Quantity = amount, Unit = unit.Text,
                        QuantityStatus = amount.HasValue ? InformationStatus.CONFIRMED : InformationStatus.UNKNOWN
                    }
                ]
            });
        };
    }
}

public sealed class OrderItemForm : EditorForm
{
    public OrderItem Result { get; private set; } = null!; // Set by the Commit callback when the dialog is accepted.
    public OrderItemForm(AppSession s, OrderItem? current = null, string? orderId = null) : base("业务中的产品", "修改只影响这笔业务；已经保存的历史资料仍会保留。")
    {
        // A null item means add mode, and editing starts from a blank OrderItem.
        current ??= new OrderItem();
        var product = new ComboBox { Name = "product", DisplayMember = "Name", DropDownStyle = ComboBoxStyle.DropDown };
        // A disabled product is still listed when it is this item's current product, so the
        // existing choice can be shown.
        product.Items.AddRange(s.Masters.Search("product", "").Where(p => p.Enabled || p.Id == current.ProductId).ToArray());
        Field("产品名称 / 已有产品", product);
        if (current.ProductId is not null) product.SelectedItem = product.Items.Cast<MasterRecord>().FirstOrDefault(p => p.Id == current.ProductId);
        else product.Text = current.Name;
        Name = "OrderItem:" + current.Id;
        var qty = Input("客户需要多少？（约数也可记录，未知可留空）", "quantity", current.Quantity?.ToString() ?? "");
        var registry = s.Units.Registry();
        // The unit list is an empty entry, then the registry codes, then the item's normalized
        // unit, with duplicates dropped in order. Registry PCS, SET and current KG give "", PCS,
        // SET, KG; if the current unit is PCS the list is "", PCS, SET.
        var units = registry.Units.Select(u => u.Code).Append(PricingService.NormalizeUnit(current.Unit)).Prepend("").Distinct().ToArray();
        var unit = Choice("数量按什么计算？", "unit", units, PricingService.NormalizeUnit(current.Unit));
        unit.FormattingEnabled = true;
        // Only the displayed text changes here; the items stay unit codes, so SelectedItem still
        // returns the code used at commit.
        unit.Format += (_, e) =>
        {
            var code = e.ListItem?.ToString() ?? "";
            e.Value = code.Length == 0 ? "暂时不知道"
                : code == "PCS" && product.Text.Contains("台球杆") ? "根（PCS）"
                : registry.Units.FirstOrDefault(u => u.Code == code)?.Display ?? code;
        };
        // The shared FlowLabels array is copied before its first two entries are reworded for
        // quantity, which leaves other forms unaffected.
        var info = FlowLabels.Information.ToArray(); info[0] = "客户已确认数量"; info[1] = "约数 / 预计，尚待客户确认";
        var state = Choice("客户数量确认情况", "quantityStatus", info, info[(int)current.QuantityStatus]);
        // Recorded quantity references are offered only when an order id is given; OrderEditForm
        // passes one when editing an item but not when adding.
        if (orderId is not null)
            foreach (var reference in s.PricingExperience.QuantityReferences(orderId, current.Id))
            {
                var use = new Button { Name = $"useQuantityReference-{reference.Quantity}-{reference.Unit}",
                    Text = $"暂按已记录的 {reference.Quantity} {reference.Unit} 估算", AutoSize = true };
                Field(reference.Source + "，不代表客户确认", use);
                // Applying a reference fills in quantity and unit and sets the status to option 1,
                // the estimate wording, rather than confirmed.
                use.Click += (_, _) =>
                {
                    qty.Text = reference.Quantity.ToString();
                    unit.SelectedItem = reference.Unit;
                    state.SelectedIndex = 1;
                };
            }
        CheckBox correction = new()
        {
            Name = "confirmQuantityUnitCorrection",
            Text = "按所选单位重新核对了数量；这不是套与件之间的自动换算", AutoSize = true
        };
        Field("", correction);
        // The confirmation box appears only when the item already had a unit and the selected code
        // differs from that unit's normalized form.
        void UpdateCorrection()
        {
            SetFieldVisible(correction, !string.IsNullOrWhiteSpace(current.Unit)
                && PricingService.NormalizeUnit(current.Unit) != unit.SelectedItem?.ToString());
        }
        // Any change of unit clears the tick, so each new unit has to be confirmed again.
        unit.SelectedIndexChanged += (_, _) => { correction.Checked = false; UpdateCorrection(); };
        UpdateCorrection();
        Commit = () =>
        {
            decimal? value = null;
            if (qty.Text.Trim().Length > 0)
            {
                // Unlike NewBusinessForm, zero and negative quantities are rejected here.
                if (!decimal.TryParse(qty.Text, out var parsed) || parsed <= 0) throw new ArgumentException("数量请填写正数，未知可留空。");
                value = parsed;
            }
            // A blank unit is allowed only while quantity is blank as well; a quantity without a
            // unit throws.
            if (unit.SelectedIndex < 0 || (value is not null && string.IsNullOrWhiteSpace(unit.SelectedItem?.ToString())))
                throw new ArgumentException("请在本页选择数量单位；数量和单位均未知时可以先留空。");
            // This repeats the UpdateCorrection test: an original SET changed to PCS without the
            // box ticked throws, and no conversion is made.
            if (!string.IsNullOrWhiteSpace(current.Unit) && PricingService.NormalizeUnit(current.Unit) != (string)unit.SelectedItem! && !correction.Checked)
                throw new ArgumentException("单位已改变，请重新核对数量并勾选确认；每套含多少件未知时不能自动换算。");
            var selected = product.SelectedItem as MasterRecord;
            // The with-copy keeps Id and every field not named here; ProductVersionId is kept only
            // when the product id is unchanged, and a blank quantity forces UNKNOWN whatever
            // status was picked.
            Result = current with
            {
                ProductId = selected?.Id, ProductVersionId = selected?.Id == current.ProductId ? current.ProductVersionId : null,
                Name = product.Text, Quantity = value, Unit = (string)unit.SelectedItem!,
                QuantityStatus = value is null ? InformationStatus.UNKNOWN : (InformationStatus)state.SelectedIndex
            };
        };
    }
}

public sealed class OrderEditForm : EditorForm
{
    public OrderEditForm(AppSession s, BusinessOrder order) : base("编辑业务基础资料", "产品、数量等资料变化会让相关已完成任务进入重新检查，历史不会删除。")
    {
        Size = new Size(760, 700);
        var country = Input("国家 / 地区", "country", order.Country);
        var progress = Choice("当前进度", "progress", FlowLabels.Progress, order.Progress);
        var customer = new ComboBox { Name = "customer", DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name" };
        customer.Items.Add(new MasterRecord { Name = "暂时未知" });
        // The order's current customer stays listed even if disabled; if it is not found, the
        // unknown placeholder is selected.
        customer.Items.AddRange(s.Masters.Search("customer", "").Where(x => x.Enabled || x.Id == order.CustomerId).ToArray());
        customer.SelectedItem = customer.Items.Cast<MasterRecord>().FirstOrDefault(c => c.Id == order.CustomerId) ?? customer.Items[0];
        Field("客户", customer);
        // Edits act on this copy, and the order itself is only written when Commit runs.
        var items = order.Items.ToList();
        var list = new ListBox { Name = "items", Height = 140 };
        Field("产品（可有多个）", list);
        IncludeQuestion(list);
        // The list is rebuilt and the old selection clamped into range: removing the last of three
        // items moves the selection from 2 to 1, and no selection becomes 0.
        void RefreshList()
        {
            var index = list.SelectedIndex;
            list.Items.Clear();
            // An item that has a quantity not marked CONFIRMED gets the approximate /
            // to-be-confirmed prefix.
            foreach (var i in items) list.Items.Add($"{i.Name}  {(i.Quantity.HasValue && i.QuantityStatus != InformationStatus.CONFIRMED ? "约 / 待确认 " : "")}{i.Quantity?.ToString() ?? "数量未知"} {i.Unit}");
            if (items.Count > 0) list.SelectedIndex = Math.Clamp(index, 0, items.Count - 1);
        }
        var buttons = new FlowLayoutPanel { AutoSize = true };
        Field("", buttons);
        var add = new Button { Text = "添加产品", Name = "addItem", AutoSize = true };
        buttons.Controls.Add(add);
        add.Click += (_, _) =>
        {
            using var dialog = new OrderItemForm(s);
            if (dialog.ShowWorkspace(this) == DialogResult.OK) { items.Add(dialog.Result); RefreshList(); }
        };
        ShowWithQuestion(buttons, list);
        var edit = new Button { Text = "修改选中产品", Name = "editItem", AutoSize = true };
        buttons.Controls.Add(edit);
        void EditSelected()
        {
            if (list.SelectedIndex < 0) { ErrorLabel.Text = "请先选择要修改的产品；尚无产品时请添加。"; return; }
            // The index is captured before the dialog opens, so the result replaces the same item.
            var editing = list.SelectedIndex;
            using var dialog = new OrderItemForm(s, items[editing], order.Id);
            if (dialog.ShowWorkspace(this) == DialogResult.OK) { items[editing] = dialog.Result; RefreshList(); }
        }
        edit.Click += (_, _) => EditSelected();
        list.DoubleClick += (_, _) => EditSelected();
        var remove = new Button { Text = "移出本次业务", AutoSize = true };
        buttons.Controls.Add(remove);
        // With nothing selected the click does nothing.
        remove.Click += (_, _) => { if (list.SelectedIndex >= 0) { items.RemoveAt(list.SelectedIndex); RefreshList(); } };
        RefreshList();
        Commit = () =>
        {
            var selected = (MasterRecord)customer.SelectedItem!;
            // The draft is rebuilt from the order so fields not edited here are kept, and the
            // update is checked against order.Revision.
            s.PricingExperience.UpdateOrderDraft(order.Id, order.Revision,
                OrderService.DraftOf(order) with
                {
                    Country = country.Text, Progress = progress.Text, CustomerId = selected.Id.Length == 0 ? null : selected.Id,
                    Items = items.ToArray()
                });
        };
    }
}

public sealed class OrderFieldForm : EditorForm
{
    public OrderFieldForm(AppSession s, BusinessOrder order, string key) : base("记录核实情况", "未知、等客户、等供应商和待官方核实是信息状态，不代表错误。")
    {
        // A key with no stored field starts as empty text with UNKNOWN status.
        var current = order.Fields.GetValueOrDefault(key) ?? new OrderField("", InformationStatus.UNKNOWN);
        var text = Input(FlowLabels.Field(key), "value", current.Value);
        var state = Choice("目前知道多少", "informationStatus", FlowLabels.Information, FlowLabels.Information[(int)current.Status]);
        Commit = () => {
            // The field dictionary is copied and only this key is replaced before the whole draft
            // is written with the order's revision.
            var fields = new Dictionary<string, OrderField>(order.Fields) { [key] = new OrderField(text.Text, (InformationStatus)state.SelectedIndex) };
            s.Orders.Update(order.Id, order.Revision, OrderService.DraftOf(order) with { Fields = fields });
        };
    }
}

public sealed class WaitingForm : EditorForm
{
    public WaitingForm(AppSession s, FlowNode node) : base("记录等待事项", "等待期间不把此任务当成错误。收到回复后再继续。")
    {
        var people = s.Orders.Guidance(node.OrderId).Responsibilities;
        // The first responsibility is the default choice, and the selected index maps straight
        // back into people at commit.
        var kind = Choice("等谁", "waitingKind", people.Select(r => r.Name).ToArray(), people[0].Name);
        var reason = Input("在等什么", "reason", "");
        var follow = DateInput("计划跟进日期", "followUpDate");
        Commit = () => {
            var kindId = people[kind.SelectedIndex].Id;
            // Responsibility ids map onto WaitingKind: internal and finance both become Internal,
            // unknown ids become Other, and the raw id is passed along as well.
            var waiting = kindId switch { "customer" => WaitingKind.Customer, "supplier" => WaitingKind.Supplier, "official" => WaitingKind.Official, "internal" or "finance" => WaitingKind.Internal, _ => WaitingKind.Other };
            s.Orders.Wait(node.OrderId, node.Definition.NodeId, node.Revision, waiting, reason.Text, DateValue(follow), kindId);
        };
    }
}
