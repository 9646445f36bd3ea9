/*
 * Windows Forms editors that turn an order's accepted deal into purchase contract paperwork.
 * CoreContractForm picks the supplier and contract language, and its commit opens
 * ProcurementTermsForm. That form is a five-page wizard: it edits the suggested terms, saves a
 * purchase snapshot, and then builds the document from that snapshot's Id. ProcurementModuleForm
 * registers company-reviewed clause texts, which the wizard lists as choices. OriginalContractForm
 * appends a customer PO or supplier quote/PI with an attached file. Every form derives from
 * EditorForm, sets Commit, and opens child windows through WorkspaceAdapter.ShowWorkspace on the
 * shared AppSession.
 */
#pragma warning disable CS8632
using System.Drawing;
using System.Windows.Forms;
using TradeAssistant.Core;
using TradeAssistant.Documents;
namespace TradeAssistant.Desktop;
public sealed class CoreContractForm : EditorForm
{
    public CoreContractForm(AppSession s, string order) : base("上拓外贸业务助手 · 成交合同", "从当前成交方案生成采购合同，历史合同及原件永久保留。")
    {
        // The combo's names are built from the same suppliers array, so a combo index is also a
        // suppliers index; later handlers rely on this. With no suppliers, the default name is an
        // empty string.
        var suppliers = s.Contracts.Suppliers(order); var supplier = Choice("采购厂家", "purchaseSupplier", suppliers.Select(id => s.Masters.Get(id).Name).ToArray(), suppliers.Select(id => s.Masters.Get(id).Name).FirstOrDefault() ?? "");
        var language = Choice("合同语言", "purchaseLanguage", ["中文", "英文", "中英双语"], "中文"); Input("当前需要处理", "purchaseSummary", "请确认采购交期、验货和票据要求。已确认规格、价格、包装自动带入。", true, false).ReadOnly = true;
        // The tool buttons stay hidden until the checkbox is ticked.
        var more = new CheckBox { Text = "查看原件与企业条款工具", AutoSize = true }; Field("更多", more); var tools = new FlowLayoutPanel { AutoSize = true, Visible = false }; Field("工具", tools); more.CheckedChanged += (_, _) => tools.Visible = more.Checked;
        FlowUi.Button(tools, "核对原件 / 整理原文", "originalReview", () => { using var f = new OriginalReviewForm(s, order); WorkspaceAdapter.ShowWorkspace(f, this); });
        // Each original becomes one block: its kind, number and status, then one line per check,
        // marked ✓ if it passed and ⚠ if not. With no originals, a short notice is shown instead.
        FlowUi.Button(tools, "查看原件与差异", "reviewOriginals", () => { var originals = s.Contracts.Originals(order); MessageBox.Show(this, originals.Length == 0 ? "暂无原件。" : string.Join("\n\n", originals.Select(r => $"{r.Kind} {r.Number} / {s.Contracts.OriginalStatus(order, r.Id)}\n{string.Join("\n", s.Contracts.CheckOriginal(order, r.Id).Select(c => (c.Passed ? "✓ " : "⚠ ") + c.Field + "：" + c.Action))}")), "原件核对"); });
        FlowUi.Button(tools, "登记客户PO / 供应商原件", "recordOriginal", () => { using var f = new OriginalContractForm(s, order); WorkspaceAdapter.ShowWorkspace(f, this); });
        // Failures from the contract service are written to ErrorLabel, so the form stays open.
        FlowUi.Button(tools, "承接采购生产任务", "contractProduction", () => { try { s.Contracts.CreatePurchaseTasks(order, suppliers[supplier.SelectedIndex]); ErrorLabel.Text = "已按厂家确认采购合同承接任务。"; } catch (Exception e) { ErrorLabel.Text = e.Message; } });
        FlowUi.Button(tools, "生成订单确认", "orderConfirmation", () => { try { s.Contracts.OrderConfirmation(order, new[] { "zh", "en", "zh-en" }[language.SelectedIndex]); ErrorLabel.Text = "订单确认草稿已保存，返回文件列表预览。"; } catch (Exception e) { ErrorLabel.Text = e.Message; } });
        // The policy and clause-registration tools are added only for an admin user.
        if (s.Auth.CurrentUser?.Role == UserRole.Admin) FlowUi.Button(tools, "企业合同变更处理规则", "handlingPolicy", () => { using var f = new ContractHandlingPolicyForm(s); WorkspaceAdapter.ShowWorkspace(f, this); });
        if (s.Auth.CurrentUser?.Role == UserRole.Admin) FlowUi.Button(tools, "登记企业审核条款", "reviewedPurchaseModule", () => { using var f = new ProcurementModuleForm(s); WorkspaceAdapter.ShowWorkspace(f, this); });
        SaveButton.Text = "从第1项开始确认";
        // Saving here opens the terms wizard for the chosen supplier instead of writing anything.
        // An empty supplier selection raises an error.
        Commit = () => { if (supplier.SelectedIndex < 0) throw new InvalidOperationException("当前成交方案没有厂家。"); using var f = new ProcurementTermsForm(s, order, suppliers[supplier.SelectedIndex], new[] { "zh", "en", "zh-en" }[language.SelectedIndex]); WorkspaceAdapter.ShowWorkspace(f, this); };
    }
}
public sealed class ProcurementTermsForm : EditorForm
{
    public ProcurementTermsForm(AppSession s, string order, string supplier, string language) : base("上拓外贸业务助手 · 采购条件确认", "已确认产品和采购价格自动带入；采购付款与客户付款允许不同。")
    {
        // The suggested terms fill date, inspection, packing and quality. Place, invoice, payment
        // and documents start empty.
        var terms=s.Contracts.SuggestedTerms(order,supplier);
        // step indexes both pages and groups, so both arrays hold five entries.
        var step = 0; var pages = new[] { "交货日期与地点", "验货与票据", "付款与文件", "包装与质量", "审核条款与依据" };
        var progress = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false }; Field("当前确认", progress); var title = FlowUi.Label(pages[0], 10); progress.Controls.Add(title);
        var date = DateInput("最终交货日期", "purchaseDeliveryDate", terms.DeliveryDate); var place = Input("交货地点", "purchasePlace", "", false, false);
        var inspection = Input("验货方式", "purchaseInspection", terms.Inspection, true, false); var tax = Input("发票/票据要求", "purchaseTax", "", false, false);
        var payment = Input("采购付款条件", "purchasePayment", "", true, false); var documents = Input("厂家需提供文件", "purchaseDocuments", "", false, false);
        var packing = Input("已成交包装", "purchasePacking", terms.Packing, true, false); packing.ReadOnly = true; var quality = Input("成交质量依据", "purchaseQuality", terms.Quality, true, false); quality.ReadOnly = true;
        // Entry 0 means no reviewed module, so choice i maps to modules[i-1]. For example, picking
        // the third entry (index 2) selects modules[1].
        var modules = s.Contracts.Modules(); var moduleChoices = new[] { "待企业审核" }.Concat(modules.Select(m => m.Name)).ToArray(); var module = Choice("企业审核条款", "purchaseModule", moduleChoices, moduleChoices[0]); var evidence = Input("双方确认依据", "purchaseEvidence", "", true, false);
        // Each chosen file is imported and added as evidence, and the button text shows the
        // running count.
        var attachments = new List<ContractEvidence>(); var attach = new Button { Text = "关联图纸/规格附件", AutoSize = true }; Field("合同附件", attach); attach.Click += (_, _) => { using var dialog = new OpenFileDialog(); if (WorkspaceAdapter.ShowWorkspace(dialog, this) == DialogResult.OK) { attachments.Add(s.Contracts.Evidence(s.Masters.ImportAttachment(dialog.FileName))); attach.Text = $"已关联 {attachments.Count} 份附件"; } };
        var groups = new Control[][] { new Control[] { date, place }, new Control[] { inspection, tax }, new Control[] { payment, documents }, new Control[] { packing, quality, attach }, new Control[] { module, evidence } };
        // Only the current page's group is shown, with its multiline boxes set to 86 px high. The
        // save button reads "save draft" only on the last page (step 4).
        void Apply() { for (var i = 0; i < groups.Length; i++) foreach (var f in groups[i]) { SetFieldVisible(f, i == step); if (i == step && f is TextBox t && t.Multiline) { t.MinimumSize = new Size(0, 86); t.Height = 86; } } title.Text = pages[step]; SaveButton.Text = step == 4 ? "保存采购草稿" : "继续"; }
        Apply(); SaveButton.Click += (_, _) => { };
        // Every field is copied onto the terms record. A module index of 0 or below stores null.
        // The snapshot returned by PreparePurchase supplies the Id for the document.
        TradeAssistant.Core.ProcurementSnapshot Save(){terms=terms with{DeliveryDate=DateValue(date),DeliveryPlace=place.Text,Inspection=inspection.Text,TaxInvoice=tax.Text,Payment=payment.Text,Documents=documents.Text,ReviewedModuleId=module.SelectedIndex<=0?null:modules[module.SelectedIndex-1].Id,ConfirmationEvidence=evidence.Text,Attachments=[.. attachments]};return s.Contracts.PreparePurchase(order,supplier,terms);}
        // The document is built from the snapshot just saved, so editing the terms and generating
        // the document happen in one commit.
        Commit = () => s.Contracts.PurchaseDocument(order,Save().Id,language,null);
        // On pages 0 to 3 this moves forward one page and returns true. On the last page it
        // returns false.
        ContinueWithoutClosing = () => { if (step >= 4) return false; step++; Apply(); return true; };
    }
}
public sealed class ProcurementModuleForm : EditorForm
{
    public ProcurementModuleForm(AppSession s) : base("企业审核合同条款", "仅录入企业已经审核的文本；软件不替您选择法律、仲裁、违约比例。")
    { var name = Input("模块名称", "moduleName", "", false, false); var zh = Input("已审核中文", "moduleZh", "", true, false); var en = Input("已审核英文", "moduleEn", "", true, false); var source = Input("来源", "moduleSource", "", false, false); var date = DateInput("核验日期", "moduleDate", null); var evidence = Input("审核人/审核依据", "moduleEvidence", "", false, false);
        // A verification date is required. An empty date raises ArgumentException before anything
        // is registered.
        Commit = () => { var d = DateValue(date) ?? throw new ArgumentException("请填写真实核验日期。"); s.Contracts.RegisterModule(name.Text, zh.Text, en.Text, source.Text, d, evidence.Text); }; }
}
public sealed class OriginalContractForm : EditorForm
{
    /// <summary>
    /// The supplier list defaults to the first supplier's name, and its indexes line up with
    /// suppliers.
    /// </summary>
    public OriginalContractForm(AppSession s, string order)
        : base("上拓外贸业务助手 · 客户/厂家原件", "原件只追加保存，金额或数量冲突不会覆盖成交资料。") { var kind = Choice("原件类型", "originalType", ["客户PO", "厂家报价", "厂家PI"], "客户PO"); var number = Input("原件编号", "originalNumber", "", false, false); var date = DateInput("原件日期", "originalDate", null); var amount = Input("原件金额（可未知）", "originalAmount", "", false, false); var currency = Input("币种", "originalCurrency", "", false, false); var evidence = Input("来源/确认依据", "originalEvidence", "", false, false); var suppliers = s.Contracts.Suppliers(order); var choice = Choice("厂家（客户PO无需选择）", "originalSupplier", suppliers.Select(id => s.Masters.Get(id).Name).ToArray(), s.Masters.Get(suppliers.First()).Name); string? file = null; var attach = new Button { Text = "选择原件附件", AutoSize = true }; Field("原件", attach); attach.Click += (_, _) => { using var dialog = new OpenFileDialog(); if (WorkspaceAdapter.ShowWorkspace(dialog, this) == DialogResult.OK) file = s.Masters.ImportAttachment(dialog.FileName); };
        // An attachment is mandatory. The amount is optional: empty stays null, "12.5" becomes
        // 12.5, and non-numeric text is rejected. The kind index is cast to OriginalDocumentKind.
        // Index 0 (customer PO) records the buyer from the baseline with no offer. The other kinds
        // record the selected supplier plus the Id and version of that supplier's offer in the
        // current accepted solution.
        Commit = () => { if (file is null) throw new ArgumentException("请选择原件附件。"); var accepted = s.Negotiation.Current(order); var baseline = s.Baselines.Get(accepted.BaselineId).Data; var supplier = suppliers[choice.SelectedIndex]; var proposal = s.Negotiation.Get(order, accepted.SolutionId, accepted.SolutionVersion).Offers.First(x => s.Matching.Offers(order).Any(o => o.Id == x.OfferId && o.Version == x.Version && o.SupplierId == supplier)); decimal? money = null; if (amount.Text.Length > 0) { if (!decimal.TryParse(amount.Text, out var parsed)) throw new ArgumentException("金额无效。"); money = parsed; } s.Contracts.RecordOriginal(order, (OriginalDocumentKind)kind.SelectedIndex, number.Text, DateValue(date), kind.SelectedIndex == 0 ? baseline.Buyer.Id : supplier, money, currency.Text, new(), [s.Contracts.Evidence(file)], evidence.Text, kind.SelectedIndex == 0 ? null : proposal.OfferId, kind.SelectedIndex == 0 ? null : proposal.Version); };
    }
}
