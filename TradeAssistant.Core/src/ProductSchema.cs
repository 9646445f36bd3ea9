/*
 * Immutable records for product specifications: a ProductSchema groups SpecField definitions under
 * an id and version, a ProductVariant names one product configuration, and a SpecValue holds one
 * captured value with its unit, confidence, source and stage.
 */
namespace TradeAssistant.Core;

/// <summary>
/// Unset string and array properties start as empty rather than null, while AllowCustom starts
/// true, Version starts at 1 and Due starts at BeforeDeal.
/// </summary>
public sealed record SpecField
{
    public string Id { get; init; } = "";
    public string Chinese { get; init; } = "";
    public string English { get; init; } = "";
    public string[] Aliases { get; init; } = Array.Empty<string>();
    public SpecDataType Type { get; init; }
    public string UnitType { get; init; } = "";
    public string[] Units { get; init; } = Array.Empty<string>();
    public string[] Options { get; init; } = Array.Empty<string>();
    public bool AllowCustom { get; init; } = true;
    public string Help { get; init; } = "";
    public string Source { get; init; } = "";
    public int Version { get; init; } = 1;
    public SpecStage Due { get; init; } = SpecStage.BeforeDeal;
    public string[] Impacts { get; init; } = Array.Empty<string>();
    public bool CustomerVisible { get; init; }
    public bool Critical { get; init; }
    public bool Primary { get; init; }
    public string Who { get; init; } = "客户 / 厂家";
}

public sealed record ProductSchema(string Id, int Version, string Chinese, string English,
    SpecField[] Fields, string Source, string ContentVersion, string? ProductId = null);

/// <summary>
/// The Utc timestamp is kept as a plain string, not a DateTime.
/// </summary>
public sealed record ProductVariant(string Id, string ProductId, string Name, string Actor, string Utc);
/// <summary>
/// MessageId stays null and Note stays empty unless the caller passes them.
/// </summary>
public sealed record SpecValue(string Value, string Unit, SpecConfidence Confidence, string Source,
    SpecStage Latest, string? MessageId = null, string Note = "");
