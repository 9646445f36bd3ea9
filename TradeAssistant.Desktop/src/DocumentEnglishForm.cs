/*
 * Holds two editors over a document's stored options. PaymentInstructionForm records whether this
 * remittance needs SWIFT/BIC and a bank address, tied to the bank id and revision in the document
 * snapshot. DocumentEnglishForm builds one group of inputs per English description row and saves
 * every row together with the revision the form opened with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class PaymentInstructionForm : EditorForm
{
    public PaymentInstructionForm(AppSession s, DocumentRecord d) : base("本次汇款需要哪些银行资料？", "按双方确认的付款方式、汇出地及银行要求核对，不按国家或币种猜测。未核实可取消并保留草稿。")
    {
        var prior = d.Options.PaymentInstructions;
        // Option order matters: index 0 is unverified, 1 is needed and 2 is not needed. A prior
        // check prefills only when Confirmed is true.
        var swift = Choice("是否需要SWIFT/BIC？", "paymentSwiftRequired", new[] { "尚未核实", "需要", "银行已确认不需要" }, prior is { Confirmed: true } ? (prior.SwiftRequired ? "需要" : "银行已确认不需要") : "尚未核实");
        var address = Choice("是否需要银行地址？", "paymentAddressRequired", new[] { "尚未核实", "需要", "银行已确认不需要" }, prior is { Confirmed: true } ? (prior.AddressRequired ? "需要" : "银行已确认不需要") : "尚未核实");
        var evidence = Input("付款方式及银行确认记录", "paymentInstructionReference", prior?.Reference ?? "", true);
        SaveButton.Text = "保存本次汇款要求并返回";
        Commit = () =>
        {
            // Both snapshot values must exist, which means the collection account was already
            // chosen on the preparation page.
            if (d.Snapshot.BankId is not { } id || d.Snapshot.BankRevision is not { } revision) throw new InvalidOperationException("请先在文件准备页面选择本次收款账户。");
            if (swift.SelectedIndex == 0 || address.SelectedIndex == 0 || string.IsNullOrWhiteSpace(evidence.Text)) throw new InvalidOperationException("尚未核实的要求请继续保留草稿；确认后再保存。");
            // Confirmed is always stored as true, so the next opening prefills these answers.
            s.Documents.Save(d.Id, d.Revision, d.Options with { PaymentInstructions = new PaymentInstructionCheck(id, revision, swift.SelectedIndex == 1, address.SelectedIndex == 1, evidence.Text, true) });
        };
    }
}

public sealed class DocumentEnglishForm : EditorForm
{
    public DocumentEnglishForm(AppSession s, DocumentRecord d) : base("核对产品英文描述", "沿用本文件的产品快照。只整理文件用语，不改变原规格、数量或金额；型号未提供可以留空。")
    {
        var rows = s.Documents.EnglishDescriptions(d.Id);
        var editors = rows.Select((r,i) => {
            // Rows and snapshot lines are matched by index, and a missing key shows as empty text.
            Field("产品 " + (i + 1), FlowUi.Label((d.Snapshot.Lines[i].GetValueOrDefault("PRODUCT.NAME","") + " · " + d.Snapshot.Lines[i].GetValueOrDefault("PRODUCT.QUANTITY","") + " " + d.Snapshot.Lines[i].GetValueOrDefault("PRODUCT.UNIT",""))));
            var n = Input("英文产品名称", "englishName"+i, r.Name);
            var spec = Input("英文规格（核对本版原文）", "englishSpecification"+i, r.Specification, true);
            var model = Input("型号（没有可留空）", "englishModel"+i, r.Model);
            var material = Input("英文材质（适用时）", "englishMaterial"+i, r.Material);
            var dims = Input("尺寸（适用时）", "englishDimensions"+i, r.Dimensions);
            var reviewed = new System.Windows.Forms.CheckBox { Name = "englishReviewed"+i, Text = "已核对英文与本版产品规格含义一致", Checked = r.Reviewed, AutoSize = true };
            Field("本产品核对", reviewed);
            // The source row is kept so that Commit copies it with only the edited fields
            // replaced.
            return (line:r,n,spec,model,material,dims,reviewed);
        }).ToArray();
        SaveButton.Text = "保存描述并返回文件准备";
        Commit = () => s.Documents.SaveEnglishDescriptions(d.Id, d.Revision, editors.Select(e => e.line with { Name=e.n.Text, Specification=e.spec.Text, Model=e.model.Text, Material=e.material.Text, Dimensions=e.dims.Text, Reviewed=e.reviewed.Checked }).ToArray());
    }
}
