/*
 * Two dialogs that edit one shipment record. The transport form collects a document kind, a
 * number, a status and attachments. For sea shipments it also shows an eleven-field draft grid,
 * which can be checked against the shipment. Commit passes all of this, with the record version
 * and the note, to RecordTransport. The document form's Commit creates an invoice or packing list
 * draft and opens the document hub on that draft's quote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class ShipmentTransportForm : EditorForm
{
    public ShipmentTransportForm(AppSession s, ShipmentRecord old) : base("运输单据与草稿核对", "只记录承运人资料，不代签运输单据；差异需要人工确认。")
    {
        Width = 900; Height = 760;
        // Sea shipments default to the bill-of-lading draft option; every other mode defaults to
        // the last option.
        var kind = Choice("单据类型", "transportKind", new[] { "海运提单草稿", "海运提单", "空运单", "快递单号", "铁路单据", "公路单据", "其他" }, old.Plan.Mode == TransportMode.Sea ? "海运提单草稿" : "其他");
        var number = Input("编号", "transportNumber", ""); var state = Input("状态", "transportStatus", "草稿 / 待核对");
        var files = new List<string>(); var attach = new Button { Text = "添加运输单据附件", AutoSize = true }; Field("附件", attach);
        attach.Click += (_, _) => ShipmentFormFiles.Add(this, s, files, attach);
        var data = new DataGridView { Name = "transportDraft", Height = 180, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        data.Columns.Add("field", "核对字段"); data.Columns.Add("value", "草稿内容"); data.Columns[0].ReadOnly = true;
        // The field names are fixed and unique, users cannot add rows and the first column is
        // read-only, so the ToDictionary calls below never meet a duplicate key.
        foreach (var r in new[] { "Shipper", "Consignee", "NotifyParty", "Description", "Packages", "GrossKg", "Cbm", "Origin", "Destination", "Containers", "Seals" }) data.Rows.Add(r, "");
        Field("海运提单草稿（适用时）", data); data.Visible = old.Plan.Mode == TransportMode.Sea;
        var check = new Button { Text = "核对草稿", AutoSize = true, Visible = old.Plan.Mode == TransportMode.Sea }; Field("检查", check);
        // EndEdit commits a cell still being edited before the grid is read; each check result
        // becomes one line of the message, and any exception is shown rather than leaving the
        // handler.
        check.Click += (_, _) => { try { data.EndEdit(); var fields = data.Rows.Cast<DataGridViewRow>().ToDictionary(r => InspectionEditForm.Cell(r, 0), r => InspectionEditForm.Cell(r, 1)); MessageBox.Show(this, string.Join("\n", s.Shipments.CheckDraft(old.Id, fields).Select(c => $"{c.Field}：{(c.Passed ? "一致" : "需要核对")} · {c.Explanation}"))); } catch (Exception ex) { MessageBox.Show(this, ex.Message); } };
        var note = Input("核对结论 / 差异确认依据", "shipmentReason", "", true);
        // Non-sea shipments send null draft fields because their grid is hidden; each commit gets
        // a fresh 32-digit hex id from the Guid "N" format.
        Commit = () => { s.Shipments.RecordTransport(old.Id, old.Version, new TransportDocument(Guid.NewGuid().ToString("N"), kind.Text, number.Text, state.Text, files.ToArray(), old.Plan.Mode == TransportMode.Sea ? data.Rows.Cast<DataGridViewRow>().ToDictionary(r => InspectionEditForm.Cell(r, 0), r => InspectionEditForm.Cell(r, 1)) : null, null), note.Text); };
    }
}

public sealed class ShipmentDocumentForm : EditorForm
{
    public ShipmentDocumentForm(AppSession s, ShipmentRecord old) : base("本批实际商业发票 / 装箱单", "使用本批实际数量及当前成交条件；正式文件保存版本与快照。")
    {
        var pricing = new Button { Text = "核对本批结算 / 混装重量分配", Name = "shipmentPricing", AutoSize = true }; Field("结算依据", pricing); pricing.Click += (_, _) => { using var f = new ShipmentPricingForm(s, old); WorkspaceAdapter.ShowWorkspace(f, this); };
        var type = Choice("文件", "shipmentDocumentType", new[] { "商业发票（Commercial Invoice，CI）", "装箱单（Packing List，PL）" }, "商业发票（Commercial Invoice，CI）"); var language = Choice("语言", "shipmentDocumentLanguage", new[] { "英文", "中英双语" }, "英文");
        SaveButton.Text = "创建草稿并预览";
        // Index 0 selects CI and English; otherwise PL and the bilingual "zh-en" code are used.
        Commit = () => { var doc = s.Shipments.CreateDocument(old.Id, type.SelectedIndex == 0 ? DocumentType.CI : DocumentType.PL, language.SelectedIndex == 0 ? "en" : "zh-en"); using var f = new DocumentHubForm(s, doc.QuoteId, false); WorkspaceAdapter.ShowWorkspace(f, this); };
    }
}
