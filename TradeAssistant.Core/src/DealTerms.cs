using System;
using System.Text.Json.Serialization;
#nullable enable
namespace TradeAssistant.Core;

/// <summary>合同条款。</summary>
public sealed record DealTerms
{
    /// <summary>精度策略上下文；为 null 时序列化忽略。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PrecisionContext? Precision { get; init; }

    /// <summary>产品明细。</summary>
    public DealLine[] Lines { get; init; } = Array.Empty<DealLine>();

    /// <summary>币种代码 (e.g., <c>CNY</c>, <c>USD</c>)。</summary>
    public string Currency { get; init; } = "";

    /// <summary>贸易术语（e.g., <c>CFR</c>, <c>FOB</c>）。</summary>
    public string TradeTerm { get; init; } = "";

    /// <summary>命名目的地（港口/城市全称）。</summary>
    public string NamedPlace { get; init; } = "";

    /// <summary>包装要求（cartons / pallets 等）。</summary>
    public string Packing { get; init; } = "";

    /// <summary>交货条款——例如 <c>"CFR HAMBURG"</c>。</summary>
    public string Delivery { get; init; } = "";

    /// <summary>明确交付日期。</summary>
    public DateOnly? DeliveryDate { get; init; }

    /// <summary>组合付款描述；例如 <c>"30% down, 70% before shipment"</c>。</summary>
    public string Payment { get; init; } = "";

    /// <summary>付款计划分段。</summary>
    public PaymentPart[] PaymentSchedule { get; init; } = Array.Empty<PaymentPart>();

    /// <summary>质量要求。</summary>
    public string Quality { get; init; } = "";

    /// <summary>验收/检验条款（如 "Buyer's inspection on arrival"）。</summary>
    public string Inspection { get; init; } = "";

    /// <summary>样品条款。</summary>
    public string Samples { get; init; } = "";

    /// <summary>其它补充条款。</summary>
    public string Other { get; init; } = "";

    /// <summary>冻结时的银行资料版本号。</summary>
    public int? BankVersion { get; init; }

    /// <summary>冻结时的银行资料稳定 ID。</summary>
    public string BankId { get; init; } = "";

    /// <summary>总价。</summary>
    public decimal Total { get; init; }
}
