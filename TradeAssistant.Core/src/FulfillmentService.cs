/*
 * Keeps an append-only history of post-deal fulfillment work for an order: preparation
 * arrangements, samples, payment plans, receipts and payments, allocations, supply tasks and
 * profit snapshots. All of it lives in the fulfillment_records table, where each save adds a new
 * version instead of overwriting. The public methods lock session.Gate and check a permission.
 * Writing methods then validate against the order's current confirmed deal baseline and store rows
 * through Append inside session.Db.Write, and many of them call session.Orders.SyncFulfillment.
 * Money moves in stages: a plan is created, a transfer is registered, and only a bank user
 * confirms it. Balance then counts confirmed amounts, and GateReason uses those balances to decide
 * whether production may proceed.
 */
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
namespace TradeAssistant.Core;
/// <summary>Records post-confirmation material activity without rewriting customer or quote versions.</summary>
public sealed class FulfillmentService(AppSession session) {
    /// <summary>
    /// Holds the primary-constructor session as a field; the gate, database, authorization, orders
    /// and pricing services are all reached through it.
    /// </summary>
    AppSession session = session;
    /// <summary>Current FulfillmentService compatibility version.</summary>
    public const string Version = "FUL-1.0";
    /// <summary>Payment/FX ledger and replayed-arithmetic compatibility version.</summary>
    public const string PaymentVersion = "PAY-1.0";
    /// <summary>Lists every recorded fulfillment version of an order.</summary>
    public BusinessSourceVersion[] SourceVersions(string order) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); session.Orders.Get(order); return session.Db.Query("SELECT kind,id,version FROM fulfillment_records WHERE order_id=$o ORDER BY rowid", r => new BusinessSourceVersion(r.GetString(0), r.GetString(1), r.GetInt32(2), order, null), ("$o", order)).ToArray(); } }
    /// <summary>Returns the stored content of one referenced fulfillment version.</summary>
    public string ReadSourceVersion(BusinessSourceVersion reference) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return (string?)session.Db.Scalar("SELECT data_json FROM fulfillment_records WHERE kind=$k AND id=$i AND version=$v AND order_id=$o", ("$k", reference.Kind), ("$i", reference.Id), ("$v", reference.Version), ("$o", reference.OrderId)) ?? throw new ArgumentException("来源版本不存在。"); } }
    /// <summary>
    /// Returns 32 lowercase hex digits with no hyphens. It is used for record, family and part ids.
    /// </summary>
    static string Id() => Guid.NewGuid().ToString("N");
    /// <summary>
    /// Returns the UTC time in round-trip "O" format, so stored timestamps sort as text and keep
    /// full precision.
    /// </summary>
    static string Now => DateTime.UtcNow.ToString("O");
    /// <summary>
    /// Uses the same serializer as OrderService. Stored JSON and the string comparisons done on it
    /// (duplicate submissions, frozen unit rules) therefore match what the rest of the core writes.
    /// </summary>
    static string Json<T>(T data) => OrderService.Json(data);
    /// <summary>
    /// Every editing operation records this user as the actor in fulfillment_records and in the
    /// audit trail. Operations that need ManageBank call Auth.Require themselves instead.
    /// </summary>
    UserInfo Actor() => session.Auth.Require(Permission.EditOrders);
    /// <summary>
    /// Shared precondition for writes: the order must still be in a status where fulfillment may
    /// change.
    /// </summary>
    void Editable(string order) {
        var s = session.Orders.Get(order).Status;
        // Waiting and Paused are rejected together with the terminal statuses, so a held order
        // cannot collect fulfillment changes until it resumes.
        if (s is OrderStatus.Cancelled or OrderStatus.Completed or OrderStatus.Waiting or OrderStatus.Paused) throw new InvalidOperationException("已结束或暂停的业务不可修改履约记录。");
    }
    /// <summary>
    /// Returns the confirmed deal baseline data and throws InvalidOperationException when the order
    /// has none yet.
    /// </summary>
    DealBaseline Current(string order) => session.Baselines.Current(order)?.Data ?? throw new InvalidOperationException("请先确认成交条件。");
    /// <summary>
    /// Records tied to a baseline id may only be edited while that baseline is still the current
    /// one. After an order change, the holder has to carry the work over, for example through
    /// CarryTask, instead of continuing the old record.
    /// </summary>
    void CurrentOnly(string order, string baseline) { Editable(order); if (Current(order).Id != baseline) throw new InvalidOperationException("该记录基于旧成交条件，请先通过订单变更影响页核对并承接，不能继续使用旧任务。"); }
    /// <summary>
    /// Null filters are bound as DBNull so that "$o IS NULL" switches that filter off. Rows come
    /// back in rowid order, which is insertion order, so the last element for an id is its newest
    /// version.
    /// </summary>
    FulfillmentVersion<T>[] Read<T>(string kind, string? order = null, string? id = null) => session.Db.Query("SELECT id,version,data_json,actor,utc,reason FROM fulfillment_records WHERE kind=$k AND ($o IS NULL OR order_id=$o) AND ($i IS NULL OR id=$i) ORDER BY rowid", r => new FulfillmentVersion<T>(r.GetString(0), r.GetInt32(1), OrderService.Decode<T>(r.GetString(2)), r.GetString(3), r.GetString(4), r.GetString(5)), ("$k", kind), ("$o", order ?? (object)DBNull.Value), ("$i", id ?? (object)DBNull.Value)).ToArray();
    /// <summary>
    /// Returns the newest version's data for the id. An empty history throws ArgumentException, so
    /// callers can rely on a non-null result.
    /// </summary>
    T? Get<T>(string kind, string id) where T : class => Read<T>(kind, id: id).LastOrDefault()?.Data ?? throw new ArgumentException("记录不存在。");
    /// <summary>
    /// Groups all versions by record id and keeps the last of each group, giving one current
    /// version per record. Groups keep the order in which each record first appeared.
    /// </summary>
    T[] Latest<T>(string kind, string order) => Read<T>(kind, order).GroupBy(r => r.Id).Select(g => g.Last().Data).ToArray();
    /// <summary>
    /// Central write path: every stored change is a new version row plus an audit entry that
    /// carries the previous data.
    /// </summary>
    void Append<T>(string kind, string id, string order, T data, string reason, UserInfo actor) where T : class {
        // The version is the last stored version plus one, starting at 1 for a new id. Two saves
        // of the same id give versions 1 and 2.
        var old = Read<T>(kind, id: id); var version = (old.LastOrDefault()?.Version ?? 0) + 1;
        // The positional VALUES list has to stay in the table's column order: kind, id, version,
        // order, JSON, actor, time, reason.
        session.Db.Execute("INSERT INTO fulfillment_records VALUES($k,$i,$v,$o,$j,$a,$t,$r)", ("$k", kind), ("$i", id), ("$v", version), ("$o", order), ("$j", Json(data)), ("$a", actor.Id), ("$t", Now), ("$r", reason));
        // The audit entry gets null as its "before" value on the first version.
        session.Audit.Append(actor, reason, id, old.LastOrDefault()?.Data, data);
    }
    /// <summary>
    /// Rejects null, empty and whitespace-only text, and text longer than 8000 characters. The
    /// label only shapes the error message.
    /// </summary>
    void Required(string? value, string label) { if (string.IsNullOrWhiteSpace(value) || value.Length > 8000) throw new ArgumentException($"请填写{label}（不超过8000字）。"); }
    /// <summary>
    /// A currency code is valid only if the pricing catalog lists it.
    /// </summary>
    void Currency(string value) { if (!session.Pricing.Catalog().Currencies.Any(c => c.Code == value)) throw new ArgumentException("请选择有效币种。"); }
    /// <summary>
    /// Accepts amounts up to PricingCalculator.MaximumTotal with at most 12 decimal places. The
    /// lower bound is 0 when zero is allowed and 0.000000000001 otherwise. For example, 0 passes
    /// only with zero set, and 1.0000000000001 fails the rounding test.
    /// </summary>
    void Money(decimal amount, bool zero = false) { if (amount < (zero ? 0 : .000_000_000_001m) || amount > PricingCalculator.MaximumTotal || decimal.Round(amount, 12) != amount) throw new ArgumentException("金额须为有效正数，最多12位小数且不超过10^18。"); }
    /// <summary>
    /// Accepts quantities from 0.000001 (or 0 when allowed) up to 1,000,000,000, with at most six
    /// decimals. 2.5 passes; 2.0000001 fails.
    /// </summary>
    void Quantity(decimal value, bool zero = false) { if (value < (zero ? 0 : .000_001m) || value > 1_000_000_000m || decimal.Round(value, 6) != value) throw new ArgumentException("数量必须有效，最多6位小数。"); }
    /// <summary>
    /// Rejects more than 100 ids or any repeated id. It returns one uppercase hex SHA-256 hash per
    /// attachment, computed from the bytes in the second item returned by ReadAttachment. An empty
    /// list returns an empty array.
    /// </summary>
    string[] Files(string[] ids) { if (ids.Length > 100 || ids.Distinct().Count() != ids.Length) throw new ArgumentException("附件重复或超过100个。"); return ids.Select(id => Convert.ToHexString(SHA256.HashData(session.Masters.ReadAttachment(id).Item2))).ToArray(); }
    /// <summary>Returns the current preparation arrangement, if any.</summary>
    public FulfillmentConfig? Configuration(string order) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return Read<FulfillmentConfig>("config", order).LastOrDefault()?.Data; } }
    /// <summary>Saves arrangements and, when applicable, an explicit no-deposit production instruction.</summary>
    public void Configure(string order, FulfillmentConfig config, string reason) { lock (session.Gate) { var actor = Actor(); Editable(order); Required(reason, "配置依据"); if (!Enum.IsDefined(config.Mode)) throw new ArgumentException("备货方式无效。"); if (config.GateConfirmed) session.Auth.Require(Permission.ManageBank); var b = Current(order); if (!config.SamplesRequired) Required(config.SampleReason, "不需要样品的原因");
        // Finds the receivable plan created for the current baseline. Plans from earlier baselines
        // cannot satisfy the gate.
        var plan = Plans(order).SingleOrDefault(p => p.Direction == MoneyDirection.Receivable && p.BaselineId == b.Id);
        // Gate parts must be distinct and belong to that plan. If no receivable plan exists, any
        // selected part fails, while an empty selection passes.
        if (config.ProductionPaymentParts.Distinct().Count() != config.ProductionPaymentParts.Length || config.ProductionPaymentParts.Any(id => plan is null || !plan.Parts.Any(p => p.Id == id))) throw new ArgumentException("生产付款闸门必须选择本次成交的应收分期。");
        if (config.GateConfirmed && config.ProductionPaymentParts.Length == 0) Required(reason, "无需预付款即可生产的双方确认依据");
        // The config-baseline row records which baseline the arrangement was confirmed against.
        // GateReason treats a gate confirmed under an older baseline as not confirmed.
        session.Db.Write(() => { Append("config", order, order, config, reason, actor); Append("config-baseline", order, order, b.Id, reason, actor); session.Orders.SyncFulfillment(order, "备货安排变化", false, actor); return 0; });
    } }
    /// <summary>Returns current samples.</summary>
    public SampleRecord[] Samples(string order) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return Latest<SampleRecord>("sample", order); } }
    /// <summary>Returns immutable sample versions for one sample.</summary>
    public FulfillmentVersion<SampleRecord>[] SampleHistory(string id) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return Read<SampleRecord>("sample", id: id); } }
    /// <summary>Creates a sample or immutable replacement version of a sample family.</summary>
    public SampleRecord SaveSample(SampleRecord input, string? previous = null) { lock (session.Gate) { var actor = Actor(); Editable(input.OrderId); Quantity(input.Quantity); Required(input.Specification, "样品规格"); Files(input.Attachments); if (input.Fee is { } f) { Money(f, true); Currency(input.Currency); }
        // The product must be one of the order's items. The stored sample takes that order item,
        // not the caller's copy.
        var order = session.Orders.Get(input.OrderId); var item = order.Items.SingleOrDefault(p => p.Id == input.Product.Id) ?? throw new ArgumentException("请选择本订单产品。");
        // When a previous sample id is given, it must exist (Get throws otherwise) and belong to
        // the same order. The new sample then joins its family.
        var old = previous is null ? null : Get<SampleRecord>("sample", previous); if (old is not null && old.OrderId != input.OrderId) throw new ArgumentException("样品不能跨订单引用。");
        // Without a previous sample, a new family id starts the family. The version is one more
        // than the current samples in that family, so the third save in a family gets version 3.
        var family = old?.FamilyId ?? Id(); var version = Samples(input.OrderId).Count(s => s.FamilyId == family) + 1;
        // Each save creates a new sample id and resets the status to Preparing, even when it
        // replaces an approved sample. The number combines the order number, the first six hex
        // characters of the family id and the version, for example "<order>-Sab12cd-V2".
        var sample = input with { Id = Id(), FamilyId = family, Version = version, Number = $"{order.Number}-S{family[..6]}-V{version}", Product = item, Status = SampleStatus.Preparing, ConfirmedDate = null };
        // A new sample is a separate record rather than a new version of the previous id, so the
        // previous sample's history stays unchanged.
        return session.Db.Write(() => { Append("sample", sample.Id, sample.OrderId, sample, "保存新样品版本", actor); return sample; });
    } }
    /// <summary>Records sample progress without deleting prior versions.</summary>
    public SampleRecord ChangeSample(string id, SampleStatus status, string reason, DateOnly? date = null, string courier = "", string tracking = "") { lock (session.Gate) { var actor = Actor(); var old = Get<SampleRecord>("sample", id)!; Editable(old.OrderId); Required(reason, "样品状态依据"); if (!Enum.IsDefined(status)) throw new ArgumentException("样品状态无效。"); if (old.Status == status) return old; if (old.Status is SampleStatus.Approved or SampleStatus.Cancelled) throw new InvalidOperationException("已确认或取消的样品保留，修改请建立Sample新版本。"); if (status is SampleStatus.Sent or SampleStatus.Approved && date is null) throw new ArgumentException("请记录实际寄出或确认日期。"); if (status == SampleStatus.Sent) { Required(courier, "快递公司"); Required(tracking, "运单号"); }
        // Sent replaces SentDate, Courier and Tracking; other statuses keep the earlier values.
        // ConfirmedDate is set only on Approved and cleared on any other status, so moving Sent to
        // WaitingCustomer keeps the send details but has no confirmation date.
        var next = old with { Status = status, Note = reason, SentDate = status == SampleStatus.Sent ? date : old.SentDate, ConfirmedDate = status == SampleStatus.Approved ? date : null, Courier = status == SampleStatus.Sent ? courier : old.Courier, Tracking = status == SampleStatus.Sent ? tracking : old.Tracking };
        // The order's sample-waiting flag is true only while this sample waits for the customer.
        // Approval also asks the order to recheck its contract quality basis, because approved
        // samples must be referenced in the deal terms.
        return session.Db.Write(() => { Append("sample", id, old.OrderId, next, "样品状态：" + status, actor); session.Orders.SampleWaiting(old.OrderId, id, status == SampleStatus.WaitingCustomer, reason, actor); if (status == SampleStatus.Approved) session.Orders.SyncFulfillment(old.OrderId, "客户确认样品变化，请检查合同质量依据", true, actor); return next; });
    } }
    /// <summary>Returns deterministic contract wording for a customer-confirmed sample.</summary>
    public string ApprovedReference(string id) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); var s = Get<SampleRecord>("sample", id)!; if (s.Status != SampleStatus.Approved) throw new ArgumentException("只能引用客户已确认样品。"); return $"Approved Sample: {s.Number} [{s.Id}] — {s.Specification}"; } }
    /// <summary>Returns explicit notices for old-deal supply tasks, supply problems, unreferenced approved samples, and historical receivables.</summary>
    public string[] Notices(string order) {
        // Builds warning texts only; nothing is written here.
        lock (session.Gate) {
        session.Auth.Require(Permission.ReadEnterprise);
        // An order without a confirmed baseline has nothing to compare against, so it returns no
        // notices.
        var b = session.Baselines.Current(order)?.Data; if (b is null) return [];
        var notes = new List<string>();
        // Tasks left on an older baseline and not superseded need to be carried over. The
        // high-risk prefix is added when the product is gone from the new terms or more was
        // already completed than the new deal quantity. For example, 300 completed against a new
        // quantity of 200 adds the prefix.
        foreach (var t in Tasks(order).Where(t => t.Status != SupplyStatus.Superseded && t.BaselineId != b.Id)) { var line = b.Terms.Lines.SingleOrDefault(l => l.Id == t.Product.Id); notes.Add((line is null || t.Completed > line.Quantity?"高风险：已完成数量超过新成交数量或产品已取消。":"") + "备货任务基于旧成交版本，需核对承接：" + t.Product.Name); }
        // Delayed and problem tasks are listed whatever their baseline is, with the task note as
        // the detail.
        foreach (var t in Tasks(order).Where(t => t.Status is SupplyStatus.Delayed or SupplyStatus.Problem)) notes.Add("备货需处理：" + t.Product.Name + " / " + t.Note);
        // An approved sample counts as referenced only when its id appears in the current terms'
        // Samples list.
        foreach (var s in Samples(order).Where(s => s.Status == SampleStatus.Approved && !b.Terms.Samples.Contains(s.Id))) notes.Add("客户确认样品尚未引用到当前成交质量依据，请通过订单变更核对；旧合同不会自动修改：" + s.Number);
        // One notice covers every receivable plan made under an older baseline. Money already
        // received there may need AllocateTransfer rather than a second collection.
        if (Plans(order).Any(p => p.Direction == MoneyDirection.Receivable && p.BaselineId != b.Id)) notes.Add("历史应收计划保留，请按当前成交版本核对应收及已有到账，不要重复收款。");
        // Distinct merges identical texts, for example two old tasks for products with the same
        // name.
        return notes.Distinct().ToArray();
        }
    }
    /// <summary>Converts earlier same-payment receipts/payments into a new current installment without deleting history or double-counting.</summary>
    public void AllocateTransfer(string transferId, string planId, string partId, ExchangeRate? rate, string reason) { lock (session.Gate) { var actor = session.Auth.Require(Permission.ManageBank); var t = Get<Transfer>("transfer", transferId)!; var old = Get<PaymentPlan>("plan", t.PlanId)!; var target = Get<PaymentPlan>("plan", planId)!; CurrentOnly(target.OrderId, target.BaselineId); Required(reason, "改单后的款项承接依据");
        // Only a bank-confirmed transfer can move, only within the same order, direction and
        // counterparty, and only onto a part of a plan under the current baseline.
        if (old.OrderId != target.OrderId || old.Direction != target.Direction || old.Counterparty != target.Counterparty || t.Status != TransferStatus.BankConfirmed || !target.Parts.Any(p => p.Id == partId)) throw new ArgumentException("只能将本订单同一收付方已确认款项承接到当前成交分期。");
        // This runs only for its checks. A cross-currency move without a complete, positive rate
        // to the target plan's currency throws before anything is written.
        Converted(t with { Rate = rate ?? t.Rate }, target);
        // The allocation keeps the original transfer untouched. The optional rate overrides the
        // transfer's own rate for conversion into the new plan's currency.
        var allocation = new PaymentAllocation(transferId, planId, partId, rate ?? t.Rate);
        // Allocations are stored under the transfer id, so allocating the same transfer again adds
        // a newer version. Balance reads only the last one, so one receipt is never counted under
        // two parts.
        session.Db.Write(() => { Append("allocation", transferId, target.OrderId, allocation, "承接历史收付款：" + reason, actor); session.Orders.SyncFulfillment(target.OrderId, "款项承接后重新检查付款闸门", true, actor); return 0; });
    } }
    /// <summary>Lists current payment plans.</summary>
    public PaymentPlan[] Plans(string order) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return Latest<PaymentPlan>("plan", order); } }
    /// <summary>Lists the current version of each receipt/payment.</summary>
    public Transfer[] Transfers(string order) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return Latest<Transfer>("transfer", order); } }
    /// <summary>Returns immutable versions for one receipt/payment.</summary>
    public FulfillmentVersion<Transfer>[] TransferHistory(string id) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return Read<Transfer>("transfer", id: id); } }
    /// <summary>Creates the deterministic current customer receivable from confirmed deal terms.</summary>
    public PaymentPlan CreateReceivable(string order) { lock (session.Gate) { var actor = Actor(); Editable(order); var b = Current(order); if (Plans(order).SingleOrDefault(p => p.BaselineId == b.Id && p.Direction == MoneyDirection.Receivable) is { } existing) return existing;
        // The receivable is built only from the structured schedule in the confirmed terms.
        var schedule = b.Terms.PaymentSchedule;
        // The schedule must be non-empty, its percentages must total exactly 100, and its amounts
        // must total the deal total. Otherwise nothing is inferred and the order change has to
        // supply the schedule.
        if (schedule.Length == 0 || schedule.Sum(p => p.Percent) != 100 || schedule.Sum(p => p.Amount) != b.Terms.Total) throw new InvalidOperationException("成交付款计划尚未结构化或金额不一致，请通过订单变更补齐，不能自行猜测。");
        // Each installment gets a fresh id and no due date. The counterparty is the buyer's name,
        // and the task id is null because the plan belongs to the deal rather than a purchase
        // task.
        var plan = new PaymentPlan(Id(), order, b.Id, MoneyDirection.Receivable, b.Buyer.Name, null, b.Terms.Currency, schedule.Select(p => new PaymentDue(Id(), p.Name, p.Percent, p.Amount, p.Trigger, null)).ToArray(), b.Terms.Payment);
        // Repeated calls for the same baseline return the existing plan, so each baseline gets one
        // receivable.
        return session.Db.Write(() => { Append("plan", plan.Id, order, plan, "建立成交应收计划", actor); return plan; });
    } }
    /// <summary>Creates and freezes a supplier payable split that exactly sums to 100%.</summary>
    public PaymentPlan CreatePayable(string taskId, PaymentDue[] parts) { lock (session.Gate) { var actor = Actor(); var task = Get<SupplyTask>("supply", taskId)!; CurrentOnly(task.OrderId, task.BaselineId); if (task.Mode != SupplyMode.Purchase || task.UnitCost is null || !task.CostConfirmed) throw new ArgumentException("请先建立有效采购任务。"); if (Plans(task.OrderId).Any(p => p.TaskId == taskId)) throw new InvalidOperationException("该采购任务已有应付计划，修改成本请保留原任务并建立核对版本。"); var rounding = UnitEngine.Round(SupplyRawAmount(task), session.Pricing.Catalog().Currencies.Single(c => c.Code == task.Currency).Digits, task.PurchaseUnits?.Rounding ?? new RoundingPolicy("ROUND-1.0", MidpointRounding.AwayFromZero), "payable:" + task.Id); var total = rounding.After; Money(total);
        // Requires 1 to 20 parts, each with a percentage above 0 and at most 100, a name and a
        // trigger, and the percentages must add to exactly 100.
        if (parts.Length is < 1 or > 20 || parts.Any(p => p.Percent <= 0 || p.Percent > 100 || string.IsNullOrWhiteSpace(p.Name) || string.IsNullOrWhiteSpace(p.Trigger)) || parts.Sum(p => p.Percent) != 100) throw new ArgumentException("付款比例必须合计100%，并填写分期和触发条件。");
        // Every part except the last is rounded to the currency's digits; the last takes whatever
        // remains so the parts add up to the total exactly. With a total of 100.01 and parts
        // 30/30/40, the results are 30.00, 30.00 and 40.01. ToArray runs the running sum in part
        // order.
        decimal allocated = 0; parts = parts.Select((p, i) => { var a = i == parts.Length - 1 ? total - allocated : PricingCalculator.Round(total * p.Percent / 100, session.Pricing.Catalog().Currencies.Single(c => c.Code == task.Currency).Digits); allocated += a; return p with { Id = Id(), Amount = a }; }).ToArray();
        // The rounding record is attached only when the task uses frozen purchase units. Tasks in
        // legacy units keep Rounding null.
        var plan = new PaymentPlan(Id(), task.OrderId, task.BaselineId, MoneyDirection.Payable, task.SupplierSnapshot!.Name, task.Id, task.Currency, parts, task.PaymentTerms) { Rounding = task.PurchaseUnits is null ? null : rounding };
        // CreatePayable refuses a second plan per task, so later price changes go through
        // UpdatePurchaseCost, which adds versions of this plan.
        return session.Db.Write(() => { Append("plan", plan.Id, plan.OrderId, plan, "建立供应商应付计划", actor); return plan; });
    } }
    /// <summary>Sets a payment installment due date without editing amounts.</summary>
    public void SetDueDate(string planId, string partId, DateOnly? date, string reason) { lock (session.Gate) { var actor = Actor(); var plan = Get<PaymentPlan>("plan", planId)!; CurrentOnly(plan.OrderId, plan.BaselineId); Required(reason, "日期依据"); if (!plan.Parts.Any(p => p.Id == partId)) throw new ArgumentException("分期不存在。"); session.Db.Write(() => { Append("plan", plan.Id, plan.OrderId, plan with { Parts = plan.Parts.Select(p => p.Id == partId ? p with { DueDate = date } : p).ToArray() }, reason, actor); return 0; }); } }
    /// <summary>
    /// Returns the amount unchanged when the currencies match. Otherwise it needs a rate from the
    /// transfer's currency to the plan's currency that is positive, at most one billion, has at
    /// most 12 decimals, and carries a source and a date. The product is then rounded to the plan
    /// currency's digits: 1000 at a rate of 7.1 gives 7100.
    /// </summary>
    decimal Converted(Transfer t, PaymentPlan plan) { if (t.Currency == plan.Currency) return t.Amount; if (t.Rate is null || t.Rate.From != t.Currency || t.Rate.To != plan.Currency || t.Rate.Rate <= 0 || t.Rate.Rate > 1_000_000_000m || decimal.Round(t.Rate.Rate, 12) != t.Rate.Rate || string.IsNullOrWhiteSpace(t.Rate.Source) || t.Rate.Date == default) throw new ArgumentException("跨币种必须记录明确的原币、目标币、正汇率、日期和来源。"); var converted = t.Amount * t.Rate.Rate; Money(converted); return PricingCalculator.Round(converted, session.Pricing.Catalog().Currencies.Single(c => c.Code == plan.Currency).Digits); }
    /// <summary>Returns whether a chain of reversed records, followed through their corrections, reaches the given evidence owner.</summary>
    bool ReplacesEvidenceOwner(string owner, string? correctedId) { var seen = new HashSet<string>(); while (correctedId is not null && seen.Add(correctedId)) { var old = Get<Transfer>("transfer", correctedId)!; if (old.Status != TransferStatus.Reversed) return false; if (old.Id == owner) return true; correctedId = old.CorrectsId; } return false; }
    /// <summary>Records payment information without claiming bank confirmation or actual payment.</summary>
    public Transfer RegisterTransfer(Transfer input, string submissionId) {
        // Registration records a claimed or evidenced payment only; bank confirmation is a
        // separate step in ConfirmTransfer.
        lock (session.Gate) {
        // The submission id is the caller's idempotency key, stored as a "submission" record that
        // points to the created transfer.
        var actor = Actor(); Required(submissionId, "提交标识");
        // Transfers can only be registered against plans of the current baseline.
        var plan = Get<PaymentPlan>("plan", input.PlanId)!; CurrentOnly(plan.OrderId, plan.BaselineId);
        // A repeated submission id skips every later check. The input is compared with the first
        // stored version after copying over the fields the server filled in, and any difference
        // throws. A match returns the newest version, which may already be confirmed.
        if (Read<string>("submission", null, submissionId).LastOrDefault() is { } duplicate) { var original = Get<Transfer>("transfer", duplicate.Data)!; var existing = Read<Transfer>("transfer", id: duplicate.Data).First().Data; if (Json(input with { Id = existing.Id, PlanVersion = existing.PlanVersion, PlanSnapshot = existing.PlanSnapshot, BankSnapshot = existing.BankSnapshot, ConfirmedBy = existing.ConfirmedBy, ConfirmedUtc = existing.ConfirmedUtc }) != Json(existing)) throw new InvalidOperationException("重复提交标识与原记录不一致。"); return original; }
        // Amount must be positive and bank fee may be zero, both within Money's limits. The date
        // must not be the default value.
        if (!plan.Parts.Any(p => p.Id == input.PartId)) throw new ArgumentException("请选择正确应收/应付分期。"); Money(input.Amount); Money(input.BankFee, true); Currency(input.Currency); if (input.Date == default) throw new ArgumentException("请填写实际登记日期。");
        // Callers cannot register a transfer as already confirmed or reversed.
        if (input.Status is not (TransferStatus.CustomerReported or TransferStatus.EvidenceReceived)) throw new InvalidOperationException("请先登记付款信息，再单独确认银行到账/实付。");
        // The bank account must be one the administrator approved, and in the transfer's currency.
        var bank = session.Banks.ListApproved().SingleOrDefault(b => b.Id == input.BankId && b.Currency == input.Currency) ?? throw new ArgumentException("请选择管理员维护且币种适用的有效银行账户。");
        // Checks the conversion to the plan currency and hashes the attachments. Evidence-received
        // status needs at least one attachment.
        Converted(input, plan); var hashes = Files(input.Attachments); if (input.Status == TransferStatus.EvidenceReceived && hashes.Length == 0) throw new ArgumentException("请选择付款凭证附件。");
        // A correction may replace only a reversed transfer from the same order that no other
        // correction has claimed yet. The correction must give a reason in Note.
        if (input.CorrectsId is not null) { var old = Get<Transfer>("transfer", input.CorrectsId)!; if (old.Status != TransferStatus.Reversed || Get<PaymentPlan>("plan", old.PlanId)!.OrderId != plan.OrderId || Read<string>("correction", null, input.CorrectsId).Length != 0) throw new InvalidOperationException("原收付须已撤销且尚未被其他更正记录替代。"); Required(input.Note, "更正原因"); }
        // Freezes the plan version number, plan and bank snapshots at registration time, and
        // clears any confirmation the caller supplied.
        var next = input with { Id = Id(), PlanVersion = Read<PaymentPlan>("plan", null, plan.Id).Last().Version, PlanSnapshot = plan, BankSnapshot = bank, ConfirmedBy = "", ConfirmedUtc = null };
        // An evidence hash already owned by another transfer is refused unless this correction's
        // chain of reversed records reaches that owner. INSERT OR IGNORE keeps an existing row
        // when it conflicts, so reusing a hash through a correction does not replace the stored
        // owner.
        return session.Db.Write(() => { foreach (var hash in hashes) { if (session.Db.Scalar("SELECT transfer_id FROM payment_evidence WHERE hash=$h", ("$h", hash)) is string owner && !ReplacesEvidenceOwner(owner, input.CorrectsId)) throw new InvalidOperationException("同一付款凭证已经登记，请打开原记录确认，不能重复记账。"); session.Db.Execute("INSERT OR IGNORE INTO payment_evidence VALUES($h,$i)", ("$h", hash), ("$i", next.Id)); } if (input.CorrectsId is not null) Append("correction", input.CorrectsId, plan.OrderId, next.Id, "关联更正收付款", actor); Append("transfer", next.Id, plan.OrderId, next, "登记付款信息（尚未银行确认）", actor); Append("submission", submissionId, plan.OrderId, next.Id, "保存付款防重标识", actor); return next; });
        }
    }
    /// <summary>The only operation that may mark a payment/receipt bank-confirmed.</summary>
    public Transfer ConfirmTransfer(string id, string bankReference, string proofAttachment, string reason) { lock (session.Gate) { var actor = session.Auth.Require(Permission.ManageBank); var old = Get<Transfer>("transfer", id)!; var plan = Get<PaymentPlan>("plan", old.PlanId)!; CurrentOnly(plan.OrderId, plan.BaselineId); if (old.Status == TransferStatus.BankConfirmed) return old; if (old.Status == TransferStatus.Reversed) throw new InvalidOperationException("原记录已撤销，请建立新的实际收付记录。"); Required(bankReference, "唯一银行流水号"); bankReference = bankReference.Trim().Normalize().ToUpperInvariant(); Required(reason, "银行到账/实际支付确认依据"); var accountRevision = (session.Banks.ListApproved().SingleOrDefault(b => b.Id == old.BankId && b.Currency == old.Currency) ?? throw new InvalidOperationException("银行账户已停用或币种不适用。")).Revision; if (accountRevision != old.BankSnapshot?.Revision) throw new InvalidOperationException("银行账户资料已变化，请核对并重新登记。"); var hash = Files([proofAttachment]).Single(); var before = Balance(plan.Id, old.PartId); if (Converted(old, plan) > before.Difference) Required(old.Note, "超额收付款处理原因");
        // The proof hash may stay with this transfer or pass along a correction chain; otherwise
        // it must be unused. The normalized bank reference must be new for this account. The
        // confirmed version adds the proof to the attachments without duplicates, appends the
        // reason to the note, and stamps the confirming user and time.
        return session.Db.Write(() => { if (session.Db.Scalar("SELECT transfer_id FROM payment_evidence WHERE hash=$h", ("$h", hash)) is string owner && owner != id && !ReplacesEvidenceOwner(owner, old.CorrectsId)) throw new InvalidOperationException("银行凭证已用于另一笔付款。"); session.Db.Execute("INSERT OR IGNORE INTO payment_evidence VALUES($h,$i)", ("$h", hash), ("$i", id)); if (session.Db.Scalar("SELECT transfer_id FROM payment_references WHERE bank_id=$b AND reference=$r", ("$b", old.BankId), ("$r", bankReference)) is string seen && !ReplacesEvidenceOwner(seen, old.CorrectsId)) throw new InvalidOperationException("银行流水已经确认，不能重复入账。"); session.Db.Execute("INSERT OR IGNORE INTO payment_references VALUES($b,$r,$i)", ("$b", old.BankId), ("$r", bankReference), ("$i", id)); var next = old with { Status = TransferStatus.BankConfirmed, BankReference = bankReference, ConfirmedBy = actor.Id, ConfirmedUtc = Now, Attachments = old.Attachments.Union([proofAttachment]).ToArray(), Note = old.Note + "\n" + reason }; Append("transfer", id, plan.OrderId, next, "确认银行到账/实际付款", actor); session.Orders.SyncFulfillment(plan.OrderId, "银行确认收付", false, actor); return next; });
    } }
    /// <summary>Reverses a bank-confirmed record while preserving the original version.</summary>
    public void ReverseTransfer(string id, string reason) { lock (session.Gate) { var actor = session.Auth.Require(Permission.ManageBank); var t = Get<Transfer>("transfer", id)!; var p = Get<PaymentPlan>("plan", t.PlanId)!; Editable(p.OrderId); Required(reason, "撤销或修正原因"); if (t.Status == TransferStatus.Reversed) return; session.Db.Write(() => { Append("transfer", id, p.OrderId, t with { Status = TransferStatus.Reversed, Note = t.Note + "\n撤销：" + reason }, "撤销收付款，原记录保留", actor); session.Orders.SyncFulfillment(p.OrderId, "收付款已撤销，请检查生产闸门", true, actor); return 0; }); } }
    /// <summary>Calculates received/paid, difference, and current status from confirmed records only.</summary>
    public PaymentBalance Balance(string planId, string? partId = null) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); var p = Get<PaymentPlan>("plan", planId)!; if (partId is not null && !p.Parts.Any(x => x.Id == partId)) throw new ArgumentException("分期不存在。"); var due = p.Parts.Where(x => partId is null || x.Id == partId).Sum(x => x.Amount); var received = Transfers(p.OrderId).Where(t => t.Status == TransferStatus.BankConfirmed).Select(t => { var allocation = Read<PaymentAllocation>("allocation", null, t.Id).LastOrDefault()?.Data; return (t, planId: allocation?.PlanId ?? t.PlanId, partId: allocation?.PartId ?? t.PartId, rate: allocation?.Rate ?? t.Rate); }).Where(x => x.planId == p.Id && (partId is null || x.partId == partId)).Sum(x => Converted(x.t with { Rate = x.rate }, p)); var explanation = Read<string>("difference", null, p.Id + ":" + (partId ?? "all")).LastOrDefault()?.Data ?? ""; return new(due, received, due - received, p.Currency, received == 0 ? "尚未确认到账" : received < due ? "未足额（请确认原因）" : received > due ? "超额（请记录处理）" : "已足额", explanation); } }
    /// <summary>Records a categorized difference explanation without recording a payment.</summary>
    public void ExplainDifference(string planId, string partId, string category, string reason) { lock (session.Gate) { var actor = Actor(); var p = Get<PaymentPlan>("plan", planId)!; Editable(p.OrderId); Balance(planId, partId); if (!new[] { "银行手续费", "客户少付", "另一笔汇款中", "双方调整", "多收待处理", "其他" }.Contains(category)) throw new ArgumentException("请选择差额原因。"); Required(reason, "差额处理说明"); session.Db.Write(() => { Append("difference", p.Id + ":" + (partId ?? "all"), p.OrderId, category + "：" + reason, "记录收付款差异原因", actor); return 0; }); } }
    /// <summary>Lists confirmed profit versions.</summary>
    public CurrentProfit[] Profits(string order) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return Latest<CurrentProfit>("profit", order); } }
    /// <summary>Creates immutable profit version from current quote plus actual purchase, logistics, and bank confirmed fees.</summary>
    public CurrentProfit UpdateProfit(string order, ExchangeRate[] rates, bool replaceBankEstimate = false, bool acknowledgeEstimates = false, bool replaceFreightEstimate = false) { lock (session.Gate) { var actor = Actor(); Editable(order); var b = Current(order); var quote = session.Pricing.Get(b.SourceQuoteId)!.Version; var tasks = Tasks(order).Where(t => t.BaselineId == b.Id && t.Mode == SupplyMode.Purchase && t.Status != SupplyStatus.Superseded).ToArray(); var shipments = session.Shipments.List(order); var shipmentCosts = shipments.SelectMany(s => s.Costs.Select(c => (s, c))).ToArray(); if (tasks.Length == 0 && shipmentCosts.Length == 0) throw new InvalidOperationException("暂无已记录的采购成本，请先记录采购任务。");
        // The sales side is rebuilt from the confirmed deal lines at their deal unit prices, so
        // profit follows the confirmed terms rather than the quote's original prices.
        var products = b.Terms.Lines.Select(l => new PricingProduct { ItemId = l.Id, Name = l.Name, EnglishName = l.EnglishName, Specifications = l.Specification, ProductVersionId = l.ProductVersionId, InputQuantity = l.Quantity, InputUnit = l.Unit, OriginalUnit = l.Unit, QuoteUnit = l.Unit, Rule = new PriceRule(PriceMethod.TargetUnitPrice, l.UnitPrice) }).ToArray();
        // Quote purchase costs are dropped for products that have purchase tasks, and all other
        // costs are kept. A shared purchase cost without an item id cannot be split safely, so it
        // stops the update.
        var ids = tasks.Select(t => t.Product.Id).ToHashSet(); var costs = quote.Internal.Input.Costs.Where(c => c.Category != "purchase" || c.ItemId is null || !ids.Contains(c.ItemId)).ToList(); if (costs.Any(c => c.Category == "purchase" && c.ItemId is null)) throw new InvalidOperationException("原报价有共同采购费用，请先核对分摊，不能自动重复计入。");
        foreach (var group in tasks.GroupBy(t => t.Product.Id)) {
            // Remaining is the deal quantity not covered by purchase tasks. A line of 1000 with
            // tasks of 600 leaves 400 to be costed from the quote.
            var line = b.Terms.Lines.Single(l => l.Id == group.Key); var remaining = line.Quantity - group.Sum(t => t.Quantity);
            // Tasks above the deal quantity mean an order change was not carried over correctly.
            if (remaining < 0) throw new InvalidOperationException("采购任务数量超过成交数量，请核对改单承接。");
            // Fully purchased lines use only their actual task costs.
            if (remaining == 0) continue;
            // Unpurchased quantity must take its cost from the quote's own product input.
            var original = quote.Internal.Input.Products.SingleOrDefault(p => p.ItemId == line.Id) ?? throw new InvalidOperationException("未采购部分缺少原成本依据，请补齐报价成本版本。");
            var originalCosts = quote.Internal.Input.Costs.Where(c => c.ItemId == line.Id && c.Category == "purchase").ToArray();
            // Unpurchased quantity is never costed at zero. It needs at least one item purchase
            // cost and a positive original input quantity.
            if (originalCosts.Length == 0 || original.InputQuantity is not > 0) throw new InvalidOperationException("未采购部分没有可靠成本依据，不能当作零成本。");
            // Puts the remaining deal quantity into the quote's input unit so it can be compared
            // with the original input quantity.
            var remainingUnits = PricingCalculator.ConvertQuantity(remaining, line.Unit, original.InputUnit, session.Pricing.Catalog(), null, "");
            // Without a precision context, the remaining quantity is used as is. Otherwise it is
            // converted to the cost's pricing unit, or the purchase role's unit, and divided by
            // Per. For example, 4000 units with Per of 1000 gives 4.
            decimal RemainingInCostUnit(CostItem cost) { var precision = quote.Internal.Input.Precision; if (precision is null) return remainingUnits; var profile = precision.Profiles.Single(p => p.ItemId == line.Id); var target = cost.PricingBasis ?? profile.Roles.Purchase; var conversion = UnitEngine.Convert(remainingUnits, original.InputUnit, target.Unit, precision.Registry, profile); return conversion.Output / target.Per; }
            // Costs that are not per input unit are scaled by share: 500 × 400 / 1000 = 200.
            // Per-input-unit costs are multiplied by the converted quantity: 2 × 4 = 8. The result
            // becomes a total that is estimated, or unknown when the quote had no amount.
            foreach (var cost in originalCosts) costs.Add(cost with { Id = "remaining:" + cost.Id, Amount = cost.Basis != CostBasis.PerInputUnit ? cost.Amount is null ? null : cost.Amount * remainingUnits / original.InputQuantity : cost.Amount is null ? null : cost.Amount * RemainingInCostUnit(cost), Basis = CostBasis.Total, Certainty = cost.Amount is null ? CostCertainty.Unknown : CostCertainty.Estimated, Source = "沿用报价 " + quote.Id + " 未采购部分", Notes = "按剩余数量分摊原成本；仍为预估，规格变化后需重新核对。" });
        }
        // Adds each task's unrounded purchase amount (quantity in purchase units times unit cost)
        // in the task currency. It counts as actual only when the cost was confirmed, and the date
        // is the local current day.
        foreach (var task in tasks) costs.Add(new CostItem { Id = "actual:" + task.Id, ItemId = task.Product.Id, Category = "purchase", Amount = SupplyRawAmount(task), Currency = task.Currency, Certainty = task.CostConfirmed ? CostCertainty.Actual : CostCertainty.Estimated, Source = "采购任务 " + task.Id, Date = DateOnly.FromDateTime(DateTime.Today), Notes = "内部成本，不进入客户文档" });
        // Fees from confirmed transfers replace the quote's bank estimate only when the caller
        // sets replaceBankEstimate; otherwise the update stops, so fees are not counted twice.
        var transfers = Transfers(order).Where(t => t.Status == TransferStatus.BankConfirmed && t.BankFee > 0).ToArray(); if (transfers.Length > 0) { if (costs.Any(c => c.Category == "bank")) { if (!replaceBankEstimate) throw new InvalidOperationException("报价已有银行费用，请确认已登记费用覆盖原预估后再替换，避免重复计入。"); costs.RemoveAll(c => c.Category == "bank"); } }
        // A fee in the deal currency is used as is. Otherwise the transfer's rate must target the
        // deal currency: a fee of 25 at a rate of 7.2 adds 180.
        foreach (var t in transfers) { var fee = t.Currency == b.Terms.Currency ? t.BankFee : t.Rate is { To: var to } rate && to == b.Terms.Currency ? t.BankFee * rate.Rate : throw new InvalidOperationException("历史银行费缺少当前成交币种换算依据，请核对后再更新利润。"); costs.Add(new CostItem { Id = "fee:" + t.Id, Category = "bank", Amount = fee, Currency = b.Terms.Currency, Certainty = CostCertainty.Actual, Source = "银行确认 " + t.Id, Date = t.Date, Allocation = AllocationMethod.Equal }); }
        // Shipment costs follow the same rule as bank fees.
        if (shipmentCosts.Length > 0) {
            if (costs.Any(c => c.Category == "freight")) {
                // Replacing the quote's freight estimate needs the caller's explicit flag, since
                // recorded shipments may not cover all of the order's freight.
                if (!replaceFreightEstimate) throw new InvalidOperationException("报价已有预计国际运费，请先确认已登记各批费用覆盖整个订单运费，才能替换；部分批次请保留剩余费用依据。");
                costs.RemoveAll(c => c.Category == "freight");
            }
            // Each shipment cost is converted to the deal currency with its own frozen rate and
            // spread equally. Its source names the shipment id and version.
            foreach (var item in shipmentCosts) { var cost = item.c; var converted = cost.Currency == b.Terms.Currency ? cost.Amount : cost.Rate is { To: var to } rate && to == b.Terms.Currency ? cost.Amount * rate.Rate : throw new InvalidOperationException("物流费用缺少当前成交币种的冻结汇率，请核对。"); costs.Add(new CostItem { Id = "logistics:" + item.s.Id + ":" + cost.Id, Category = "freight", Amount = converted, Currency = b.Terms.Currency, Certainty = CostCertainty.Actual, Source = "Shipment " + item.s.Id + " V" + item.s.Version, Date = cost.Date, Allocation = AllocationMethod.Equal }); }
        }
        // When the quote had no unit precision but the deal does, per-input-unit costs are priced
        // per one of the quote's input unit, so older quote costs still fit the deal's precision
        // model.
        if (quote.Internal.Input.Precision is null && b.Terms.Precision is not null) costs = costs.Select(c => c.Basis != CostBasis.PerInputUnit || c.ItemId is null ? c : c with { PricingBasis = new PricingBasis(quote.Internal.Input.Products.Single(p => p.ItemId == c.ItemId).InputUnit, 1) }).ToList();
        // Starts from the quote's calculation input and swaps in deal products, rebuilt costs, the
        // given rates, the acknowledgement flag, and the deal's currency, trade term and place.
        var input = quote.Internal.Input with { Precision = b.Terms.Precision ?? quote.Internal.Input.Precision, Products = products, Costs = [.. costs], EstimatesAcknowledged = acknowledgeEstimates, Rates = rates, Currency = b.Terms.Currency, TradeTerm = b.Terms.TradeTerm, NamedPlace = b.Terms.NamedPlace };
        // Each product's sales role becomes its base quantity per 1, so the rebuilt unit prices
        // apply to the deal quantity as entered.
        if (input.Precision is { } profitPrecision) input = input with { Precision = profitPrecision with { Profiles = profitPrecision.Profiles.Select(p => p with { Roles = p.Roles with { Sales = new(p.Roles.BaseQuantity, 1) } }).ToArray() } };
        // The minimum-price block is turned off because this only measures profit and does not
        // approve a price. Any calculation error stops the update with all messages joined.
        var catalog = session.Pricing.Catalog(); var policy = session.Pricing.Policy() with { BlockBelowMinimum = false }; var result = PrecisionCalculator.Calculate(input, catalog, policy); if (result.Errors.Length > 0) throw new InvalidOperationException(string.Join("\n", result.Errors));
        // Stores the quote's original profit next to the recalculated one, the full calculation
        // inputs, and the newest version of each supply and transfer record. Shipments that
        // carried costs are listed with their versions.
        var value = new CurrentProfit(Id(), order, b.Id, quote.Id, quote.Internal.Result.Profit, result.Profit, b.Terms.Currency, new(input, catalog, policy, result, result.CalculationVersion), [.. tasks.Select(t => t.Id), .. shipmentCosts.Select(l => l.s.Id + ":" + l.c.Id)], Now, [.. SourceVersions(order).Where(r => r.Kind is "supply" or "transfer").GroupBy(r => (r.Kind, r.Id)).Select(g => g.Last()), .. shipments.Where(s => s.Costs.Length > 0).Select(s => new BusinessSourceVersion("shipment", s.Id, s.Version, s.OrderId, s.BaselineId))]);
        // Profit snapshots are never edited; each update adds a new profit record.
        return session.Db.Write(() => { Append("profit", value.Id, order, value, "根据实际采购及银行费用更新预计利润", actor); return value; });
    } }
    /// <summary>Converts a task quantity into the frozen purchase unit of its product, or keeps legacy units when none are frozen.</summary>
    internal UnitConversion SupplyQuantity(SupplyTask task) { if (task.PurchaseUnits is null) return new(task.Quantity, task.Product.Unit, task.Quantity, task.Product.Unit, UnitTrust.Confirmed, [], "旧采购单位含义保持"); var profile = task.PurchaseUnits.Profiles.Single(p => p.ItemId == task.Product.Id); var conversion = UnitEngine.Convert(task.Quantity, task.Product.Unit, profile.Roles.Purchase.Unit, task.PurchaseUnits.Registry, profile); return conversion with { Output = conversion.Output / profile.Roles.Purchase.Per }; }
    /// <summary>
    /// Legacy-unit costs must pass Money's 12-decimal limit. Costs in frozen purchase units only
    /// need to be positive and no greater than MaximumTotal.
    /// </summary>
    void SupplyMoney(decimal value, PrecisionContext? units) { if (units is null) Money(value); else if (value <= 0 || value > PricingCalculator.MaximumTotal) throw new ArgumentException("采购金额必须为有效正数且不超过10^18。"); }
    /// <summary>
    /// Multiplies the task quantity, converted to purchase units, by the unit cost without
    /// rounding. Callers round where the amount becomes payable.
    /// </summary>
    internal decimal SupplyRawAmount(SupplyTask task) => SupplyQuantity(task).Output * task.UnitCost!.Value;
    /// <summary>Lists supply tasks.</summary>
    public SupplyTask[] Tasks(string order) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return Latest<SupplyTask>("supply", order); } }
    /// <summary>Returns immutable supply-task versions.</summary>
    public FulfillmentVersion<SupplyTask>[] TaskHistory(string id) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); return Read<SupplyTask>("supply", id: id); } }
    /// <summary>Creates a supply task from the current deal baseline.</summary>
    public SupplyTask CreateTask(SupplyTask input) { lock (session.Gate) { var actor = Actor(); CurrentOnly(input.OrderId, input.BaselineId); var b = Current(input.OrderId); var cfg = Configuration(input.OrderId) ?? throw new InvalidOperationException("请先选择备货方式。"); if (input.Mode == SupplyMode.Mixed || !Enum.IsDefined(input.Mode) || cfg.Mode != SupplyMode.Mixed && cfg.Mode != input.Mode) throw new ArgumentException("任务方式与订单备货安排不符，混合方式需逐项选择生产/采购/现货。"); var line = b.Terms.Lines.SingleOrDefault(l => l.Id == input.Product.Id) ?? throw new ArgumentException("产品不属于当前成交版本。"); Quantity(input.Quantity); if (input.Quantity + Tasks(b.OrderId).Where(t => t.BaselineId == b.Id && t.Product.Id == line.Id && t.Status != SupplyStatus.Superseded).Sum(t => t.Quantity) > line.Quantity) throw new ArgumentException("多个备货任务合计超过该产品成交数量。"); Files(input.Attachments); foreach (var sid in input.ApprovedSamples) { var s = Get<SampleRecord>("sample", sid)!; if (s.OrderId != input.OrderId || s.Product.Id != line.Id || s.Status != SampleStatus.Approved || !b.Terms.Samples.Contains(sid)) throw new ArgumentException("样品须属于本订单产品且已确认并引用到当前成交条件。"); }
        // When the arrangement requires samples, at least one approved, referenced sample is
        // needed. Purchase tasks also need an enabled supplier, a unit cost, a valid currency and
        // payment terms.
        if (cfg.SamplesRequired && input.ApprovedSamples.Length == 0) throw new ArgumentException("本订单需要客户确认样品，请先确认并通过订单变更引用。"); MasterRecord? supplier = null; if (input.Mode == SupplyMode.Purchase) { supplier = session.Masters.Search("supplier").SingleOrDefault(s => s.Id == input.SupplierId && s.Enabled) ?? throw new ArgumentException("请选择有效供应商。"); if (input.UnitCost is null) throw new ArgumentException("请填写采购单价。"); SupplyMoney(input.UnitCost.Value, input.PurchaseUnits); Currency(input.Currency); Required(input.PaymentTerms, "供应商付款条件"); }
        // Frozen purchase units must serialize exactly like the deal's precision rules and be
        // valid for the order. A cost can be marked confirmed only if the conversion is itself
        // confirmed rather than estimated.
        if (input.PurchaseUnits is { } units) { if (input.Mode != SupplyMode.Purchase || Json(units) != Json(b.Terms.Precision)) throw new ArgumentException("采购单位必须引用当前成交冻结的单位规则。"); session.Units.ValidateContext(input.OrderId, units, false); var purchase = SupplyQuantity(input with { Product = line }); if (input.CostConfirmed && purchase.Trust != UnitTrust.Confirmed) throw new ArgumentException("预估重量换算不能标记已确认采购成本。"); }
        // The purchase contract is the manufacturer's bilateral source of truth.  A downstream record may store the same values,
        // but it cannot silently introduce a second materially different purchase agreement.
        if (input.Mode == SupplyMode.Purchase && session.Negotiation.Current(input.OrderId) is not null) { var proc = session.Contracts.ProductionSource(input.OrderId, input.SupplierId); var pl = proc.Lines.SingleOrDefault(l => l.ItemId == line.Id) ?? throw new ArgumentException("采购合同未包含该产品。"); if (input.UnitCost != pl.Price || input.Currency != pl.Currency || input.PaymentTerms != proc.Terms.Payment || input.PlannedDate != proc.Terms.DeliveryDate) throw new ArgumentException("生产/采购任务必须承接当前厂家确认的采购合同价格、付款及交期。"); }
        // The stored task takes its product, quality and packing from the current terms, starts at
        // zero completed in NotStarted, and keeps the first planned date. The supplier version is
        // the first entry returned by Versions.
        var next = input with { Id = Id(), Product = line, SupplierSnapshot = supplier, SupplierVersionId = supplier is null ? null : session.Masters.Versions(supplier.Id).First().Id, Completed = 0, Status = SupplyStatus.NotStarted, PreviousTaskId = null, Quality = b.Terms.Quality, Packing = b.Terms.Packing, OriginalPlannedDate = input.PlannedDate };
        // The order is told that a new task needs handling.
        return session.Db.Write(() => { Append("supply", next.Id, next.OrderId, next, "建立备货任务", actor); session.Orders.SyncFulfillment(next.OrderId, "新增备货任务需要处理", true, actor); return next; });
    } }
    /// <summary>Returns the current explicit gate block, or empty when production action may proceed.</summary>
    public string GateReason(string taskId) { lock (session.Gate) { session.Auth.Require(Permission.ReadEnterprise); var task = Get<SupplyTask>("supply", taskId)!; var current = session.Baselines.Current(task.OrderId)?.Data; if (current?.Id != task.BaselineId || task.Status == SupplyStatus.Superseded) return "旧成交任务不能继续，请核对订单变更并承接。"; try { session.Readiness.CheckReady(task.OrderId, "goods_ready"); } catch (InvalidOperationException error) { return error.Message; } var specs = session.ProductSpecs.Blocks(task.OrderId, SpecStage.BeforeProduction); if (specs.Length > 0) return "生产前规格待确认：" + string.Join("；", specs); if (task.Mode == SupplyMode.Stock) return ""; var overridden = Read<GateOverride>("override", task.OrderId).Any(x => x.Data.BaselineId == current.Id && x.Data.TaskId == taskId); if (overridden) return ""; var cfg = Configuration(task.OrderId); if (cfg?.GateConfirmed != true || Read<string>("config-baseline", task.OrderId).LastOrDefault()?.Data != current.Id) return "请先明确生产前需要收到哪笔款；未知不能视为已付款。"; var plan = Plans(task.OrderId).SingleOrDefault(p => p.Direction == MoneyDirection.Receivable && p.BaselineId == current.Id); if (cfg.ProductionPaymentParts.Any(id => plan is null || !plan.Parts.Any(p => p.Id == id) || Balance(plan.Id, id).Difference > 0)) return "生产前付款尚未银行确认足额到账；付款声明或凭证不等于到账。"; return ""; } }
    /// <summary>Returns the first current production or procurement block; stock-only orders return empty.</summary>
    internal string? FlowBlock(string order) { var tasks = Tasks(order).Where(t => t.Status != SupplyStatus.Superseded).ToArray(); if (tasks.Length == 0) return null; foreach (var task in tasks) { var reason = GateReason(task.Id); if (reason.Length > 0) return reason; } return tasks.Any(t => t.Status == SupplyStatus.Problem) ? "备货存在数量差异或问题，请核对处理安排。" : null; }
    /// <summary>Requires every production/procurement task to be actually complete; currently blocked work is incomplete, not blocked in closure.</summary>
    internal string? CompletionReason(string order) { var flowBlock = FlowBlock(order); if (flowBlock is not null) return flowBlock; return Tasks(order).Any(t => t.Status != SupplyStatus.Superseded && (t.Status != SupplyStatus.Complete || t.Completed != t.Quantity)) ? "备货尚未全部完成，请先更新实际进度；正常进行中不是错误。" : null; }
    /// <summary>Records an administrator human override without changing contract status or production results.</summary>
    public void OverrideGate(string taskId, string reason) { lock (session.Gate) { var actor = session.Auth.Require(Permission.ManageBank); var task = Get<SupplyTask>("supply", taskId)!; CurrentOnly(task.OrderId, task.BaselineId); Required(reason, "管理员人工覆盖原因"); session.Db.Write(() => { Append("override", Id(), task.OrderId, new GateOverride(task.BaselineId, taskId, reason), "管理员覆盖生产付款闸门", actor); session.Orders.SyncFulfillment(task.OrderId, "管理员覆盖闸门", false, actor); return 0; }); } }
    /// <summary>Updates a supply task transparently.</summary>
    public SupplyTask UpdateProgress(string id, SupplyStatus status, decimal completed, string reason, string differenceAction = "", DateOnly? revisedDate = null, string[]? attachments = null, bool qualityConfirmed = false, bool packingConfirmed = false) { lock (session.Gate) { var actor = Actor(); var old = Get<SupplyTask>("supply", id)!; CurrentOnly(old.OrderId, old.BaselineId); if (old.Status is SupplyStatus.Complete or SupplyStatus.Superseded) throw new InvalidOperationException("已结束任务不可改写，客户改单请走订单变更。"); if (status == SupplyStatus.Superseded || !Enum.IsDefined(status)) throw new ArgumentException("任务状态无效。"); Quantity(completed, true); if (completed < old.Completed || completed > old.Quantity) throw new ArgumentException("已完成数量不能减少或超过任务数量，错误记录需保留原因另行核对。"); Required(reason, "进度说明"); Files(attachments ?? old.Attachments); if (status is SupplyStatus.InProgress or SupplyStatus.Complete || completed > old.Completed) { var blocked = GateReason(id); if (blocked.Length > 0) throw new InvalidOperationException(blocked); } if (status == SupplyStatus.Delayed && (revisedDate is null || revisedDate == old.PlannedDate)) throw new ArgumentException("延期请填写新的计划日期及原因，不会编造日期。"); if (status == SupplyStatus.Complete && completed != old.Quantity) { var actions = new[] { "补生产", "少发（待客户确认）", "分批", "其他" }; if (!actions.Contains(differenceAction)) throw new ArgumentException("数量存在差异，请选择处理安排并说明原因。"); }
        // Finishing stock does not pass through the payment gate, so quality and packing
        // confirmations must be given explicitly.
        if (status == SupplyStatus.Complete && old.Mode == SupplyMode.Stock) { if (!qualityConfirmed || !packingConfirmed) throw new ArgumentException("现货仍需记录数量、质量和包装确认依据。"); }
        // Completing short is stored as Problem. With 90 of 100 and Complete requested, the task
        // becomes Problem and keeps the reason as DifferenceReason. Only Delayed replaces the
        // planned date.
        var next = old with { Status = status == SupplyStatus.Complete && completed < old.Quantity ? SupplyStatus.Problem : status, Completed = completed, Note = reason, PlannedDate = status == SupplyStatus.Delayed ? revisedDate : old.PlannedDate, DifferenceReason = completed != old.Quantity ? reason : "", DifferenceAction = differenceAction, Attachments = attachments ?? old.Attachments };
        // The flag passed to SyncFulfillment comes from the requested status: true for Delayed or
        // Problem.
        return session.Db.Write(() => { Append("supply", id, old.OrderId, next, "记录备货进度：" + status, actor); session.Orders.SyncFulfillment(old.OrderId, status == SupplyStatus.Delayed ? "生产采购延期：" + reason : "更新备货进度", status is SupplyStatus.Delayed or SupplyStatus.Problem, actor); return next; });
    } }
    /// <summary>Creates a reconciled replacement task; old statements are not continued against the new deal.</summary>
    public SupplyTask CarryTask(string id, decimal quantity, string reason) { lock (session.Gate) { var actor = Actor(); var old = Get<SupplyTask>("supply", id)!; Editable(old.OrderId); var b = Current(old.OrderId); if (old.BaselineId == b.Id || old.Status == SupplyStatus.Superseded) throw new InvalidOperationException("只承接尚未处理的旧成交任务。"); Required(reason, "改单后的承接核对说明"); Quantity(quantity); var line = b.Terms.Lines.SingleOrDefault(l => l.Id == old.Product.Id) ?? throw new InvalidOperationException("产品已取消，不能继续生产，请先记录剩余品处理安排。"); if (quantity < old.Completed) throw new InvalidOperationException("高风险：新计划小于已生产数量，请先与客户核对剩余品处理；禁止隐藏已生产数量。"); if (quantity + Tasks(old.OrderId).Where(t => t.BaselineId == b.Id && t.Product.Id == line.Id && t.Status != SupplyStatus.Superseded).Sum(t => t.Quantity) > line.Quantity) throw new ArgumentException("承接数量超过当前成交数量。"); var next = old with { Id = Id(), PreviousTaskId = old.Id, BaselineId = b.Id, Product = line, Quantity = quantity, Quality = b.Terms.Quality, Packing = b.Terms.Packing, Status = SupplyStatus.NotStarted, Note = reason }; return session.Db.Write(() => { Append("supply", old.Id, old.OrderId, old with { Status = SupplyStatus.Superseded }, "改单承接：" + reason, actor); Append("supply", next.Id, next.OrderId, next, "建立改单承接任务", actor); return next; }); } }
    /// <summary>Updates actual purchase cost without silently rewriting historical quotes.</summary>
    public void UpdatePurchaseCost(string id, decimal price, string currency, string reason, bool confirmed = false) { lock (session.Gate) { var actor = Actor(); var old = Get<SupplyTask>("supply", id)!; CurrentOnly(old.OrderId, old.BaselineId); if (old.Mode != SupplyMode.Purchase) throw new ArgumentException("仅采购任务记录供应商成本。"); SupplyMoney(price, old.PurchaseUnits); if (confirmed && SupplyQuantity(old).Trust != UnitTrust.Confirmed) throw new ArgumentException("预估换算不能冒充实际采购成本。"); Currency(currency); Required(reason, "采购价变化依据");
        // Once a payable exists, only a confirmed price in the same currency can change it.
        // Changing currency would need a new agreement rather than an overwrite.
        var plans = Plans(old.OrderId).Where(p => p.TaskId == id).ToArray(); if (plans.Length > 0 && (!confirmed || currency != old.Currency)) throw new InvalidOperationException("已有应付计划时需明确确认同币种价格调整；跨币种重新协商不可直接覆盖。");
        // Stores the new price as a task version first, then adds a new version of each linked
        // payable plan.
        session.Db.Write(() => { Append("supply", id, old.OrderId, old with { UnitCost = price, Currency = currency, CostConfirmed = confirmed }, "供应商采购价变化：" + reason, actor); foreach (var plan in plans) {
// Recomputes the payable from the new price with the same rounding and split as CreatePayable.
// Part ids and percentages stay the same, and the last part absorbs the rounding remainder. A
// total of 2000.00 split 30/70 gives 600.00 and 1400.00.
var digits = session.Pricing.Catalog().Currencies.Single(c => c.Code == currency).Digits; var rawTotal = SupplyRawAmount(old with { UnitCost = price }); var rounding = UnitEngine.Round(rawTotal, digits, old.PurchaseUnits?.Rounding ?? new RoundingPolicy("ROUND-1.0", MidpointRounding.AwayFromZero), "payable:" + plan.Id); var total = rounding.After; Money(total); decimal allocated = 0; var parts = plan.Parts.Select((part, i) => { var amount = i == plan.Parts.Length - 1 ? total - allocated : PricingCalculator.Round(total * part.Percent / 100, digits); allocated += amount; return part with { Amount = amount }; }).ToArray(); Append("plan", plan.Id, plan.OrderId, plan with { Parts = parts, Rounding = old.PurchaseUnits is null ? null : rounding }, "采购价调整后应付计划新版本：" + reason, actor); } session.Orders.SyncFulfillment(old.OrderId, "采购成本及应付计划已调整，请核对差额", false, actor); return 0; }); } }
}
