/*
 * Keeps a versioned, append-only history of shipment batches for an order and moves each batch
 * through planning, booking, readiness, loading, departure, arrival and completion. Create writes
 * the first version directly, and later mutations go through Change. Change re-reads the latest
 * version inside a database write, checks the caller's expected version and applies a transition
 * lambda. It reruns capacity checks for unshipped, non-cancelled results and appends the new row
 * through Save. Capacity ties package rows back to the latest inspected cargo and the current
 * baseline, so all live batches together stay within ordered and qualified quantities. Read,
 * CheckDraft, Settlement, Balance and FlowBlock derive documents, checks and totals from the
 * latest versions without writing.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace TradeAssistant.Core;

/// <summary>
/// Shipment/loading aggregate. Inventory is authoritative; allocations are
/// cumulative and never require quantity reversals for corrections/delays.
/// </summary>
public sealed class ShipmentService(AppSession session) : IShipmentDocumentSource
{
    public const string Version = "SHIP-1.0";
    public const string LogisticsVersion = "LOG-1.0";

    /// <summary>
    /// Returns advisory text rather than throwing. It gives one warning when a planned date is
    /// later than the current baseline's delivery date, and one per non-void document whose
    /// QUOTE.VALIDITY value is earlier than a planned date.
    /// </summary>
    public string[] PlanWarnings(string id)
    {
        lock (session.Gate)
        {
            var s = Get(id);
            var warnings = new List<string>();
            var baseline = session.Baselines.Current(s.OrderId)?.Data;
            var delivery = baseline?.Terms.DeliveryDate;
            // Comparisons are strict, so a departure on the promised day passes and one a day
            // later warns. A missing baseline, delivery date or plan date skips the check.
            if (delivery is { } promised
                && ((s.Plan.DepartureDate is { } departure && departure > promised)
                    || (s.Plan.ArrivalDate is { } arrival && arrival > promised)))
                warnings.Add($"计划发运/到达晚于成交记录交期 {promised:yyyy-MM-dd}，请按合同交货条件核实影响；这不自动认定违约。");
            foreach (var quote in session.Documents.List(s.OrderId).Where(d => d.State != DocumentState.VOID))
            {
                var value = quote.Snapshot.Fields.GetValueOrDefault("QUOTE.VALIDITY");
                // DateOnly.TryParse uses the current culture, and values it cannot parse are
                // skipped without a warning.
                if (value is not null && DateOnly.TryParse(value, out var valid)
                    && ((s.Plan.DepartureDate is { } planned && planned > valid)
                        || (s.Plan.ArrivalDate is { } arrived && arrived > valid)))
                    warnings.Add($"{quote.Number} 记录有效期 {valid:yyyy-MM-dd} 早于当前运输计划，请核实时效；历史文件保持不变。");
            }
            return [.. warnings];
        }
    }

    /// <summary>
    /// Shared by Book (booking true) and by Plan and Delay (booking false). The booking flag adds
    /// the stricter completeness checks at the end.
    /// </summary>
    private void ValidatePlan(ShipmentPlan p, bool booking)
    {
        // Enum.IsDefined rejects numeric values cast into either enum that have no named member.
        if (!Enum.IsDefined(p.Mode) || !Enum.IsDefined(p.Sea))
            throw new ArgumentException("请选择运输方式。");
        // Container fields belong only to sea FCL. A non-sea plan must leave Sea at its default,
        // and any plan that is not sea FCL must have zero containers, an empty container type and
        // no weight limit.
        if ((p.Mode != TransportMode.Sea && p.Sea != default) ||
            ((p.Mode != TransportMode.Sea || p.Sea != SeaMode.FCL) && (p.ContainerCount != 0 || p.ContainerType.Length > 0 || p.WeightLimitKg is not null)))
            throw new ArgumentException("非海运整柜不能填写柜型、柜量和柜重限制。");
        // The pattern matches only a present limit of zero or less; a null limit means no limit
        // and passes.
        if (p.ContainerCount < 0 || p.WeightLimitKg is <= 0m)
            throw new ArgumentException("柜量及重量限制无效。");
        // Same-day arrival is accepted, and the check is skipped when either date is missing.
        if (p.DepartureDate is { } d && p.ArrivalDate is { } a && a < d) throw new ArgumentException("预计到达不能早于计划发运。");
        // Attachments are checked on every call: duplicates are rejected and each id goes through
        // ReadAttachment.
        Evidence(p.BookingAttachments);
        // A booking needs a booking number, provider, origin, destination, both dates and at least
        // one attachment.
        if (booking && (string.IsNullOrWhiteSpace(p.BookingNumber) || string.IsNullOrWhiteSpace(p.Provider) || string.IsNullOrWhiteSpace(p.Origin) || string.IsNullOrWhiteSpace(p.Destination) || p.DepartureDate is null || p.ArrivalDate is null || p.BookingAttachments.Length == 0))
            throw new ArgumentException("请填写订舱/运输确认编号、承运方、起讫地点、实际资料中的计划日期及附件。");
        // For sea FCL the booking must also carry a container type and at least one container.
        if (booking && p.Mode == TransportMode.Sea && p.Sea == SeaMode.FCL && (p.ContainerCount < 1 || string.IsNullOrWhiteSpace(p.ContainerType)))
            throw new ArgumentException("海运整柜请填写货代确认的柜型和柜量。");
    }

    /// <summary>Re-check the latest baseline at every downstream document entry.</summary>
    private void Gate(ShipmentRecord s)
    {
        // Runs at every downstream transition (Book, Ready, Load, Depart) against the order's
        // current baseline.
        var baseline = session.Baselines.Current(s.OrderId)?.Data;
        // Comparing ids means a batch bound to an older baseline cannot move on until Plan or
        // ReconcileBaseline rebinds it.
        if (baseline?.Id != s.BaselineId)
            throw new InvalidOperationException("本批引用旧成交条件，请重新核对计划。");
        var blocked = session.Orders.Todos(s.OrderId).FirstOrDefault(t => t.Blocking &&
            t.Status is not (TodoStatus.Complete or TodoStatus.Cancelled) &&
            (t.LatestNode == "shipping_ready" || t.UseNode == "shipping_ready"));
        if (blocked is not null) throw new InvalidOperationException("发运前置事项尚未完成：" + blocked.Title);
        // Non-sea transport under one of the listed terms needs TradeModeConfirmed plus a reason.
        // The null-forgiving baseline relies on the id match above having found a current
        // baseline.
        if (s.Plan.Mode != TransportMode.Sea && new[] { "FOB", "CFR", "CIF", "FAS" }.Contains(baseline!.Terms.TradeTerm) &&
            (!s.Plan.TradeModeConfirmed || string.IsNullOrWhiteSpace(s.Plan.TradeModeReason)))
            throw new InvalidOperationException("运输方式与贸易术语存在基础适用性差异，请向专业人员确认并记录依据，不会自动修改合同。");
    }

    /// <summary>Persist the forwarder/carrier booking or transport confirmation.</summary>
    public ShipmentRecord Book(string id, int version, ShipmentPlan plan, string reason)
    {
        lock (session.Gate)
        {
            session.Orders.RefreshGuidance(Get(id).OrderId);
            return Change(id, version, reason, s =>
            {
                // Once an actual load is recorded, booking data is frozen; Delay is the only way
                // to move dates afterwards.
                if (s.Actual is not null) throw new InvalidOperationException("已装货批次不能重新订舱。");
                ValidatePlan(plan, true);
                // Gate checks the candidate version, so the new plan's mode and trade-mode
                // confirmation are what get validated.
                var next = s with { Plan = plan, Status = ShipmentStatus.Booked };
                Gate(next);
                return next;
            });
        }
    }

    /// <summary>
    /// Only a Booked batch can become Ready. The readiness, product spec and baseline checks all
    /// run first, and any of them throwing leaves no new version.
    /// </summary>
    public ShipmentRecord Ready(string id, int version, string reason) => Change(id, version, reason, s =>
    {
        if (s.Status != ShipmentStatus.Booked) throw new InvalidOperationException("请先确认订舱/运输安排。");
        session.Readiness.CheckReady(s.OrderId, "shipping_ready");
        session.ProductSpecs.EnsureReady(s.OrderId, SpecStage.BeforeShipping, null);
        Gate(s);
        return s with { Status = ShipmentStatus.Ready };
    });

    /// <summary>Confirm exact actual cargo. Producer selected before shipping remains historical documentation only.</summary>
    public ShipmentRecord Load(string id, int version, ShipmentActual actual, string consignee, string address,
        Dictionary<string, string> origins, string reason)
    {
        lock (session.Gate)
        {
            session.Orders.RefreshGuidance(Get(id).OrderId);
            return Change(id, version, reason, s =>
        {
            // Load is allowed from Ready, or from Delayed when the last non-delayed version in
            // history was Ready or Loaded, and never after departure. For example, Ready, Delayed,
            // Load passes, but Booked, Delayed, Load fails because the last non-delayed status is
            // Booked.
            if (s.Status is not (ShipmentStatus.Ready or ShipmentStatus.Delayed) || Shipped(s) ||
                s.Status == ShipmentStatus.Delayed && History(s.Id).LastOrDefault(h => h.Status != ShipmentStatus.Delayed)?.Status
                    is not (ShipmentStatus.Ready or ShipmentStatus.Loaded))
                throw new InvalidOperationException("请先完成发运准备；已发运的实际装货不能覆盖。");
            Gate(s);
            // A default LoadedDate counts as missing, as do blank place, consignee or address.
            if (actual.LoadedDate == default || string.IsNullOrWhiteSpace(actual.LoadingPlace) ||
                string.IsNullOrWhiteSpace(consignee) || string.IsNullOrWhiteSpace(address))
                throw new ArgumentException("请填写实际装货日期、地点、收货人及地址。");
            // Pure loading continues the approved plan; goods substitution belongs in
            // a controlled change/inspection flow instead of this shipping action.
            var ordered = Totals(s.Packing);var loaded = Totals(actual.Packing);
            // Plan and actual packing are compared as serialized JSON, so any difference in that
            // form requires a DifferenceReason.
            if (OrderService.Json(s.Packing) != OrderService.Json(actual.Packing) && string.IsNullOrWhiteSpace(actual.DifferenceReason))
                throw new ArgumentException("计划与实际包装有差异，请记录少发、分批或数据更正原因。");
            // Per product, the loaded quantity may be short of the plan but never above it. A
            // product absent from the plan counts as zero planned, so any positive quantity of it
            // fails.
            foreach (var q in loaded.Quantities)
                if (q.Value > ordered.Quantities.GetValueOrDefault(q.Key))
                    throw new ArgumentException("实际数量超过本批计划，请先更正分配计划。");
            // Containers and seals are allowed only for sea FCL.
            bool fcl = s.Plan.Mode == TransportMode.Sea && s.Plan.Sea == SeaMode.FCL;
            if (!fcl && (actual.Containers.Length > 0 || actual.Seals.Length > 0)) throw new ArgumentException("本运输方式不适用柜号/封条。");
            // For FCL there must be exactly the planned number of containers, one seal per
            // container, no duplicate containers or seals, and no blank seals. Each container
            // number must be four capitals followed by seven digits.
            if (fcl && (actual.Containers.Length != s.Plan.ContainerCount || actual.Seals.Length != actual.Containers.Length ||
                actual.Containers.Distinct().Count() != actual.Containers.Length || actual.Seals.Distinct().Count() != actual.Seals.Length ||
                actual.Containers.Any(n => !Regex.IsMatch(n, "^[A-Z]{4}[0-9]{7}$")) || actual.Seals.Any(string.IsNullOrWhiteSpace)))
                throw new ArgumentException("请按柜量填写不重复的柜号（4位大写字母和7位数字）及封条号。");
            // Container and seal numbers must also not appear on any other non-cancelled batch of
            // the same order that already has an actual load.
            if (List(s.OrderId).Where(x => x.Id != s.Id && x.Status != ShipmentStatus.Cancelled)
                .Any(x => x.Actual is not null && (x.Actual.Containers.Intersect(actual.Containers).Any() || x.Actual.Seals.Intersect(actual.Seals).Any())))
                throw new ArgumentException("柜号或封条已被其他批次使用，请核实。");
            // The limit is per container, so 3 containers at 20000 kg allow 60000 kg of gross
            // weight in total.
            if (fcl && s.Plan.WeightLimitKg is { } limit && loaded.GrossKg > limit * s.Plan.ContainerCount)
                throw new ArgumentException("本批总毛重超过记录的柜重限制。");
            // Origin entries may only name products that are actually loaded in this batch; loaded
            // products without an origin are allowed.
            if (origins.Keys.Any(k => !loaded.Quantities.ContainsKey(k)))
                throw new ArgumentException("原产地记录不属于本批产品。");
            Evidence(actual.Attachments);
            // Status becomes Loaded, and from now on Effective uses the actual packing for
            // capacity and balances.
            return s with { Actual = actual, Consignee = consignee, ConsigneeAddress = address, Origins = origins, Status = ShipmentStatus.Loaded };
        });
        }
    }

    public ShipmentRecord Depart(string id, int version, DateOnly date, string[] evidence, bool confirmed, string reason) => Change(id, version, reason, s =>
    {
        // Requires explicit confirmation, a Loaded or Delayed status, no earlier departure, a
        // recorded load, a date not before the loading date and at least one evidence id.
        if (!(confirmed && s.Status is ShipmentStatus.Loaded or ShipmentStatus.Delayed) || Shipped(s) || s.Actual is null ||
            date == default || date < s.Actual.LoadedDate || evidence.Length == 0)
            throw new ArgumentException("请明确确认已实际发运，填写不早于装货日的日期并附运输证据。");
        Gate(s);
        Evidence(evidence);
        // Setting DepartedDate is what Shipped tests. Afterwards Change skips capacity checks, and
        // Cancel, Load and another Depart are refused.
        return s with { DepartedDate = date, DepartureEvidence = evidence, Status = ShipmentStatus.Departed };
    });

    /// <summary>
    /// Allows only two moves: a shipped Departed or Delayed batch to Arrived, and Arrived to
    /// Completed. After Completed, Change refuses every edit.
    /// </summary>
    public ShipmentRecord Advance(string id, int version, ShipmentStatus status, string reason) => Change(id, version, reason, s =>
        s.Status is ShipmentStatus.Departed or ShipmentStatus.Delayed && Shipped(s) && status == ShipmentStatus.Arrived ||
            s.Status == ShipmentStatus.Arrived && status == ShipmentStatus.Completed
            ? s with { Status = status }
            : throw new ArgumentException("请按实际发运、到达、完成顺序确认。"));

    public ShipmentRecord Delay(string id, int version, ShipmentPlan plan, string reason) => Change(id, version, reason, s =>
    {
        // After a load, the five date fields of the old plan are copied into the new one before
        // comparing. If anything else still differs, the delay is refused, so only dates can move.
        if (s.Actual is not null && OrderService.Json(plan with
        {
            LoadingDate = s.Plan.LoadingDate, DocumentDeadline = s.Plan.DocumentDeadline,
            HandoverDeadline = s.Plan.HandoverDeadline, DepartureDate = s.Plan.DepartureDate, ArrivalDate = s.Plan.ArrivalDate
        }) != OrderService.Json(s.Plan))
            throw new InvalidOperationException("实际装货后延期只能调整计划日期，不能变更已确认的运输方式、柜型或承运安排。");
        // Validation skips the booking requirements, and the status becomes Delayed whatever
        // non-final status the batch had.
        ValidatePlan(plan, false);
        return s with { Plan = plan, Status = ShipmentStatus.Delayed };
    });

    /// <summary>
    /// Appends a quote when its id is non-blank and not already on this batch, it has a provider,
    /// the amount is not negative and the date is set. The validity must not be earlier than the
    /// quote date, and the currency must be in the pricing catalog; otherwise it throws.
    /// </summary>
    public ShipmentRecord AddQuote(string id, int version, LogisticsQuote quote, string reason) =>
        Change(id, version, reason, s => !string.IsNullOrWhiteSpace(quote.Id) &&
            !s.Quotes.Any(q => q.Id == quote.Id) && !string.IsNullOrWhiteSpace(quote.Provider) && quote.Amount >= 0 &&
            quote.Date != default && (quote.ValidUntil is null || quote.ValidUntil >= quote.Date) &&
            session.Pricing.Catalog().Currencies.Any(c => c.Code == quote.Currency)
            ? s with { Quotes = [.. s.Quotes, quote] }
            : throw new ArgumentException("物流报价编号、金额、币种、日期或服务方无效/重复。"));

    public ShipmentRecord ConfirmCost(string id, int version, LogisticsCost cost, string reason) => Change(id, version, reason, s =>
    {
        if (string.IsNullOrWhiteSpace(cost.Id) || string.IsNullOrWhiteSpace(cost.Provider) || cost.Amount < 0 || cost.Date == default ||
            !session.Pricing.Catalog().Currencies.Any(c => c.Code == cost.Currency))
            throw new ArgumentException("请确认实际物流费用的编号、提供方、金额、币种和日期。");
        // Cost ids must be unique across the order's other batches, but may repeat within this
        // batch.
        if (List(s.OrderId).Any(x => x.Id != s.Id && x.Costs.Any(c => c.Id == cost.Id)))
            throw new ArgumentException("费用编号已被其他批次登记，请勿重复计入。");
        // The target currency comes from the baseline the batch is bound to, not necessarily the
        // current one.
        var currency = session.Baselines.Get(s.BaselineId).Data.Terms.Currency;
        // A foreign-currency cost needs a positive rate from the cost currency to that baseline
        // currency, with a date and a source. Same-currency costs need no rate.
        if (cost.Currency != currency && (cost.Rate is null || cost.Rate.Rate <= 0 || cost.Rate.From != cost.Currency ||
            cost.Rate.To != currency || cost.Rate.Date == default || string.IsNullOrWhiteSpace(cost.Rate.Source)))
            throw new ArgumentException("不同币种必须保存有效的实际换算汇率、日期与来源。");
        // A repeated id replaces the earlier entry, and the replacement moves to the end of the
        // list.
        return s with
        {
            Costs = [.. s.Costs.Where(c => c.Id != cost.Id), cost]
        };
    });

    public ShipmentRecord RecordTransport(string id, int version, TransportDocument doc, string reason) => Change(id, version, reason, s =>
    {
        if (string.IsNullOrWhiteSpace(doc.Id) || string.IsNullOrWhiteSpace(doc.Kind) || string.IsNullOrWhiteSpace(doc.Status) || string.IsNullOrWhiteSpace(doc.Number))
            throw new ArgumentException("请填写运输单据类型、编号和状态。");
        // Draft fields are only accepted for sea transport.
        if (doc.DraftFields is not null && s.Plan.Mode != TransportMode.Sea)
            throw new ArgumentException("非海运不使用海运提单草稿字段。");
        Evidence(doc.Attachments);
        // Checks are recomputed from the stored latest version via CheckDraft, which requires an
        // actual load, so drafts can only be checked after loading.
        if (doc.DraftFields is not null) doc = doc with { Checks = CheckDraft(id, doc.DraftFields) };
        // Upserts by document id: an existing document with the same id is replaced and moved to
        // the end.
        return s with { TransportDocuments = [.. s.TransportDocuments.Where(d => d.Id != doc.Id), doc] };
    });

    public string ImportEvidence(string path) => session.Inspection.ImportEvidence(path);
    /// <summary>
    /// The one-argument overload produces English data.
    /// </summary>
    public ShipmentDocumentData Read(string id) => Read(id, "en");

    public ShipmentDocumentData Read(string id, string language)
    {
        lock (session.Gate)
        {
            var s = Get(id);
            // Documents are only produced for loaded, non-cancelled batches.
            if (s.Actual is null || s.Status == ShipmentStatus.Cancelled)
                throw new InvalidOperationException("尚未确认本批实际装货，不能生成实际商业发票/装箱单。");
            // A stale baseline blocks new data here, while existing documents are left untouched.
            if (session.Baselines.Current(s.OrderId)?.Data.Id != s.BaselineId)
                throw new InvalidOperationException("本批引用旧成交条件，请办理变更核对；已生成的正式文件保持原样。");
            // Evidence is rechecked so that duplicate or unreadable attachments stop document
            // generation.
            Evidence(s.Actual.Attachments);
            Evidence(s.DepartureEvidence);
            var b = session.Baselines.Get(s.BaselineId).Data;var rows = s.Actual.Packing.Select(p => p.Package).ToArray();
            // Totals are computed over the actual package rows only.
            var totals = CargoMath.Calculate(rows);
            // Document from the actual selected goods, not aggregate cargo.
            var map = rows.ToDictionary(p => p.Id);
            static string Root(CargoPackage p, Dictionary<string, CargoPackage> map)
            {
                while (p.ParentId is not null) p = map[p.ParentId];
                return p.Id;
            }
            // Only top-level rows become packing packages. Weights are converted to kilograms and
            // dimensions to metres, then multiplied by Count, so a 0.5 × 0.4 × 0.3 m carton with
            // Count 10 gives 0.6 CBM. Each descendant's contents, multiplied by that row's own
            // Count, are folded into its root and summed per product.
            var packages = rows.Where(p => p.ParentId is null).Select(p => new PackingPackage(p.Id, p.Type, p.Count,
                CargoMath.Kilograms(p.Net, p.WeightUnit) * p.Count, CargoMath.Kilograms(p.Gross, p.WeightUnit) * p.Count,
                CargoMath.Metres(p.Length, p.LengthUnit), CargoMath.Metres(p.Width, p.LengthUnit), CargoMath.Metres(p.Height, p.LengthUnit),
                CargoMath.Metres(p.Length, p.LengthUnit) * CargoMath.Metres(p.Width, p.LengthUnit) * CargoMath.Metres(p.Height, p.LengthUnit) * p.Count,
                string.Join(" / ", [s.Actual.Marks.Main, s.Actual.Marks.Side, s.Actual.Marks.BoxNumbers, s.Actual.Marks.Destination, s.Actual.Marks.Model]),
                [.. rows.Where(x => Root(x, map) == p.Id).SelectMany(x => x.Contents.Select(c => new PackageContent(c.ProductId, c.PerPackageQuantity * x.Count)))
                   .GroupBy(c => c.ItemId).Select(g => new PackageContent(g.Key, g.Sum(c => c.Quantity)))])).ToArray();
            // The line index is the product's position in the baseline terms, and the unit comes
            // from the matching line (Single throws if it is missing). The origin flag is true
            // only when a non-blank origin was recorded.
            return new(s.Id, s.OrderId, s.BaselineId, b.SourceQuoteId, s.Version.ToString(CultureInfo.InvariantCulture), true,
                s.Consignee, s.ConsigneeAddress,
                [.. totals.Quantities.Select(q => new ShipmentLine(q.Key, Array.FindIndex(b.Terms.Lines, l => l.Id == q.Key), q.Value,
                    b.Terms.Lines.Single(l => l.Id == q.Key).Unit, s.Origins.GetValueOrDefault(q.Key, ""), !string.IsNullOrWhiteSpace(s.Origins.GetValueOrDefault(q.Key))))], packages,
                session.Documents.BaselineSnapshot(b.Id, language));
        }
    }

    public DocumentRecord CreateDocument(string id, DocumentType type, string language = "en")
    {
        lock (session.Gate)
        {
            // Actor requires edit permission and an order that is not completed, cancelled or
            // paused.
            var s = Get(id);Actor(s.OrderId);
            if (type is not (DocumentType.CI or DocumentType.PL)) throw new ArgumentException("本入口仅生成本批商业发票/装箱单。");
            // Read is called only for its checks; its result is discarded here.
            Read(id, language);var b = session.Baselines.Get(s.BaselineId).Data;
            // Picks the highest-version active template for the type and language. First throws if
            // none exists.
            var template = session.Documents.Templates().Where(t => t.DocumentType == type && t.Language == language && t.Status == "ACTIVE")
                .OrderByDescending(t => t.Version).First();
            // The document date is today's local date, and the transport label depends only on
            // whether the mode is sea.
            return session.Documents.Create(b.SourceQuoteId, template.TemplateId, template.Version, new()
            {
                ShipmentId = id, Date = DateOnly.FromDateTime(DateTime.Today),
                EnglishConfirmed = true, Transport = s.Plan.Mode == TransportMode.Sea ? "海运/内河" : "其他", TransportConfirmed = s.Plan.TradeModeConfirmed,
                Delivery = b.Terms.Delivery, Payment = b.Terms.Payment, Packing = b.Terms.Packing,
                Notes = "Shipment " + s.Number
            });
        }
    }

    /// <summary>Controlled omitted-value confirmation for the future ocean B/L import.</summary>
    public ConsistencyCheck[] CheckDraft(string id, Dictionary<string, string> fields)
    {
        var s = Get(id);
        // Draft checks apply only to sea shipments.
        if (s.Plan.Mode != TransportMode.Sea) throw new ArgumentException("提单草稿基础核对适用于海运。");
        // Uses the English Read, which also requires an actual load and the current baseline.
        var doc = Read(id);
        var b = doc.BaselineSnapshot;
        return
        [
            .. new Dictionary<string, string>
            {
                // Expected values come from the seller name, the batch's consignee and route, and
                // package sums. Container and seal lists are joined with commas.
                ["Shipper"] = b.Fields.GetValueOrDefault("SELLER.NAME", ""), ["Consignee"] = s.Consignee,
                ["Origin"] = s.Plan.Origin, ["Destination"] = s.Plan.Destination,
                ["Packages"] = doc.Packages.Sum(p => p.Count).ToString(CultureInfo.InvariantCulture),
                ["GrossKg"] = doc.Packages.Sum(p => p.GrossKg).ToString(CultureInfo.InvariantCulture),
                ["Cbm"] = doc.Packages.Sum(p => p.Cbm).ToString(CultureInfo.InvariantCulture),
                ["Containers"] = string.Join(",", s.Actual.Containers), ["Seals"] = string.Join(",", s.Actual.Seals)
            }.Select(k => new ConsistencyCheck(k.Key, k.Key is "GrossKg" or "Cbm" ? ConsistencyKind.LOGICALLY_CONSISTENT :
                ConsistencyKind.MUST_EQUAL, fields.TryGetValue(k.Key, out var v) && (v.Trim() == k.Value.Trim() ||
                (k.Key is "GrossKg" or "Cbm" or "Packages") && decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var actual) &&
                    decimal.TryParse(k.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var expected) && actual == expected),
                "请核对实际批次；差异不会自动修改合同或运输资料。")),
            new("NotifyParty", ConsistencyKind.DIFFERENCE_REQUIRES_CONFIRMATION, false, "通知方可能与买方不同，需要按实际指示确认。"),
            new("Description", ConsistencyKind.DIFFERENCE_REQUIRES_CONFIRMATION, false, "运输描述可不同，但须确认与实际货物逻辑一致。")
        ];
    }

    public ShipmentRecord[] History(string id)
    {
        lock (session.Gate)
        {
            session.Auth.Require(Permission.ReadEnterprise);
            // Returns every stored version of one batch in version order; Get and the version
            // checks rely on the last one being the latest.
            return session.Db.Query("SELECT data_json FROM shipment_versions WHERE id=$i ORDER BY version",
                r => OrderService.Decode<ShipmentRecord>(r.GetString(0)), ("$i", id)).ToArray();
        }
    }

    /// <summary>Returns every calculable version where shipment fields participate in the transaction.</summary>
    public BusinessSourceVersion[] SourceVersions(string order)
    {
        lock (session.Gate)
        {
            session.Auth.Require(Permission.ReadEnterprise);
            // Emits one reference per stored version of every batch, including cancelled ones.
            return List(order).SelectMany(s => History(s.Id)).Select(s => new BusinessSourceVersion("shipment", s.Id, s.Version, s.OrderId, s.BaselineId)).ToArray();
        }
    }

    /// <summary>
    /// The reference must have kind "shipment" and the same order id, as well as a matching
    /// version.
    /// </summary>
    public ShipmentRecord ReadSourceVersion(BusinessSourceVersion reference)
        => History(reference.Id).SingleOrDefault(s => s.Version == reference.Version && s.OrderId == reference.OrderId && reference.Kind == "shipment") ??
           throw new ArgumentException("运输来源版本不存在。");

    /// <summary>
    /// An unknown id throws instead of returning null.
    /// </summary>
    public ShipmentRecord Get(string id) => History(id).LastOrDefault() ?? throw new ArgumentException("找不到这批货物。");

    public ShipmentRecord[] List(string order)
    {
        lock (session.Gate)
        {
            // Groups all version rows by batch and keeps the last of each group, relying on the
            // version ordering. Cancelled batches are included, and callers filter them out.
            session.Auth.Require(Permission.ReadEnterprise);return session.Db.Query("SELECT data_json FROM shipment_versions WHERE order_id=$o ORDER BY version",
            r => OrderService.Decode<ShipmentRecord>(r.GetString(0)), ("$o", order)).GroupBy(s => s.Id).Select(g => g.Last())
            .OrderBy(s => s.Number).ToArray();
        }
    }

    /// <summary>
    /// A batch counts as shipped exactly when a departure date has been recorded.
    /// </summary>
    private static bool Shipped(ShipmentRecord s) => s.DepartedDate is not null;

    /// <summary>Current actual load determines inventory once an actual load exists.</summary>
    private static ShipmentPacking[] Effective(ShipmentRecord s) => s.Actual?.Packing ?? s.Packing;

    /// <summary>Derives all product quantities from structured, typed packages.</summary>
    private static CargoTotals Totals(ShipmentPacking[] p) => CargoMath.Calculate(p.Select(x => x.Package).ToArray());

    private UserInfo Actor(string order)
    {
        // Write operations need EditOrders permission and an order that is not completed,
        // cancelled or paused.
        var actor = session.Auth.Require(Permission.EditOrders);if (session.Orders.Get(order).Status is OrderStatus.Completed or OrderStatus.Cancelled or OrderStatus.Paused)
            throw new InvalidOperationException("已结束或暂停的业务不能修改发运。");
        return actor;
    }

    /// <summary>Shipping selects immutable, passed cargo inventory rather than an unquality-controlled producer.</summary>
    private CargoSnapshot Source(string order, string cargoId)
    {
        // Only the latest cargo record can be selected, and it must match the requested id and the
        // current baseline.
        var cargo = session.Inspection.Cargo(order).LastOrDefault() ??
            throw new InvalidOperationException("请先确认实际货物。");
        if (cargo.Id != cargoId || cargo.BaselineId != session.Baselines.Current(order)?.Data.Id)
            throw new InvalidOperationException("货物或成交版本已变化，请重新核对当前货物，不能重复使用旧版本库存。");
        // Re-verify the exact immutable pass/evidence and production basis behind
        // the selected cargo; QA change must not leave stale inventory selectable.
        var prepared = session.Inspection.Prepared(order, cargoId);
        // The latest inspection must be the one the cargo references and must have passed.
        var inspection = session.Inspection.Inspections(order).Last();
        // The prepared production data must equal the serialized list of non-superseded fulfilment
        // tasks, so any production change forces a new inspection.
        if (inspection.Id != cargo.InspectionId || inspection.Status != InspectionStatus.Pass ||
            OrderService.Json(prepared.Inspection.Production) != OrderService.Json(session.Fulfillment.Tasks(order).Where(t => t.Status != SupplyStatus.Superseded).ToArray()))
            throw new InvalidOperationException("验货或生产资料变化，须重新验货确认。");
        // Each inspection evidence attachment is read again before the cargo is accepted.
        foreach (var ev in prepared.Inspection.Evidence) session.Masters.ReadAttachment(ev.AttachmentId);
        return cargo;
    }

    private void Evidence(string[] ids)
    {
        // Duplicate ids are rejected before any attachment is read.
        if (ids.Distinct().Count() != ids.Length) throw new ArgumentException("附件重复。");
        foreach (var id in ids) session.Masters.ReadAttachment(id);
    }

    // Packing hierarchy rows are cargo-package snapshots used only inside a shipment version.
    // They are a new allocation, not an edit of the selected inspected cargo.
    private void Packing(CargoSnapshot cargo, ShipmentPacking[] rows)
    {
        // The totals are computed only for CargoMath's checks on the rows; the value is discarded.
        Totals(rows);
        // Duplicate package ids make ToDictionary throw.
        var rowMap = rows.ToDictionary(x => x.Package.Id);
        foreach (var row in rows)
        {
            // Every row must point to a package of the selected cargo.
            var source = cargo.Packages.SingleOrDefault(x => x.Id == row.CargoPackageId) ??
                throw new ArgumentException("包装缺少本次货物来源。");
            // The tree must mirror the source tree. A child row's parent row must come from the
            // source package's parent, and a top-level row must come from a top-level source
            // package.
            if (row.Package.ParentId is not null && rowMap[row.Package.ParentId].CargoPackageId != source.ParentId ||
                row.Package.ParentId is null && source.ParentId is not null)
                throw new ArgumentException("包装层级必须保留货物来源关系。");
            foreach (var c in row.Package.Contents)
                if (!source.Contents.Any(x => x.ProductId == c.ProductId)) throw new ArgumentException("不能在包装中添加来源不存在的产品。");
        }
        // Within one batch, each source package's per-product allocation must fit its capacity.
        // For example, 20 cartons of 6 units hold 120, so rows of 10×6 and 11×6, totalling 126,
        // fail.
        foreach (var g in rows.GroupBy(x => x.CargoPackageId))
        {
            var src = cargo.Packages.Single(x => x.Id == g.Key);
            foreach (var c in src.Contents)
                if (g.Sum(x => x.Package.Contents.Where(y => y.ProductId == c.ProductId).Sum(y => y.PerPackageQuantity * x.Package.Count)) > c.PerPackageQuantity * src.Count)
                    throw new ArgumentException("分配数量超过来源包装。");
        }
    }

    // Capacity is calculated from immutable inventory, packages and other live allocations.
    // Cancel/unshipped transitions go through this same path; references are never mutated.
    private void Capacity(ShipmentRecord next)
    {
        // Source revalidates the cargo, its baseline and its inspection every time capacity is
        // checked.
        var cargo = Source(next.OrderId, next.CargoId);
        var rows = Effective(next);
        Packing(cargo, rows);
        // The candidate version replaces its stored counterpart among all live batches of the
        // order.
        var all = List(next.OrderId).Where(x => x.Id != next.Id && x.Status != ShipmentStatus.Cancelled).Append(next).ToArray();
        // A cargo substitution changes cargo-package identities. Existing allocations must never
        // be silently reattached to unrelated packages, even if the inventory aggregate seems enough.
        if (all.SelectMany(Effective).Any(p => !cargo.Packages.Any(c => c.Id == p.CargoPackageId)))
            throw new InvalidOperationException("货物换版改变了包装来源编号，不能自动承接历史分配。请保留原包装编号或先核对取消未发批次。");
        var baseline = session.Baselines.Current(next.OrderId)!.Data;
        // Each product summed over all live batches must be a baseline line and must not exceed
        // the smaller of the ordered and qualified quantities. With 100 ordered and 80 qualified,
        // batches of 50 and 35 give 85 and fail.
        foreach (var q in all.SelectMany(x => Totals(Effective(x)).Quantities).GroupBy(x => x.Key)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Value)))
            if (!baseline.Terms.Lines.Any(l => l.Id == q.Key) ||
                q.Value > Math.Min(baseline.Terms.Lines.Single(l => l.Id == q.Key).Quantity, cargo.Totals.Quantities.GetValueOrDefault(q.Key)))
                throw new InvalidOperationException("所有批次累计分配超过当前订单或合格可发数量，请减少本批数量。");
        // The per-source-package limit is then repeated across all batches, so two batches cannot
        // share the same cartons.
        foreach (var src in cargo.Packages.Where(p => p.Contents.Length > 0))
            foreach (var content in src.Contents)
                if (all.SelectMany(Effective).Where(p => p.CargoPackageId == src.Id).Sum(p => p.Package.Contents
                    .Where(c => c.ProductId == content.ProductId).Sum(c => c.PerPackageQuantity * p.Package.Count)) > content.PerPackageQuantity * src.Count)
                    throw new InvalidOperationException("同一来源包装被重复分配，请选择剩余货物。");
    }

    private ShipmentRecord Save(ShipmentRecord? old, ShipmentRecord next, UserInfo actor, string reason)
    {
        // Every version needs a non-blank reason, and it is stored with that version.
        if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("请填写操作依据或变更原因。");
        // Version numbers start at 1 and rise by one per change. The timestamp uses the round-trip
        // "O" format in UTC.
        next = next with { Version = (old?.Version ?? 0) + 1, Reason = reason, Actor = actor.Id, Utc = DateTime.UtcNow.ToString("O") };
        // Rows are only inserted, never updated, which keeps the full history readable.
        session.Db.Execute("INSERT INTO shipment_versions VALUES($i,$v,$o,$n,$j)",
            ("$i", next.Id), ("$v", next.Version), ("$o", next.OrderId), ("$n", next.Number), ("$j", OrderService.Json(next)));
        session.Audit.Append(actor, "运输：" + reason, next.Id, old, next);
        // Order sync and customs notification run inside the caller's write with the saved
        // version.
        session.Orders.SyncShipment(next, actor);
        session.Customs.SourceChanged(next.OrderId, actor);
        return next;
    }

    private ShipmentRecord Change(string id, int version, string reason, Func<ShipmentRecord, ShipmentRecord> change)
    {
        lock (session.Gate)
        {
            // The first read is used only to find the order for the actor check; it runs outside
            // the write.
            var old = Get(id);var actor = Actor(old.OrderId);
            return session.Db.Write(() =>
            {
                // The batch is read again inside the write, so a stale caller version is rejected
                // even after a concurrent save.
                old = Get(id);if (old.Version != version) throw new InvalidOperationException("本批已更新，请重新打开；不能重复提交。");
                // Completed and cancelled batches are final.
                if (old.Status is ShipmentStatus.Completed or ShipmentStatus.Cancelled) throw new InvalidOperationException("已完成或取消的批次不可修改。");
                var next = change(old);
                // Capacity is skipped for cancellations, which releases their quantity, and for
                // batches whose previous version had already departed.
                if (next.Status != ShipmentStatus.Cancelled && !Shipped(old)) Capacity(next);
                return Save(old, next, actor, reason);
            });
        }
    }

    public ShipmentRecord Create(string order, string cargoId, ShipmentPacking[] packing, string reason)
    {
        lock (session.Gate)
        {
            // Permission and order status are checked before any guidance refresh or write.
            var actor = Actor(order);
            session.Orders.RefreshGuidance(order);
            return session.Db.Write(() =>
            {
                var cargo = Source(order, cargoId);
                // The index counts every batch, including cancelled ones, so numbers keep rising:
                // an order with two batches gets -S03 next. D2 pads to at least two digits.
                var index = List(order).Length + 1;
                var s = new ShipmentRecord
                {
                    Id = Guid.NewGuid().ToString("N"), OrderId = order,
                    Number = session.Orders.Get(order).Number + "-S" + index.ToString("D2"),
                    BaselineId = cargo.BaselineId, CargoId = cargoId, Packing = packing
                };
                // The new batch takes the cargo's baseline and is checked for capacity before its
                // first version is saved.
                Capacity(s);return Save(null, s, actor, reason);
            });
        }
    }

    public ShipmentRecord Plan(string id, int version, ShipmentPlan plan, ShipmentPacking[] packing, string cargoId, string reason) =>
        Change(id, version, reason, s =>
        {
            // Planning is closed once a load exists.
            if (s.Actual is not null)
                throw new InvalidOperationException("已经确认装货，请使用实际装货更正，不覆盖计划。");
            ValidatePlan(plan, false);
            // Rebinds the batch to the requested cargo and that cargo's baseline.
            var source = Source(s.OrderId, cargoId);
            // Status resets to Planned, so booking and readiness must be done again.
            return s with
            {
                Plan = plan, Packing = packing, CargoId = source.Id, BaselineId = source.BaselineId,
                Status = ShipmentStatus.Planned
            };
        });

    /// <summary>
    /// Shipped batches cannot be cancelled. Any other batch can be, and it then stops counting in
    /// capacity and balances.
    /// </summary>
    public ShipmentRecord Cancel(string id, int version, string reason) => Change(id, version, reason, s =>
        Shipped(s)
            ? throw new InvalidOperationException("已经实际发运，不能用取消释放已发数量。")
            : s with { Status = ShipmentStatus.Cancelled });

    /// <summary>Explicitly acknowledges a change before any unshipped/unloaded batch may use it.</summary>
    public ShipmentRecord ReconcileBaseline(string id, int version, string reason) =>
        Change(id, version, reason, s =>
        {
            var current = session.Baselines.Current(s.OrderId)?.Data ??
                throw new InvalidOperationException("缺少当前成交条件。");
            var source = session.Baselines.Get(s.BaselineId).Data;
            if (current.Id == source.Id) throw new InvalidOperationException("已经引用当前成交版本。");
            // Unloaded batches must be rebound through Plan instead of this method.
            if (s.Actual is null) throw new InvalidOperationException("未装货批次请调整分配并引用当前货物。");
            foreach (var q in Totals(s.Actual.Packing).Quantities)
            {
                // Single throws if an actually loaded product has no line in the old baseline.
                var oldLine = source.Terms.Lines.Single(l => l.Id == q.Key);
                var newLine = current.Terms.Lines.SingleOrDefault(l => l.Id == q.Key);
                // Product, product version, specification and unit must be identical across
                // baselines, while quantities and prices may differ.
                if (newLine is null || oldLine.ProductId != newLine.ProductId ||
                    oldLine.ProductVersionId != newLine.ProductVersionId ||
                    oldLine.Specification != newLine.Specification || oldLine.Unit != newLine.Unit)
                    throw new InvalidOperationException("实际货物的产品、规格或单位与新成交不一致，不能仅以确认承接；须核实实际货物和订单变更。");
            }
            // Every new line quantity must cover what all live batches have allocated or shipped.
            foreach (var l in current.Terms.Lines)
                if (List(s.OrderId).Where(x => x.Status != ShipmentStatus.Cancelled)
                    .Sum(x => Totals(Effective(x)).Quantities.GetValueOrDefault(l.Id)) > l.Quantity)
                    throw new InvalidOperationException("新成交数量低于累计分配/发运数量，请处理差异。");
            // Shipped batches keep their cargo. Others are re-pointed to the latest cargo after
            // Source revalidates it.
            return s with
            {
                BaselineId = current.Id,
                CargoId = Shipped(s) ? s.CargoId : Source(s.OrderId, session.Inspection.Cargo(s.OrderId).Last().Id).Id
            };
        });

    public string? FlowBlock(string order)
    {
        var shipments = List(order);
        // An order with no batches is never blocked here.
        if (shipments.Length == 0) return null;
        // The first message that applies is returned: a stale baseline on any live batch, then any
        // positive Remaining from Balance.
        if (shipments.Any(s => s.Status != ShipmentStatus.Cancelled && s.BaselineId != session.Baselines.Current(order)?.Data.Id))
            return "部分批次引用旧成交条件，请核对变更影响。";
        if (Balance(order).Any(b => b.Remaining > 0)) return "尚有货物未实际发运；请继续处理当前批次或安排剩余批次。";
        return null;
    }

    public ShipmentSettlement Settlement(string order)
    {
        lock (session.Gate)
        {
            session.Auth.Require(Permission.ReadEnterprise);
            // A current baseline is required even though each batch is priced against its own
            // baseline.
            var current = session.Baselines.Current(order)?.Data ?? throw new InvalidOperationException("缺少当前成交条件。");
            var rows = List(order).Where(s => s.Status != ShipmentStatus.Cancelled).Select(s =>
            {
                var source = session.Baselines.Get(s.BaselineId).Data;
                // For loaded batches the pricing service's exact amount is used when it returns
                // one. Otherwise quantity × unit price is rounded to the source currency's digits
                // using its rounding mode, or away from zero by default, so 3 × 1.005 at two
                // digits gives 3.02.
                var total = Totals(Effective(s)).Quantities.Sum(q =>
                    (s.Actual is null ? null : session.PricingExperience.ShipmentPrice(s.Id, q.Key))?.ExactAmount ??
                    decimal.Round(q.Value * source.Terms.Lines.Single(l => l.Id == q.Key).UnitPrice,
                        source.CurrencyDigits, source.Terms.Precision?.Rounding.Mode ?? MidpointRounding.AwayFromZero));
                return (s, source, total);
            }).ToArray();
            // Totals are summed per currency, both for all live batches and for the shipped ones,
            // so currencies are never added together.
            var amounts = rows.GroupBy(e => e.source.Terms.Currency).Select(g => new ShipmentAmount(
                g.Key, g.Sum(e => e.total), g.Where(e => Shipped(e.s)).Sum(e => e.total))).ToArray();
            // The amount check passes only when every live batch uses the current baseline and the
            // quantity check passes.
            var amountSameFinalVersion = rows.All(e => e.source.Id == current.Id);var quantityConsistent = Balance(order).All(q => q.Allocated <= Math.Min(q.Ordered, q.Qualified));
            return new(current.Terms.Currency, current.Terms.Total, amounts, new ConsistencyCheck[] {
                    new("Quantity", ConsistencyKind.MUST_EQUAL, quantityConsistent, "累计数量不得超过订单与合格货物。"),
                    new("Amount", amountSameFinalVersion ? ConsistencyKind.LOGICALLY_CONSISTENT : ConsistencyKind.DIFFERENCE_REQUIRES_CONFIRMATION,
                        amountSameFinalVersion && quantityConsistent, "各批按其成交单价和币种逐行舍入，分批金额允许不同；旧成交版本需明确核对，不直接混加币种。") });
        }
    }

    public ShipmentBalance[] Balance(string order)
    {
        lock (session.Gate)
        {
            session.Auth.Require(Permission.ReadEnterprise);
            // Balances are always computed against the current baseline's lines.
            var baseline = session.Baselines.Current(order)?.Data ?? throw new InvalidOperationException("尚未确认成交。");
            // Qualified quantities come from the latest cargo; with no cargo they are zero.
            var cargo = session.Inspection.Cargo(order).LastOrDefault();var all = List(order).Where(x => x.Status != ShipmentStatus.Cancelled).ToArray();
            return baseline.Terms.Lines.Select(l =>
            {
                // Allocated quantities use Effective, so loaded batches count their actual
                // packing.
                var allocated = all.Sum(s => Totals(Effective(s)).Quantities.GetValueOrDefault(l.Id));
                var loaded = all.Where(Shipped).Sum(s => Totals(Effective(s)).Quantities.GetValueOrDefault(l.Id));
                var qualified = cargo?.Totals.Quantities.GetValueOrDefault(l.Id) ?? 0;
                // The first derived value is headroom, max(0, min(ordered, qualified) −
                // allocated); the second is ordered minus shipped. With 100 ordered, 80 qualified,
                // 60 allocated and 40 shipped, they are 20 and 60.
                return new ShipmentBalance(l.Id, l.Unit, l.Quantity, qualified, allocated, loaded,
                    Math.Max(0, Math.Min(l.Quantity, qualified) - allocated), l.Quantity - loaded);
            }).ToArray();
        }
    }

}
