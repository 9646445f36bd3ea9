/*
 * Provides the Windows Forms editors for one shipment batch: the packages it carries, its
 * logistics plan or booking, the goods actually loaded, and its logistics quotes and costs.
 * ShipmentPackingEditor is shared by the packing and load forms. It shows packages and their
 * per-package product quantities in two grids, then rebuilds ShipmentPacking records from them.
 * Each form fills its fields from the existing ShipmentRecord and sets Commit to a lambda that
 * rereads the controls. Most Commit paths pass the record's Id and Version to an s.Shipments
 * method. ShipmentFormFiles holds the row-visibility and attachment-import helpers used by several
 * forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;
/// <summary>
/// Edits packages in two linked grids: one row per package, and one row per product in a package,
/// linked by the package number in column 0.
/// </summary>
internal sealed class ShipmentPackingEditor
{
    private readonly DataGridView rows = new() { Name = "shipmentPackages", Height = 180 };
    private readonly DataGridView contents = new() { Name = "shipmentContents", Height = 150, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    /// <summary>
    /// Deal lines that supply the product choices. A product's label is its name, " / " and the
    /// first six characters of its Id. Read turns a label back into a product with Single, so each
    /// label must match exactly one line.
    /// </summary>
    private readonly DealLine[] products;
    public Control Rows => rows;
    public Control Contents => contents;
    public ShipmentPackingEditor(ShipmentPacking[] values, DealLine[] products)
    {
        this.products = products;
        // Read addresses these columns by position: 0 package, 1 parent, 2 source package, 3 type,
        // 4 count, 5 and 6 net and gross weight, 7 to 9 dimensions. Reordering this list changes
        // what is saved.
        foreach (var c in new[] { "本批包装编号", "父包装编号", "来源包装编号", "类型", "件数", "单件净重KG", "单件毛重KG", "长m", "宽m", "高m" }) rows.Columns.Add(c, c); rows.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
        contents.Columns.Add("package", "本批包装编号");
        // Id[..6] throws for any product Id shorter than six characters, both here and where
        // labels are built in the constructor loop and in Read.
        var p = new DataGridViewComboBoxColumn { HeaderText = "产品" }; p.Items.AddRange(products.Select(x => x.Name + " / " + x.Id[..6]).Cast<object>().ToArray()); contents.Columns.Add(p); contents.Columns.Add("quantity", "每包装数量（成交单位）");
        foreach (var source in values)
        {
            var x = source.Package;
            // Weights are converted to kilograms and lengths to metres for display. Read then
            // saves the units as "KG" and "m", so a package entered in other units comes back
            // converted.
            rows.Rows.Add(x.Id, x.ParentId ?? "", source.CargoPackageId, x.Type, x.Count, CargoMath.Kilograms(x.Net, x.WeightUnit), CargoMath.Kilograms(x.Gross, x.WeightUnit), CargoMath.Metres(x.Length, x.LengthUnit), CargoMath.Metres(x.Width, x.LengthUnit), CargoMath.Metres(x.Height, x.LengthUnit));
            // Single throws if a stored content names a product that is not among the deal lines.
            foreach (var c in x.Contents) { var d = products.Single(p => p.Id == c.ProductId); contents.Rows.Add(x.Id, d.Name + " / " + d.Id[..6], c.PerPackageQuantity); }
        }
    }
    public ShipmentPacking[] Read()
    {
        // Commits any cell still being edited; otherwise its typed value would not yet be in the
        // row.
        rows.EndEdit(); contents.EndEdit();
        // The grid's blank placeholder row for adding entries is excluded from both lists.
        var allContents = contents.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).ToArray(); var allPackages = rows.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).ToArray();
        // A content row whose package number matches no package row makes the whole read fail,
        // rather than being silently dropped.
        if (allContents.Any(c => !allPackages.Any(r => Cell(r, 0) == Cell(c, 0)))) throw new ArgumentException("包装内容引用不存在的编号。");
        // Each package collects the content rows with its number. For example, package "P1" with
        // rows for two products becomes one CargoPackage holding two CargoContent entries. A blank
        // parent becomes null. int.Parse throws on a blank or non-integer count, and column 2
        // becomes the source package id.
        return allPackages.Select(r => new ShipmentPacking(new CargoPackage(Cell(r, 0), Cell(r, 1).Length == 0 ? null : Cell(r, 1), Cell(r, 3), int.Parse(Cell(r, 4)), Num(r, 5), Num(r, 6), "KG", Num(r, 7), Num(r, 8), Num(r, 9), "m", allContents.Where(c => Cell(c, 0) == Cell(r, 0)).Select(c => { var p = products.Single(p => p.Name + " / " + p.Id[..6] == Cell(c, 1)); return new CargoContent(p.Id, Num(c, 2)); }).ToArray(), "", ""), Cell(r, 2))).ToArray();
    }
    private static string Cell(DataGridViewRow r, int i) => InspectionEditForm.Cell(r, i); private static decimal Num(DataGridViewRow r, int i) => InspectionEditForm.Num(r, i);
}
/// <summary>
/// A new batch starts from the latest confirmed cargo, with each package as its own source. An
/// existing record is edited from its saved packing.
/// </summary>
public sealed class ShipmentPackingForm : EditorForm { public ShipmentPackingForm(AppSession s, string order, ShipmentRecord? old = null) : base("这一批发哪些货？", "从已确认货物分配；尾箱可另列，混装按产品填写，来源包装编号不能丢失。") { Width = 1060; Height = 740;
    var cargo = s.Inspection.Cargo(order).LastOrDefault() ?? throw new InvalidOperationException("请先确认货物。"); var baseline = s.Baselines.Current(order).Data;
    var editor = new ShipmentPackingEditor(old?.Packing ?? cargo.Packages.Select(p => new ShipmentPacking(p, p.Id)).ToArray(), baseline.Terms.Lines);
    Field("本批包装 / 来源", editor.Rows); Field("本批产品数量", editor.Contents);
    var reason = Input("本批安排 / 变更原因", "shipmentReason", "", true);
    // No earlier record creates a shipment. Otherwise Plan is called with the record's version,
    // and its existing transport plan is kept while packing and cargo are replaced.
    Commit = () => { if (old is null) s.Shipments.Create(order, cargo.Id, editor.Read(), reason.Text); else s.Shipments.Plan(old.Id, old.Version, old.Plan, editor.Read(), cargo.Id, reason.Text); };
} }
public sealed class ShipmentBookingForm : EditorForm
{
    /// <summary>
    /// The index order matters: Commit casts the selected index to TransportMode, and index 0 is
    /// treated as sea freight.
    /// </summary>
    public static readonly string[] Modes = { "海运", "空运", "国际快递", "铁路", "公路", "多式联运 / 其他" };
    public ShipmentBookingForm(AppSession s, ShipmentRecord old, bool delay = false) : base(delay ? "登记物流安排延期" : "登记物流计划", delay ? "写明受影响日期和产生原因。" : "三种方式不同，不必强行同时填写所有细节。") { Width = 960; Height = 760;
        var mode = Choice("运输方式", "shipmentMode", Modes, Modes[(int)old.Plan.Mode]);
        // A container count of zero is shown as an empty box.
        var sea = Choice("海运方式", "shipmentSea", new[] { "拼柜 / 散货", "整柜" }, old.Plan.Sea == SeaMode.FCL ? "整柜" : "拼柜 / 散货"); var type = Input("柜型", "shipmentType", old.Plan.ContainerType); var count = Input("柜量", "shipmentContainerCount", old.Plan.ContainerCount == 0 ? "" : old.Plan.ContainerCount.ToString()); var limit = Input("载重限制KG", "shipmentWeightLimit", old.Plan.WeightLimitKg?.ToString()); var evidence = new List<string>(old.Plan.BookingAttachments);
        // The sea sub-mode applies only when mode index 0 is selected. Container type, count and
        // weight limit apply only to sea with the second option, full container. Hiding works per
        // table row, so labels hide too.
        void ShowSeaFields() { var isSea = mode.SelectedIndex == 0; ShipmentFormFiles.ShowField(Fields, sea, isSea); var container = isSea && sea.SelectedIndex == 1; foreach (Control x in new Control[] { type, count, limit }) ShipmentFormFiles.ShowField(Fields, x, container); }
        mode.SelectedIndexChanged += (_, _) => ShowSeaFields(); sea.SelectedIndexChanged += (_, _) => ShowSeaFields();
        // Starts from the plan's existing attachments, so new uploads are added to them rather
        // than replacing them.
        var attach = new Button { Text = "添加订舱 / 托书 / 合同文件", AutoSize = true }; Field("订舱证据", attach); attach.Click += (_, _) => ShipmentFormFiles.Add(this, s, evidence, attach);
        var provider = Input("服务方", "shipmentProvider", old.Plan.Provider); var origin = Input("起运港 / 铁路站 / 机场 / 取货地", "shipmentOrigin", old.Plan.Origin); var destination = Input("目的港 / 站 / 机场 / 送货地", "shipmentDestination", old.Plan.Destination); var number = Input("订舱号", "shipmentBookingNumber", old.Plan.BookingNumber);
        var loading = DateInput("装货日期", "shipmentLoading", old.Plan.LoadingDate); var docs = DateInput("截单日期", "shipmentDocuments", old.Plan.DocumentDeadline); var handover = DateInput("进港日期", "shipmentHandover", old.Plan.HandoverDeadline); var departure = DateInput("出发日期", "shipmentDeparture", old.Plan.DepartureDate); var arrival = DateInput("到达日期", "shipmentArrival", old.Plan.ArrivalDate);
        var confirmation = Input("整柜 / 拼柜确认", "shipmentTradeMode", old.Plan.TradeModeReason); var reason = Input(delay ? "延期原因 / 依据" : "本次变更依据", "shipmentReason", "", true);
        // The choice exists only outside delay mode; Commit reads it only on that path.
        var action = delay ? null : Choice("登记为", "shipmentAction", new[] { "计划", "已订舱" }, "计划");
        // Container fields are stored only for sea full-container bookings and are otherwise
        // cleared. An empty count then throws in int.Parse. Any text in the confirmation box marks
        // the trade mode as confirmed. Delay mode always records a delay; otherwise the second
        // choice books, and the first replans with the record's unchanged packing.
        Commit = () => { var container=mode.SelectedIndex == 0 && sea.SelectedIndex == 1; var p = new ShipmentPlan { Mode = (TransportMode)mode.SelectedIndex, Sea = mode.SelectedIndex == 0 ? (sea.SelectedIndex == 1 ? SeaMode.FCL : SeaMode.LCL) : SeaMode.Unknown, Provider = provider.Text, Origin = origin.Text, Destination = destination.Text, BookingNumber = number.Text, ContainerType = container ? type.Text : "", ContainerCount = container ? int.Parse(count.Text) : 0, WeightLimitKg = container && limit.Text.Length > 0 ? decimal.Parse(limit.Text) : null, LoadingDate = DateValue(loading), DocumentDeadline = DateValue(docs), HandoverDeadline = DateValue(handover), DepartureDate = DateValue(departure), ArrivalDate = DateValue(arrival), BookingAttachments = evidence.ToArray(), TradeModeConfirmed = confirmation.Text.Length > 0, TradeModeReason = confirmation.Text }; if (delay) s.Shipments.Delay(old.Id, old.Version, p, reason.Text); else if (action!.SelectedIndex == 1) s.Shipments.Book(old.Id, old.Version, p, reason.Text); else s.Shipments.Plan(old.Id, old.Version, p, old.Packing, old.CargoId, reason.Text); };
    }
}
static class ShipmentFormFiles {
    /// <summary>
    /// Sets visibility on every control in the same table row as the given control, which covers
    /// its label as well.
    /// </summary>
    internal static void ShowField(TableLayoutPanel table,Control control,bool visible){var row=table.GetRow(control);foreach(Control c in table.Controls)if(table.GetRow(c)==row)c.Visible=visible;}
    /// <summary>
    /// The path returned by ImportEvidence is what gets stored, not the picked file's path. A
    /// failed import shows the error and leaves the list and button text unchanged.
    /// </summary>
    internal static void Add(Form owner, AppSession s, List<string> files, Button button) { using var d = new OpenFileDialog(); if (d.ShowWorkspace(owner) == DialogResult.OK) try { files.Add(s.Shipments.ImportEvidence(d.FileName)); button.Text = "已关联 " + files.Count + " 个附件"; } catch (Exception x) { MessageBox.Show(owner, x.Message, "附件未保存"); } }
}
/// <summary>
/// Starts from earlier loading data if any, otherwise from the plan. The origin grid lists deal
/// lines in order, and Commit pairs row i with line i. Only origins for products actually packed
/// and with non-empty text are sent. Container and seal boxes are shown only for sea full-container
/// plans. The loading date is required.
/// </summary>
public sealed class ShipmentLoadForm : EditorForm { public ShipmentLoadForm(AppSession s,ShipmentRecord old):base("确认本批实际装货","填写实际货物，不以计划冒充实际；数量、包装有差异必须说明。"){Width=1060;Height=780; var b=s.Baselines.Get(old.BaselineId).Data; var d=old.Actual; var editor=new ShipmentPackingEditor(d?.Packing ?? old.Packing,b.Terms.Lines); Field("实际包装",editor.Rows); Field("实际产品数量",editor.Contents); var date=DateInput("实际装货日期","shipmentActualDate",d?.LoadedDate); var place=Input("实际装货地点","shipmentActualPlace",d?.LoadingPlace??""); var consignee=Input("实际收货人","shipmentConsignee",old.Consignee); var address=Input("收货人地址","shipmentConsigneeAddress",old.ConsigneeAddress,true); var origins=new DataGridView{Height=100,AllowUserToAddRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill}; origins.Columns.Add("product","产品"); origins.Columns.Add("origin","已确认原产地（未知留空）"); origins.Columns[0].ReadOnly=true; foreach(var l in b.Terms.Lines) origins.Rows.Add(l.Name,old.Origins.GetValueOrDefault(l.Id,"")); Field("原产地",origins); var marks=Input("实际唛头","shipmentMarks",d?.Marks.Main??s.Inspection.Cargo(old.OrderId).Single(c=>c.Id==old.CargoId).Marks.Main,true); var containers=Input("柜号（每行一个）","shipmentContainers",string.Join("\r\n",d?.Containers??Array.Empty<string>()),true); var seals=Input("封条号（顺序与柜号一致）","shipmentSeals",string.Join("\r\n",d?.Seals??Array.Empty<string>()),true); foreach(Control x in new Control[]{containers,seals})ShipmentFormFiles.ShowField(Fields,x,old.Plan.Mode==TransportMode.Sea&&old.Plan.Sea==SeaMode.FCL); var files=new List<string>(d?.Attachments??Array.Empty<string>()); var attach=new Button{Text="添加装货照片 / 视频 / 资料",AutoSize=true}; Field("实际证据",attach); attach.Click+=(_,_)=>ShipmentFormFiles.Add(this,s,files,attach); var difference=Input("计划与实际差异原因","shipmentDifference",d?.DifferenceReason??"",true); var reason=Input("本次确认依据","shipmentReason","",true); Commit=()=>{origins.EndEdit();var packs=editor.Read();var included=packs.SelectMany(p=>p.Package.Contents).Select(c=>c.ProductId).ToHashSet();var originMap=b.Terms.Lines.Select((l,i)=>(l.Id,a:InspectionEditForm.Cell(origins.Rows[i],1))).Where(x=>included.Contains(x.Id)&&x.a.Length>0).ToDictionary(x=>x.Id,x=>x.a);s.Shipments.Load(old.Id,old.Version,new ShipmentActual(packs,new ShippingMarks(false,marks.Text,"","","","",""),DateValue(date)??throw new ArgumentException("请填写实际装货日期。"),place.Text,difference.Text,Lines(containers.Text),Lines(seals.Text),files.ToArray()),consignee.Text,address.Text,originMap,reason.Text);}; }
/// <summary>
/// Splits on line breaks, trims, and drops blank entries. For example, "A\r\n\r\n B " gives ["A",
/// "B"].
/// </summary>
static string[] Lines(string s)=>s.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Where(x=>x.Length>0).ToArray(); }
/// <summary>
/// Offers three actions. The profit update sends the rates from the source quote, reports original
/// and current profit, and returns before any date check. Quotes and costs require a date. A cost
/// gets an exchange rate only when its currency differs from the deal currency, and then the rate
/// box must hold a number. Reusing a record number updates that cost.
/// </summary>
public sealed class ShipmentMoneyForm : EditorForm { public ShipmentMoneyForm(AppSession s,ShipmentRecord old):base("物流报价与实际费用","历史报价利润保持。登记实际费用后可单独更新当前预计利润，不自动选择最便宜的物流方。"){Width=850;Height=760; var records=new TextBox{Multiline=true,ReadOnly=true,Height=110,ScrollBars=ScrollBars.Vertical,Text=string.Join("\r\n",old.Quotes.Select(q=>$"报价 {q.Id}：{q.Provider} {q.Amount} {q.Currency} {q.Date}").Concat(old.Costs.Select(c=>$"费用 {c.Id}：{c.Provider} {c.Amount} {c.Currency} {c.Date}")))}; Field("已登记报价 / 费用",records);var action=Choice("本次记录","shipmentMoneyAction",new[]{"物流报价","实际 / 已确认费用","更新当前预计利润"},"物流报价");var key=Input("记录编号（修改费用沿用原编号）","shipmentMoneyId",Guid.NewGuid().ToString("N"));var provider=Input("服务方","shipmentMoneyProvider",old.Plan.Provider);var amount=Input("金额","shipmentMoneyAmount","");var currency=Input("币种","shipmentMoneyCurrency",s.Baselines.Get(old.BaselineId).Data.Terms.Currency);var date=DateInput("费用 / 报价日期","shipmentMoneyDate",null);var validity=DateInput("报价有效期（可空）","shipmentMoneyValidity",null);var rate=Input("换算至成交币种的汇率（异币必填）","shipmentMoneyRate","");var rateSource=Input("汇率来源","shipmentRateSource","");var replace=Choice("全部批次费用是否覆盖原运费预估","shipmentReplaceFreight",new[]{"尚未确认","已核对完整范围，可替换"},"尚未确认");var reason=Input("说明 / 确认依据","shipmentReason","",true);Commit=()=>{if(action.SelectedIndex==2){var profit=s.Fulfillment.UpdateProfit(old.OrderId,s.Pricing.Get(s.Baselines.Get(old.BaselineId).Data.SourceQuoteId).Version.Internal.Input.Rates,false,true,replace.SelectedIndex==1);MessageBox.Show(this,$"报价时预计利润 {profit.OriginalProfit}；当前预计利润 {profit.UpdatedProfit} {profit.Currency}");return;}var d=DateValue(date)??throw new ArgumentException("请填写实际资料日期。");if(action.SelectedIndex==0)s.Shipments.AddQuote(old.Id,old.Version,new LogisticsQuote(key.Text,provider.Text,decimal.Parse(amount.Text),currency.Text,d,DateValue(validity),reason.Text),reason.Text);else{var deal=s.Baselines.Get(old.BaselineId).Data.Terms.Currency;var adjustment=currency.Text==deal?null:new ExchangeRate(currency.Text,deal,decimal.Parse(rate.Text),d,rateSource.Text,true);s.Shipments.ConfirmCost(old.Id,old.Version,new LogisticsCost(key.Text,decimal.Parse(amount.Text),currency.Text,d,provider.Text,adjustment),reason.Text);}}; }}
