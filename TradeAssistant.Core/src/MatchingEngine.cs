/*
 * Compares a customer requirement snapshot with a supplier proposal field by field and returns a
 * RequirementMatch of status rows. Evidence values are normalized before comparison so that width,
 * case and trailing-zero variants count as the same value. Compare walks the field definitions in
 * order and picks a first status from evidence counts and confirmation flags. The quantity-unit,
 * field-meaning, proposed-quotation and price-evidence rules can then override that status, in
 * that order. After the loop it adds MOQ and stale-price rows and selects the first open issue.
 */
using System.Globalization;
using System.Text;

namespace TradeAssistant.Core;

public sealed record MatchField(string Id, string Chinese, RequirementClass Class, SpecStage Due, string[] Impacts, string? DependencyField = null);
public sealed record RequirementEvidence(string Value, string Unit, string Source, RequirementSourceKind Kind, bool Confirmed = false, string? MessageId = null, string? AttachmentId = null);

public static class MatchingEngine
{
    /// <summary>
    /// The default arm covers Difference and any other unlisted status.
    /// </summary>
    public static string Label(MatchStatus s) => s switch { MatchStatus.Equal => "✓ 一致", MatchStatus.Proposed => "🟡 厂家方案，待客户确认", MatchStatus.Conflict => "🔴 明确冲突", MatchStatus.NotApplicable => "○ 可选/不适用", _ => "⚠ 差异待确认" };
    /// <summary>
    /// Builds the comparison key "value|UNIT". Example for a Quantity value "１２.50" with unit "
    /// pcs": FormKC gives "12.50", the parse gives 12.50, G29 drops the trailing zero, and the
    /// result is "12.5|PCS". Signs and thousands separators fail the parse, so such values are only
    /// uppercased. Model values keep their case.
    /// </summary>
    static string Normalize(RequirementEvidence e, bool numeric, bool model = false)
    {
        var v = e.Value.Normalize(NormalizationForm.FormKC).Trim();
        if (numeric && decimal.TryParse(v, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var d)) v = d.ToString("G29", CultureInfo.InvariantCulture);
        else if (!model) v = v.ToUpperInvariant();
        return v + "|" + e.Unit.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// The key does not depend on order or duplicates, because values are normalized, de-duplicated
    /// and sorted ordinally. Null input yields an empty string.
    /// </summary>
    internal static string ConditionKey(string field, RequirementEvidence[] values)
    {
        var numeric = field == "Quantity";
        var model = field == "Model";
        return string.Join("\n", (values ?? []).Select(e => Normalize(e, numeric, model)).Distinct().OrderBy(x => x, StringComparer.Ordinal));
    }

    /// <summary>
    /// Builds the display text. Distinct works on the raw text, so "10 pcs" and "10.0 PCS" are both
    /// listed.
    /// </summary>
    static string Value(RequirementEvidence[] values) 
        => string.Join(" / ", values.Select(v => v.Value + (v.Unit.Length > 0 ? " " + v.Unit : "")).Distinct());
    /// <summary>
    /// Throws if the two sides belong to different orders or items, so one product's proposal is
    /// never compared with another's requirement.
    /// </summary>
    public static RequirementMatch Compare(RequirementSnapshot requirement, SupplyProposal proposal, MatchField[] definitions, SpecStage stage, bool stale = false, bool proposedQuotation = false)
    {
        if (requirement.OrderId != proposal.OrderId || requirement.ItemId != proposal.ItemId)
            throw new ArgumentException("厂家方案与客户需求不属于同一业务产品。");

        var rows = new List<MatchRow>();
        foreach (var f in definitions)
        {
            var reqs = requirement.Fields.GetValueOrDefault(f.Id) ?? [];
            var props = proposal.Fields.GetValueOrDefault(f.Id) ?? [];
            // The reviewed material pair is used only when both sides have no Material evidence of
            // their own.
            if (f.Id == "Material" && reqs.Length == 0 && props.Length == 0 && SpecificationMaterialRules.Reviewed(requirement, proposal) is { } reviewedMaterial)
                (reqs, props) = reviewedMaterial;
            MatchStatus status = MatchStatus.Difference;
            var expl = "信息待确认";
            // By default, a field blocks only when it must be determined and the stage has reached
            // its due stage.
            var blocking = f.Class == RequirementClass.MustDetermine && stage >= f.Due;
            // Two or more distinct normalized values on either side make a Conflict that always
            // blocks. This branch is checked first in the chain, although the later rules can
            // still override it.
            if (reqs.Select(e => Normalize(e, f.Id == "Quantity", f.Id == "Model")).Distinct().Count() > 1 ||
                props.Select(e => Normalize(e, f.Id == "Quantity", f.Id == "Model")).Distinct().Count() > 1)
            { status = MatchStatus.Conflict; expl = "同一字段有多个来源值，必须核对来源，不自动选择。"; blocking = true; }
            else if (reqs.Length == 0 && props.Length == 0 && f.Class == RequirementClass.Optional) { status = MatchStatus.NotApplicable; expl = "可选事项，尚未指定。"; blocking = false; }
            else if (reqs.Length == 0)
            {
                // A standard proposal counts as Proposed only if the supplier lists the field as
                // included and every supplier value is confirmed. Color can qualify instead
                // through non-blank same-price evidence.
                if (props.Length > 0 && f.Class == RequirementClass.StandardProposal && proposal.StandardIncludedFields.Contains(f.Id) && props.All(x => x.Confirmed))
                { status = MatchStatus.Proposed; expl = "厂家有来源的标准方案/同价依据，可暂用于报价，仍需客户决定。"; blocking = stage >= f.Due; }
                else if (props.Length > 0 && f.Id == "Color" && props.All(x => x.Confirmed) &&
                         proposal.SamePriceEvidence.TryGetValue(f.Id, out var colorBasis) && !string.IsNullOrWhiteSpace(colorBasis))
                { status = MatchStatus.Proposed; expl = "厂家有来源的标准方案/同价依据，可暂用于报价，仍需客户决定。"; blocking = stage >= f.Due; }
                else { status = MatchStatus.Difference; expl = f.Class == RequirementClass.MustDetermine ? "客户没提不等于不重要，请确认影响产品或价格的条件。" : "厂家提出候选，尚未经客户确认。"; }
            }
            else if (props.Length == 0) { expl = "客户有要求，厂家尚未说明是否能提供。"; blocking = f.Class != RequirementClass.Optional && stage >= f.Due; }
            else if (Normalize(reqs[0], f.Id == "Quantity", f.Id == "Model") == Normalize(props[0], f.Id == "Quantity", f.Id == "Model"))
            { status = reqs.All(x => x.Confirmed) && props.All(x => x.Confirmed) ? MatchStatus.Equal : MatchStatus.Difference; expl = status == MatchStatus.Equal ? "双方有确认依据且字段一致。" : "文字相同，但来源尚未确认。"; blocking = status != MatchStatus.Equal && stage >= f.Due; }
            else { status = reqs.All(x => x.Confirmed) && props.All(x => x.Confirmed) ? MatchStatus.Conflict : MatchStatus.Difference; expl = "客户要求与厂家方案不同；不得直接用替代方案覆盖原需求。"; blocking = stage >= f.Due || f.Class == RequirementClass.MustDetermine; }

            // For quantities, the unit-aware comparison replaces the explanation and, depending on
            // the result, the status.
            if (f.Id == "Quantity" && QuantityUnitRules.Applies(requirement, proposal))
            {
                var qc = QuantityUnitRules.Compare(reqs, props, proposal.QuantityUnits!);
                expl = qc.Explanation;
                if (qc.Equal is true)
                {
                    status = reqs.All(e => e.Confirmed) && props.All(e => e.Confirmed) ? MatchStatus.Equal : MatchStatus.Difference;
                    blocking = status != MatchStatus.Equal && stage >= f.Due;
                    if (status == MatchStatus.Difference)
                        expl += " 数量/价格适用条件仍未确认。";
                    // A proposed quantity in a fresh quotation before the quote stage is
                    // downgraded to a non-blocking Proposed row.
                    if (proposedQuotation && proposal.QuantityUnits!.ProposedQuantity && stage == SpecStage.BeforeQuote && !stale)
                    {
                        status = MatchStatus.Proposed;
                        blocking = false;
                        expl += " 本版仅按此数量提出报价，成交前仍须确认。";
                    }
                }
                else
                {
                    // An undetermined comparison (Equal is null) becomes Difference rather than
                    // Conflict. Either way the row blocks.
                    status = qc.Equal is false && reqs.All(e => e.Confirmed) && props.All(e => e.Confirmed)
                        ? MatchStatus.Conflict : MatchStatus.Difference;
                    blocking = true;
                }
            }
            // A user-confirmed meaning match overrides every earlier status, including Conflict.
            if (FieldMeaningRules.Applies(requirement, proposal, f.Id))
            { status = MatchStatus.Equal; expl = "用户已逐项核对双方表述含义一致；原文及核对依据保留。"; blocking = false; }

            // The quotation exception needs exactly one confirmed supplier value. The customer
            // side must be empty, or hold only unconfirmed order-mapping values that normalize to
            // the supplier value.
            if (proposedQuotation && stage == SpecStage.BeforeQuote && !stale && status != MatchStatus.Conflict &&
                props.Length == 1 && props[0].Confirmed &&
                (reqs.Length == 0 || reqs.All(e => !e.Confirmed && e.Kind == RequirementSourceKind.OrderMapping && Normalize(e, f.Id == "Quantity", f.Id == "Model") == Normalize(props[0], f.Id == "Quantity", f.Id == "Model"))))
            {
                status = MatchStatus.Proposed;
                expl = "本次按厂家已核实条件提出报价，仍待客户决定；不是客户已接受。";
                blocking = false;
            }

            // Runs last so that price-affecting options block again, even after earlier steps
            // cleared blocking.
            if (status is not (MatchStatus.Equal or MatchStatus.NotApplicable) &&
                proposal.DifferentPriceEvidence?.ContainsKey(f.Id) == true && stage >= SpecStage.BeforeQuote)
            {
                blocking = true;
                expl += " 厂家已说明该选项影响价格，请先确定当前适用选项。";
            }

            // The question for the supplier embeds both display values.
            rows.Add(new MatchRow(f.Id, f.Chinese, status, Value(reqs), Value(props), blocking, f.Due, f.Impacts, expl, $"请确认{f.Chinese}：客户要求【{Value(reqs)}】，厂家方案【{Value(props)}】。是否能按客户要求提供？如果不能，请说明差异与价格/交期影响。"));
        }
        if (proposal.Moq is { } moq)
        {
            var quantity = requirement.Fields.GetValueOrDefault("Quantity") ?? [];
            if (QuantityUnitRules.Applies(requirement, proposal) && quantity.Length == 1 &&
                proposal.QuantityUnits is { } quantityReview)
            {
                // The MOQ is wrapped as confirmed manual evidence so the quantity conversion logic
                // can be reused. If the MOQ unit differs from the supplier's original unit, an
                // identity map in the MOQ unit is used instead.
                var moqEvidence = new RequirementEvidence(moq.ToString(CultureInfo.InvariantCulture), proposal.MoqUnit, "MOQ", RequirementSourceKind.Manual, true);
                var supplierMap = quantityReview.Supplier.OriginalUnit == proposal.MoqUnit ? quantityReview.Supplier :
                    new QuantityUnitMap(proposal.MoqUnit, proposal.MoqUnit, 1m, UnitTrust.Confirmed, "已登记MOQ单位");
                var moqComparison = QuantityUnitRules.Compare(quantity, [moqEvidence], quantityReview with { Supplier = supplierMap });
                // Only identical or convertible correspondences replace the customer quantity with
                // the converted value and unit.
                if (moqComparison.Kind is QuantityCorrespondence.Identical or QuantityCorrespondence.Convertible
                    && moqComparison.CustomerQuantity is { } convertedQuantity)
                    quantity = [quantity[0] with { Value = convertedQuantity.ToString(CultureInfo.InvariantCulture), Unit = moqComparison.Unit }];
            }
            // A direct comparison needs one parseable quantity in the MOQ unit, ignoring case. For
            // example, 300 PCS against an MOQ of 500 PCS adds a Conflict row, while 600 PCS adds
            // no row.
            if (quantity.Length == 1 && decimal.TryParse(quantity[0].Value, NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var quantityValue) &&
                quantity[0].Unit.Equals(proposal.MoqUnit, StringComparison.OrdinalIgnoreCase))
            {
                if (quantityValue < moq) rows.Add(new MatchRow("MOQ", "最低起订量", MatchStatus.Conflict, quantityValue.ToString(), moq.ToString(), true, SpecStage.BeforeQuote, ["cost", "quote"], "客户数量低于厂家MOQ。", "请向厂家确认能否接受该数量及相应价格。"));
            }
            else rows.Add(new MatchRow("MOQ", "最低起订量", MatchStatus.Difference, Value(quantity), moq + " " + proposal.MoqUnit, true, SpecStage.BeforeQuote, ["cost", "quote"], "数量或单位不能直接比较，不猜换算。", "请确认数量与MOQ的共同单位。"));
        }
        // A stale match always gets a blocking conflict row, so old price conditions are never
        // reused silently.
        if (stale) rows.Add(new MatchRow("PriceConditions", "厂家价格条件", MatchStatus.Conflict, "当前需求", "旧报价条件", true, SpecStage.BeforeQuote, ["cost", "quote"], "NEEDS_RECHECK：需求或产品资料变化，旧价格不得静默沿用。", "请厂家按最新条件重新确认报价。"));
        // The primary issue puts blocking rows first, then conflicts. The stable sort keeps
        // definition order among ties. The field is null when every row is Equal or NotApplicable.
        return new RequirementMatch(requirement.Id, proposal.Id, proposal.Version, stage, rows.ToArray(), stale, rows.OrderByDescending(r => r.Blocking).ThenByDescending(r => r.Status == MatchStatus.Conflict).FirstOrDefault(r => r.Status is not (MatchStatus.Equal or MatchStatus.NotApplicable))?.Field, "MATCH-1.0");
    }
}
