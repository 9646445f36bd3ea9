/*
 * Lets the user pick an approved collection account for a document's order and then reissues the
 * document against a corrected baseline. Commit confirms the chosen bank revision through
 * negotiation and binds the returned baseline into the document options. It then creates a new
 * document from the highest-version active template with the same type and language, passing the
 * original document id.
 */
using System;
using System.Linq;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

public sealed class DocumentBankForm : EditorForm
{
    public DocumentBankForm(AppSession s, DocumentRecord d) : base("确认本次收款账户", "使用已批准企业账户。确认会保留原成交版本，并记录收款资料变更及复核事项；原报价、金额和历史文件不变。")
    {
        var current = s.Baselines.Current(d.OrderId) ?? throw new InvalidOperationException("当前尚未确认成交。");
        // Test-only accounts are offered only for orders flagged as test, and the currency must
        // equal the confirmed terms' currency.
        var banks = s.Banks.ListApproved().Where(b => b.Currency == current.Data.Terms.Currency && (!b.TestOnly || s.Beta.IsTest(d.OrderId))).ToArray();
        // Math.Max keeps the slice valid for account numbers shorter than four characters, so a
        // three-character number shows in full.
        var labels = new[] { "请选择本次收款账户" }.Concat(banks.Select(b => (b.TestOnly ? "TEST · " : "") + b.Beneficiary + " / " + b.BankName + " / " + b.Currency + " / 尾号" + b.AccountNumber[Math.Max(0,b.AccountNumber.Length-4)..])).ToArray();
        var choice = Choice("收款账户", "collectionBank", labels, labels[0]);
        var reference = Input("本次账户确认记录", "collectionEvidence", "", true);
        var confirmed = new System.Windows.Forms.CheckBox { Name = "collectionConfirmed", Text = "已核对收款人、账号、币种及本次适用性，确认记录此变更", AutoSize = true }; Field("明确确认", confirmed);
        SaveButton.Text = "确认收款资料并返回";
        Commit = () => {
            if (choice.SelectedIndex <= 0) throw new InvalidOperationException("请选择账户；没有账户时返回并新增企业收款账户。");
            // The offset of one skips the placeholder at labels[0], keeping labels and banks
            // aligned.
            var b = banks[choice.SelectedIndex - 1];
            var corrected = s.Negotiation.ConfirmCollectionAccount(d.OrderId, current.Data.Id, b.Id, b.Revision, reference.Text, confirmed.Checked);
            var template = s.Documents.Templates().Where(t => t.DocumentType == d.Type && t.Language == d.Template.Language && t.Status == "ACTIVE").OrderByDescending(t => t.Version).First();
            var options = s.Documents.BindBaseline(d.Options, corrected.BaselineId);
            s.Documents.Create(d.QuoteId, template.TemplateId, template.Version, options, d.Id);
        };
    }
}
