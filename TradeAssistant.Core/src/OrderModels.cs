/*
 * Immutable records describing an order's sample requests and its payment schedule; SampleRecord's
 * string and array members default to empty values rather than null, and a JSON attribute controls
 * how the plan's rounding data is serialized.
 */
using System.Text.Json.Serialization;

namespace TradeAssistant.Core;

/// <summary>
/// 样品请求单。
/// </summary>
public sealed record SampleRecord
{
    public string Id { get; init; } = "";
    public string OrderId { get; init; } = "";
    public string FamilyId { get; init; } = "";
    /// <summary>
    /// A new sample starts at version 1 unless the initializer sets otherwise.
    /// </summary>
    public int Version { get; init; } = 1;
    public string Number { get; init; } = "";
    public OrderItem Product { get; init; } = new OrderItem();
    public string Specification { get; init; } = "";
    public decimal Quantity { get; init; } = 1;
    /// <summary>
    /// Nullable, so an unset fee stays distinct from a fee of zero.
    /// </summary>
    public decimal? Fee { get; init; }
    public string Currency { get; init; } = "";
    public string Courier { get; init; } = "";
    public string Tracking { get; init; } = "";
    public DateOnly? SentDate { get; init; }
    public DateOnly? ConfirmedDate { get; init; }
    public SampleStatus Status { get; init; }
    public string[] Attachments { get; init; } = Array.Empty<string>();
    public string Note { get; init; } = string.Empty;
}

/// <summary>
/// 订单核算所用的回款行。
/// </summary>
public sealed record PaymentDue(
    string Id,
    string? Name,
    decimal Percent,
    decimal Amount,
    string? Trigger,
    DateOnly? DueDate = null
);

/// <summary>
/// 订单回款计划。
/// </summary>
public sealed record PaymentPlan(
    string Id,
    string OrderId,
    string BaselineId,
    MoneyDirection Direction,
    string Counterparty,
    string TaskId,
    string Currency,
    PaymentDue[] Parts,
    string Terms
)
{
    /// <summary>
    /// When Rounding is null the property is left out of written JSON entirely instead of appearing
    /// as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RoundingTrace? Rounding { get; init; }
}
