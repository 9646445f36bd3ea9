/*
 * A guided dialog walks the user through resolving one issue card on an order. The flow is: choose
 * whom to ask, name the contact, copy the question, confirm it was sent, then review the reply.
 * The constructor wires closures around three shared flags: copied, unknownSaved and contactReady.
 * Show() recomputes row visibility, the status line and the save button caption from those flags
 * and from the communication progress of the matching question set. The save button advances one
 * step per click. The "unknown" link instead stores the field as unknown, so the next save closes
 * the dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

/// <summary>A created resolution task; every selection is a declared choice.</summary>
public sealed class GuidedResolutionForm : EditorForm
{
    public GuidedResolutionForm(AppSession session, string order, ResolutionCard card, Action? recordKnown = null, string? supplierName = null)
        : base("处理异常", LayoutMetrics.FloatingFormSize.Width, LayoutMetrics.FloatingFormSize.Height)
    {
        IEnumerable<FlowNode> externalNodes = session.Orders.Nodes(order);
        var latest = Combo("最新完成方案", [.. externalNodes.Select(n => n.Definition.Name)]);
        // If card.LatestNode is not among the order's nodes, the last node is selected; with no
        // nodes the index becomes -1, which leaves the combo without a selection.
        int latestIndex = externalNodes.ToList().FindIndex(n => n.Definition.NodeId == card.LatestNode);
        if (latestIndex < 0) latestIndex = latest.Items.Count - 1;
        latest.SelectedIndex = latestIndex;
        var who = Combo("找谁确认", "客户", "供应商/工厂", "货代", "官方/文件", "其他人");
        // The role enum value is used directly as the option index, so the five options must stay
        // in the same order as MessageRole; the switch in the unknown handler relies on the same
        // order.
        who.SelectedIndex = (int)card.Role;
        var contact = Text("联系对象", supplierName ?? "");
        var question = Text("询问内容", string.IsNullOrWhiteSpace(card.Question) ? "我需要确认：" + card.Title + "。请说明目前实际有效的数据、来源，以及这项数据影响客户是否认可。" : card.Question, true);
        var source = new LinkLabel { Text = "打开资料库查找依据", AutoSize = true };
        source.LinkClicked += (_, _) =>
        {
            using GuidedSourceLookupForm form = new(session);
            WorkspaceAdapter.ShowWorkspace(form, this);
        };
        var unknown = new LinkLabel { Text = "暂时没有资料：先作为风险继续", AutoSize = true };
        var later = new LinkLabel { Text = "稍后再问", AutoSize = true, Visible = false };
        var skip = new LinkLabel { Text = "不适用，换一个处理方式", AutoSize = true, Visible = false };
        var all = new CheckBox { Text = "显示全部填写项", AutoSize = true };
        var state = Label("");
        bool copied = false;
        bool unknownSaved = false;
        bool contactReady = false;
        Action recordWaiting = () =>
        {
            if (string.IsNullOrWhiteSpace(question.Text)) throw new ArgumentException("请填写具体询问内容。");
            // Nodes is queried again and indexed by the combo position, which assumes the list
            // order matches the one used to fill the combo.
            string caseNode = session.Orders.Nodes(order)[latest.SelectedIndex].Definition.NodeId;
            string field = SmartAssistService.Fields.Contains(card.Field) ? card.Field : "Other";
            QuestionSet? pending = session.SmartAssist.Questions(order).FirstOrDefault(q => (int)q.Role == who.SelectedIndex && q.Contact == contact.Text
                && q.Questions.Any(x => x.Text == question.Text)
                && q.Questions.Any(x => session.Orders.Todos(order).Any(t => t.Id == x.TodoId && t.Status is not (TodoStatus.Complete or TodoStatus.Cancelled))));
            if (pending is null)
            {
                session.SmartAssist.Ask(order, (MessageRole)who.SelectedIndex, contact.Text,
                    session.Orders.Recommend(order).Node?.Definition.NodeId ?? "needs",
                    card.QuestionFields is null ? [(field, question.Text)] : [.. card.QuestionFields.Select((f, i) => (f, i == 0 ? question.Text : f switch {
                        "Specification" => "型号、规格与材质", "MOQ" => "最低起订量",
                        "LeadTime" => "生产周期", "Packing" => "标准包装", "Weight" => "包装重量", _ => f }))],
                    null, caseNode, card.ItemIds);
            }
        };

        var copyButton = new Button { Text = "✓ 复制", AutoSize = true, Name = "resolutionCopy" };
        copyButton.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(question.Text))
                Clipboard.SetText(question.Text);
            ErrorLabel.Text = "✓ 已复制；复制不会发送，也不会建立已询问记录。";
        };

        var copy = new Panel { Height = 58, Width = 500 };
        copyButton.Location = new Point(4, 11);
        source.Location = new Point(112, 20);
        copy.Controls.AddRange([copyButton, source]);
        // Each control is added without a caption; `all` is left out of rows, so Show never hides
        // the checkbox.
        foreach (var c in new Control[] { copy, unknown, later, skip, all }) Field("", c);
        var rows = new Control[] { latest, who, contact, question, copy, state, unknown, later, skip };

        // Finds the first question set for the current role, contact and text that is still
        // awaiting a reply or still has received content to review.
        QuestionSet? ActiveBatch() =>
            session.SmartAssist.Questions(order).FirstOrDefault(q => (int)q.Role == who.SelectedIndex && q.Contact == contact.Text
                && q.Questions.Any(x => x.Text == question.Text)
                && (session.Communication.Progress(order, q.Id).Waiting || session.Communication.Progress(order, q.Id).ToReview.Length != 0));

        bool Waiting() => ActiveBatch() is not null;

        // Answered means no set is active, but some matching set has received a reply with nothing
        // left to review.
        bool Answered() => ActiveBatch() is null
            && session.SmartAssist.Questions(order).Any(q => (int)q.Role == who.SelectedIndex && q.Contact == contact.Text
                && q.Questions.Any(x => x.Text == question.Text)
                && session.Communication.Progress(order, q.Id).Received
                && session.Communication.Progress(order, q.Id).ToReview.Length == 0);

        void Show()
        {
            bool waiting = Waiting();
            bool answered = Answered();
            // Unless "show all" is checked, only the contact and role rows appear before the
            // contact is confirmed. After that, the question row appears only while nothing is
            // waiting or answered. The "later" row follows the same not-waiting, not-answered
            // rule, and the remaining rows stay hidden.
            foreach (Control row in rows)
                SetFieldVisible(row, all.Checked
                    || (!contactReady && (row == contact || row == who))
                    || (contactReady && !waiting && !answered && row == question)
                    || (!waiting && !answered && row == later));
            state.Text = answered ? "✓ 已收到这轮回复；未回答问题按需要逐项提醒。"
                : waiting ? (session.Communication.Progress(order, ActiveBatch()!.Id).Received ? "✓ 已收到回复，下一步核对可以采用的内容。" : "✓ 已询问" + who.Text + "，正在等待回复。当前无需重复操作。")
                : "";
            // The caption mirrors the branch the save handler will take: contact step, close when
            // answered, open the reply when waiting, copy when not yet copied, otherwise confirm
            // sending.
            SaveButton.Text = !contactReady ? "下一步"
                : answered ? "下一步"
                : waiting ? (session.Communication.Progress(order, ActiveBatch()!.Id).Received ? "核对已收到的回复" : "对方回复了")
                : copied ? "我已经发给对方"
                : card.Role == MessageRole.Supplier ? "复制询价内容" : "复制询问内容";
        }

        // This second Click handler runs after the clipboard handler and moves the caption to the
        // "sent" confirmation.
        copyButton.Click += (_, _) => { copied = true; Show(); };
        unknown.LinkClicked += (_, _) =>
        {
            try
            {
                string role = who.SelectedIndex switch
                {
                    0 => "customer",
                    1 => "supplier",
                    2 => "forwarder",
                    3 => "official",
                    _ => "other"
                };
                session.Orders.MarkUnknown(order, "needs", card.Field, card.Title, InformationStatus.UNKNOWN, role,
                    session.Orders.Nodes(order)[latest.SelectedIndex].Definition.NodeId, card.Blocking, true);
                unknownSaved = true;
                // After the unknown is stored, every control in column 1 of the Fields layout is
                // hidden so nothing can be edited further.
                foreach (Control c in Fields.Controls.Cast<Control>().Where(c => Fields.GetColumn(c) == 1).ToArray())
                    SetFieldVisible(c, false);
                ErrorLabel.Text = card.Blocking ? "已记住这件事；继续当前关键任务前仍需确认。" : "✓ 没关系，可以先继续。";
                SaveButton.Text = "下一步";
            }
            catch (Exception ex)
            {
                ErrorLabel.Text = ex.Message;
            }
        };
        // Changing the node clears copied, so the question must be copied again; changing the role
        // does not.
        latest.SelectedIndexChanged += (_, _) => { copied = false; Show(); };
        who.SelectedIndexChanged += (_, _) => Show();
        all.CheckedChanged += (_, _) => Show();
        Show();
        // The steps below decide themselves when the dialog closes, so the base save never does.
        ContinueWithoutClosing = () => true;
        SaveButton.Click += (_, _) =>
        {
            try
            {
                // These checks run in a fixed order. A stored unknown or a finished answer closes
                // the dialog with OK after recordKnown. A missing contact blocks progress. An
                // active batch opens the reply form, then the view refreshes.
                if (unknownSaved)
                {
                    recordKnown?.Invoke();
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                if (!contactReady)
                {
                    if (string.IsNullOrWhiteSpace(contact.Text)) throw new ArgumentException("请先填写这次要询问的公司或联系人。");
                    contactReady = true;
                    Show();
                    return;
                }
                if (Answered())
                {
                    recordKnown?.Invoke();
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                if (Waiting())
                {
                    using GuidedReplyForm form = new(session, order, (MessageRole)who.SelectedIndex, contact.Text, ActiveBatch()!.Id);
                    WorkspaceAdapter.ShowWorkspace(form, this);
                    Show();
                    return;
                }
                // The first click with a question copies it; only the following click records it
                // as sent.
                if (!copied)
                {
                    if (string.IsNullOrWhiteSpace(question.Text)) throw new ArgumentException("请填写询问内容。");
                    System.Windows.Forms.Clipboard.SetText(question.Text);
                    copied = true;
                    Show();
                    ErrorLabel.Text = "✓ 已复制，可以粘贴给对方。实际发送后再记录已发送。";
                    return;
                }
                // Resetting copied after recording means a new question text has to be copied
                // again before it can be recorded.
                recordWaiting();
                copied = false;
                Show();
            }
            catch (Exception ex)
            {
                // Any failure, including the validation messages thrown above, is shown here and
                // the dialog stays open.
                ErrorLabel.Text = $"→ 不能保存这项询问：{ex.Message}";
            }
        };
    }
    /// <summary>
    /// Adds a read-only drop-down under the label and selects its first option when there is one.
    /// </summary>
    ComboBox Combo(string label, params string[] options)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        box.Items.AddRange(options);
        if (options.Length > 0) box.SelectedIndex = 0;
        Field(label, box);
        return box;
    }
    /// <summary>
    /// The label is passed to Input twice, as both of its first two arguments.
    /// </summary>
    TextBox Text(string label, string value, bool multiline = false) => Input(label, label, value, multiline);
    /// <summary>
    /// Adds an uncaptioned label row whose text Show later updates.
    /// </summary>
    Label Label(string text)
    {
        var label = new Label { Text = text, AutoSize = true };
        Field("", label);
        return label;
    }
}

/// <summary>Sizes shared by the floating guided dialogs.</summary>
static class LayoutMetrics
{
    /// <summary>
    /// Passed to the base constructor as the width and height of the resolution dialog.
    /// </summary>
    public static readonly Size FloatingFormSize = new(760, 620);
}
