/*
 * Immutable records carry a loading request, groups of packages placed in a container, and each
 * filled container with its totals.
 */
namespace TradeAssistant.Core;

/// <summary>
/// Record equality compares the array members by reference, so two inputs with equal box contents
/// but separate arrays are not equal.
/// </summary>
public sealed record LoadingInput(
    string OrderId,
    string? ShipmentId,
    string Scope,
    LoadingBox[] Boxes,
    string[] Questions,
    int UnitRegistryVersion
);

public sealed record LoadingPlacement(
    string PackageId,
    int Count,
    decimal X,
    decimal Length,
    decimal Width,
    decimal Height,
    int Across,
    int Layers,
    string Orientation
);

public sealed record LoadingBin(
    int Number,
    ContainerSpec Container,
    LoadingPlacement[] Placements,
    decimal NetKg,
    decimal GrossKg,
    decimal Cbm,
    decimal UsedLength
);
