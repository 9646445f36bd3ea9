/*
 * Builds a Windows Forms dialog for recording one matching field of an order item, either as the
 * customer requirement or, when a supplier proposal is passed, as that supplier's condition. The
 * field list is the built-in definitions narrowed and extended by the session's matching rules.
 * Choosing a field refills the value, unit, recorded sources and a customer-versus-supplier
 * comparison from the session. On completion the dialog either confirms that the supplier's
 * wording means the same as the customer's, or merges one manual evidence entry into a copy of the
 * field dictionary and saves it as the requirement or the offer. A small lookup turns the English
 * caption keys passed to Add into Chinese.
 */
using System.Globalization;
using System.Windows.Forms;
using TradeAssistant.Core;

namespace TradeAssistant.Desktop;

/// <summary>Guides one requirement without making the user memorize internal names.</summary>
public sealed class GuidedMatchFieldForm : EditorForm
{
    /// <summary>
    /// Passing an offer switches the dialog from editing the item's requirement to checking that
    /// proposal. This changes the title, the data shown as known answers, the comparison text, the
    /// extra "same meaning" row and which save call runs. `field` only preselects a field; an
    /// unknown id falls back as ResolveMatchField describes.
    /// </summary>
    public GuidedMatchFieldForm(AppSession s, string order, string item, SupplyProposal? offer = null, string? field = null)
        : base(offer is null ? "补充要求" : "核对供应方条件", 820, 470)
    {
        // The array order is the picker order. Filtering keeps this order, and any rule-only
        // fields are appended after it.
        var definitions = new[]
        {
            new MatchField("Quantity","全额筹备量","订购量","记录客户实际确定的数量。",0.05m,true,RequirementBasis.Exact),
            new MatchField("Spec","型号/规格/版本","型号或规格要求","只填确认过的资料，不凭习惯补齐。",null,true,RequirementBasis.Exact),
            new MatchField("DesignLife","设计寿命","产品寿命要求","记录客户要求或仅作记录的推荐依据。",0.05m),
            new MatchField("LocalSupport","当地文件支持","合同或清关要求","填写客户要求的支持。",0.05m,true,RequirementBasis.Exact,0.05m),
            new MatchField("Certification","检测/认证","质量要求","填具体名称，不只写“需要”。",null,true,RequirementBasis.Exact),
            new MatchField("HsCode","HS Code","关务分类要求","未经核对不要填写，填入后会显示为已确认。",null,true,RequirementBasis.Exact),
            new MatchField("Packaging","包装","入场包装要求","描述箱/托盘/防护/标签等客户要求。"),
            new MatchField("Shipping","运输","物流要求","说明发货与交付条件。"),
            new MatchField("Payment","付款/尾款","付款要求","笔数和比例以原件为准。",0.05m,true,RequirementBasis.Exact,0.05m),
            new MatchField("Origin","产地","产地要求","无法确定就不要猜。"),
            new MatchField("OtherConditions","其他办法条件","其他办法条件","记录其他方案要求的材料、费用、流程或截止规则。"),
            new MatchField("Labeling","标签/标识","标签要求","填写标签或唯一标识要求。"),
            new MatchField("PackingList","随箱单/清单","交付清单要求","填写货品清单或数量标识要求。"),
            new MatchField("Customs","清关资料","清关要求","填写所需关务资料。"),
            new MatchField("SafetyCare","注意事项","安装或安全要求","填写安装、储存、安全提醒。"),
            new MatchField("Contact","联系人/渠道","联系要求","填写对方指定的联系人或联系方式。")
        };
        // Only ids the core matching rules know can be saved; the item's rule fields missing here are added.
        var rules = s.Matching.Fields(order, item); definitions = [.. definitions.Where(d => rules.Any(r => r.Id == d.Id)), .. rules.Where(r => !definitions.Any(d => d.Id == r.Id)).Select(r => new MatchField(r.Id, r.Chinese, r.Chinese, ""))];
        var infoCombo = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
        infoCombo.Items.AddRange(definitions.Select(f => f.Chinese).ToArray());
        // The picker index is set before any refresh handler is attached, so this does not trigger
        // RefreshQuadruplet. The explicit call near the end does the first fill.
        var selected = ResolveMatchField(s, order, item, field, definitions)?.Id;
        if (selected is not null) infoCombo.SelectedIndex = Array.FindIndex(definitions, f => f.Id == selected);
        var prior = new Label { Text = "已记录来源：", AutoSize = false, Height = 25 };
        var fact = new TextBox();
        var unit = new TextBox();
        var confirmed = new CheckBox { Text = "这些内容已经过核对" };
        var comparison = new Label { AutoSize = false, Height = 45 };
        var quantityUnit = new BusinessUnitChoice(s, "quantityUnit", "");
        bool syncingUnit = false;
        // Reloads the recorded sources, the editable value and unit, and the comparison for the
        // selected field. The value and unit are prefilled only when exactly one distinct
        // value|unit pair exists. With two differing answers the boxes are cleared, so the user
        // must choose rather than inherit one silently.
        void RefreshQuadruplet()
        {
            string current = definitions[infoCombo.SelectedIndex].Id;
            var known = offer?.Fields ?? s.Matching.Current(order, item)?.Fields;
            prior.Text = string.Join("；", ((known != null ? known.GetValueOrDefault(current) : null) ?? [])
                .Select(e => (e.Confirmed ? "✓ " : "⚠ ") + e.Value + " " + e.Unit + "（" + e.Source + "）"));
            if (prior.Text.Length == 0) prior.Text = "暂无已记录来源。";
            var knownAnswers = (known != null ? known.GetValueOrDefault(current) : null) ?? [];
            var priorCandidates = knownAnswers.DistinctBy(e => e.Value + "|" + e.Unit).ToArray();
            // In offer mode, when the supplier has nothing recorded for this field, session
            // suggestions are offered instead. The label marks such a single suggestion as
            // material to check, not a supplier confirmation.
            if (priorCandidates.Length == 0 && offer is not null)
            {
                priorCandidates = s.Matching.Suggestions(order, item, offer.SupplierId, current).DistinctBy(e => e.Value + "|" + e.Unit).ToArray();
                if (priorCandidates.Length == 1) prior.Text = "⚠ 已有资料供核对，不代表厂家已确认：" + priorCandidates[0].Value + "；" + priorCandidates[0].Source;
            }
            fact.Text = priorCandidates.Length == 1 ? priorCandidates[0].Value : "";
            unit.Text = priorCandidates.Length == 1 ? priorCandidates[0].Unit : "";
            // With no candidates at all, Quantity falls back to the order line itself. The
            // quantity is formatted with the invariant culture, so 1.5 stays "1.5" whatever the UI
            // locale.
            if (priorCandidates.Length == 0 && current == "Quantity")
            {
                var orderItem = s.Orders.Get(order).Items.Single(x => x.Id == item);
                fact.Text = orderItem.Quantity?.ToString(CultureInfo.InvariantCulture) ?? "";
                unit.Text = orderItem.Unit;
            }
            // Reset on every field switch so a tick given for one field never carries over to
            // another.
            confirmed.Checked = false;
            var need = s.Matching.Current(order, item)?.Fields.GetValueOrDefault(current) ?? [];
            var have = priorCandidates;
            // Customer needs always come from the current requirement, while the supplier side is
            // the candidate list above. In offer mode that list may therefore be a suggestion
            // rather than a recorded supplier answer.
            comparison.Text = offer is null
                ? "核对客户实际提出的要求；我方或厂家推荐不能冒充客户确认。"
                : "客户要求：" + (need.Length == 0 ? "尚未说明" : string.Join(" / ", need.Select(e => e.Value + " " + e.Unit))) +
                  "\n厂家提供：" + (have.Length == 0 ? "尚未说明" : string.Join(" / ", have.Select(e => e.Value + " " + e.Unit))) +
                  "\n有差异请分别核对，不会自动选择一方。";
        }
        var same = new CheckBox { Text = "厂家的内容和客户要求含义一致", Checked = false };
        var method = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
        method.Items.AddRange(new object[] { "供应方填写", "供应方复制原文", "客户补充说明", "其他确认依据" });
        // Defaults to the third option, the customer-supplement method.
        method.SelectedIndex = 2;
        var source = new TextBox { PlaceholderText = "操作依据" };
        // This handler is attached before the quantity-unit one, and multicast handlers run in
        // attach order. The value and unit therefore refresh first, and RefreshQuantityUnit then
        // selects the unit code from the new text.
        infoCombo.SelectedIndexChanged += (_, _) => RefreshQuadruplet();
        // For Quantity, the free-text unit box is hidden and the unit chooser is shown and synced
        // to the unit text. syncingUnit stops that programmatic selection from writing the
        // chooser's code back into the unit box.
        void RefreshQuantityUnit()
        {
            bool quantity = definitions[infoCombo.SelectedIndex].Id == "Quantity";
            SetFieldVisible(quantityUnit, quantity);
            SetFieldVisible(unit, !quantity);
            if (quantity)
            {
                SetFieldVisible(unit, false);
                syncingUnit = true;
                quantityUnit.SelectCode(unit.Text);
                syncingUnit = false;
            }
        }
        quantityUnit.SelectedIndexChanged += (_, _) => { if (!syncingUnit) unit.Text = quantityUnit.Code; };
        infoCombo.SelectedIndexChanged += (_, _) => RefreshQuantityUnit();
        // The constructor's own initial refresh does not set this visibility, so it is applied
        // once the form is shown.
        Shown += (_, _) => RefreshQuantityUnit();
        Add(I18n.Text("Information"), infoCombo); Add("确认方式", method); Add("确认依据", source);
        Add(I18n.Text("Original desensitized value"), fact); Add(I18n.Text("Unit"), unit); Add("数量单位", quantityUnit); Add("已核对", confirmed); Add("与来源对比", comparison); Add("已有来源", prior);
        // The context row exists only when a field was resolved at start. fieldName is captured
        // once, so the label keeps that field's caption even if the picker changes later. The
        // label text is first set when the final refresh changes the value or unit text.
        if (selected is not null)
        {
            var context = new Label { AutoSize = false, Height = 25 };
            var product = s.Orders.Get(order).Items.Single(x => x.Id == item);
            string fieldName = definitions[infoCombo.SelectedIndex].Chinese;
            void RefreshContext() => context.Text = product.Name + " · " + fieldName + "：" + fact.Text + " " + unit.Text;
            fact.TextChanged += (_, _) => RefreshContext();
            unit.TextChanged += (_, _) => RefreshContext();
            Add("当前内容", context);
        }
        if (offer is not null) Add("确认一致性", same);
        RefreshQuadruplet();
        // Runs when the user finishes. An ArgumentException thrown here carries the message shown
        // for a rejected entry.
        Complete(() =>
        {
            var existingRequirement = s.Matching.Current(order, item);
            // ToDictionary makes a new map, so replacing a field's array below leaves the
            // session's own dictionary unchanged until the save call.
            var existing = (offer?.Fields ?? existingRequirement?.Fields ?? s.Matching.ExistingCandidates(order, item))
                .ToDictionary(x => x.Key, x => x.Value);
            string current = definitions[infoCombo.SelectedIndex].Id;
            // "Same meaning" only attests the supplier's existing wording. If the boxes differ
            // from any recorded supplier answer, or none exists, it is refused. Nothing is saved
            // here and the offer's fields stay as they are.
            if (same.Checked && offer is not null)
            {
                var reviewedAnswers = offer.Fields.GetValueOrDefault(current) ?? [];
                if (reviewedAnswers.Length == 0 ||
                    reviewedAnswers.Any(e => e.Value != fact.Text || e.Unit != unit.Text))
                    throw new ArgumentException("本次修改了厂家内容，请先保存新条件并核对价格；文字一致性确认不能代替修改。");
                s.Matching.ConfirmSameMeaning(
                    order, offer.Id, offer.Version, current,
                    "逐项查看双方原文后确认含义一致；" + ManualEntrySource.Record(s, method.Text) + (source.Text.Length == 0 ? "" : "；" + source.Text),
                    confirmed.Checked, true);
                return;
            }
            // An empty Model value is accepted as a no-op instead of an error.
            if (string.IsNullOrWhiteSpace(fact.Text) && current == "Model") return;
            if (string.IsNullOrWhiteSpace(fact.Text))
                throw new ArgumentException("这项还没有内容，请返回原任务稍后确认。");
            var value = new RequirementEvidence(fact.Text, unit.Text,
                ManualEntrySource.Record(s, method.Text) + (source.Text.Length == 0 ? "" : "；" + source.Text),
                RequirementSourceKind.Manual, confirmed.Checked, null, null);
            var answers = existing.GetValueOrDefault(current) ?? [];
            string[] sourceIds = answers.Select(e => e.MessageId)
                .Where(id => id != null).Distinct().ToArray();
            // A source message is linked only when the existing answers point to exactly one
            // message. Its contact, id and time are appended to the source text.
            if (sourceIds.Length == 1)
            {
                var message = s.SmartAssist.Message(sourceIds[0]);
                value = value with { MessageId = message.Id, Source = value.Source + "；厂家回复：" + message.Contact + "；消息：" + message.Id + "；原记录时间：" + message.Utc };
            }
            // Example: existing answers are 10 箱 (confirmed) and 12 箱. Entering 10 箱 unchecked
            // throws. Entering 12 箱 checked replaces 12 箱 and gives [10 箱 confirmed, 12 箱 new].
            if (!value.Confirmed && answers.Any(e => e.Confirmed && e.Value == value.Value && e.Unit == value.Unit))
                throw new ArgumentException("这项内容已有确认依据。不能将已确认资料降为待确认；如对原依据有疑问，请记录新的差异来源。");
            existing[current] = [.. answers.Where(e => e.Value != value.Value || e.Unit != value.Unit), value];
            if (offer is null)
                s.Matching.SaveRequirement(order, item, existing, ManualEntrySource.Record(s, method.Text), existingRequirement?.Id);
            else
                s.Matching.SaveOffer(offer with { Fields = existing, PriceId = null }, offer.Version);
        });
    }
    /// <summary>The field the caller named, else the first one the item's requirement has no confirmed answer for, else the first.</summary>
    static MatchField? ResolveMatchField(AppSession s, string order, string item, string? field, MatchField[] definitions) =>
        definitions.FirstOrDefault(f => string.Equals(f.Id, field, StringComparison.OrdinalIgnoreCase))
        ?? definitions.FirstOrDefault(f => !((s.Matching.Current(order, item)?.Fields.GetValueOrDefault(f.Id)) ?? []).Any(e => e.Confirmed))
        ?? definitions.FirstOrDefault();
    /// <summary>
    /// Id keys the evidence dictionaries and Chinese is the caption in the picker and context row.
    /// Fields added from rules reuse Chinese for Requirement and get an empty Hint, with Open basis
    /// and no tolerance.
    /// </summary>
    sealed record MatchField(string Id, string Chinese, string Requirement, string Hint, decimal? Tolerance = null, bool Required = false, RequirementBasis Basis = RequirementBasis.Open, decimal? Allowance = null);
    enum RequirementBasis { Open, Exact }
}

/// <summary>Chinese captions for the few English caption keys the guided forms use.</summary>
static class I18n
{
    /// <summary>
    /// Keys without a mapping are returned unchanged and shown as their own caption.
    /// </summary>
    public static string Text(string key) => key switch { "Information" => "信息项", "Original desensitized value" => "内容（原文，已脱敏）", "Unit" => "单位", _ => key };
}
