/*
 * Immutable records describing packages for load planning; each LoadingBox carries a LoadingRule
 * holding its orientation and stacking settings.
 */
namespace TradeAssistant.Core;

/// <summary>
/// By default a package is upright, not stackable, limited to one layer, and has no MaxTopLoadKg
/// set.
/// </summary>
public sealed record LoadingRule(
    string PackageId,
    LoadingOrientation Orientation = LoadingOrientation.Upright,
    string[]? Allowed = null,
    bool Stackable = false,
    int MaxLayers = 1,
    decimal? MaxTopLoadKg = null,
    string Source = "",
    DateOnly? Date = null);

public sealed record LoadingBox(
    string Id,
    int Count,
    decimal Length,
    decimal Width,
    decimal Height,
    decimal NetKg,
    decimal GrossKg,
    Dictionary<string, decimal> Contents,
    string Source,
    LoadingTrust Trust,
    bool Pallet,
    LoadingRule Rule,
    string Type = "Carton",
    bool ContentsAreTotals = false);
