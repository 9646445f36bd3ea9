namespace TradeAssistant.Core;

/// <summary>采集请求：单订单单册。</summary>
public sealed record MaterialRequest(string OrderId, MaterialAudience Audience,
    string Language = "", string Contact = "",
    string? ShipmentId = null, string? ProductId = null, string? SupplierId = null,
    string? ParentMaterialId = null, string? SpecificationVersionId = null);
