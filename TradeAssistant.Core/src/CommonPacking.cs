/*
 * Immutable record describing one packing option for a product or variant. It holds the units per
 * bag and per case, the dimensions and the weights, and each of these groups carries its own unit
 * string. It also holds supplier confirmation, price inclusion and provenance fields. Being a
 * record, instances compare by value and are changed through with-expressions.
 */
namespace TradeAssistant.Core;

public sealed record CommonPacking
{
    public string Id { get; init; } = "";
    public int Version { get; init; } = 1;
    public string ProductId { get; init; } = "";
    public string? VariantId { get; init; }
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    /// <summary>
    /// Null leaves the count unstated, which is distinct from zero.
    /// </summary>
    public decimal? PerBag { get; init; }
    public decimal? PerCase { get; init; }
    public string QuantityUnit { get; init; } = "";
    public decimal? Length { get; init; }
    public decimal? Width { get; init; }
    public decimal? Height { get; init; }
    public string DimensionUnit { get; init; } = "";
    public decimal? NetWeight { get; init; }
    public decimal? GrossWeight { get; init; }
    public string WeightUnit { get; init; } = "";
    public string? SupplierId { get; init; } = "";
    public bool SupplierConfirmed { get; init; }
    public bool IncludedInPrice { get; init; }
    public string Evidence { get; init; } = "";
    public string Actor { get; init; } = "";
    public string Utc { get; init; } = "";
}
