/*
 * Records describe a versioned cargo snapshot, with its packages, shipping marks and totals, and
 * pair it with an inspection record.
 */
namespace TradeAssistant.Core;

public sealed record ShippingMarks(
    bool CustomerSpecified,
    string Main,
    string Side = "",
    string BoxNumbers = "",
    string Destination = "",
    string Model = "",
    string SpecialLabelRequirements = "");

/// <summary>
/// Record equality compares Quantities by reference, so two totals with equal dictionary contents
/// are not equal.
/// </summary>
public sealed record CargoTotals(int Packages, decimal NetKg, decimal GrossKg, decimal Cbm, Dictionary<string, decimal> Quantities);

public sealed record CargoSnapshot(
    string Id,
    string OrderId,
    int Version,
    string InspectionId,
    string BaselineId,
    CargoPackage[] Packages,
    ShippingMarks Marks,
    CargoTotals Totals,
    string DifferenceReason,
    string Actor,
    string Utc,
    string ModelVersion = "CARGO-1.0");

public sealed record PreparedCargoSource(
    CargoSnapshot Cargo,
    InspectionRecord Inspection,
    bool IsShipped = false)
{
    /// <summary>
    /// Set only through an object initializer; if left unset it is an empty array rather than null.
    /// </summary>
    public PackingPackage[] DocumentPackages { get; init; } = [];
}
