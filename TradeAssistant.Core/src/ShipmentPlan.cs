/*
 * Two immutable records hold shipment data: the planned booking, with route, containers and
 * deadlines, and what was recorded at loading.
 */
namespace TradeAssistant.Core;

/// <summary>
/// Strings and the attachment array default to empty rather than null, so initializers may omit
/// them; record equality compares that array by reference, not by contents.
/// </summary>
public sealed record ShipmentPlan
{
    public TransportMode Mode { get; init; }
    public SeaMode Sea { get; init; }
    public string Provider { get; init; } = "";
    public string Origin { get; init; } = "";
    public string Destination { get; init; } = "";
    public string BookingNumber { get; init; } = "";
    public string ContainerType { get; init; } = "";
    public int ContainerCount { get; init; }
    /// <summary>
    /// Nullable, so an unset limit differs from zero.
    /// </summary>
    public decimal? WeightLimitKg { get; init; }
    public DateOnly? LoadingDate { get; init; }
    public DateOnly? DocumentDeadline { get; init; }
    public DateOnly? HandoverDeadline { get; init; }
    public DateOnly? DepartureDate { get; init; }
    public DateOnly? ArrivalDate { get; init; }
    public string[] BookingAttachments { get; init; } = Array.Empty<string>();
    public bool TradeModeConfirmed { get; init; }
    public string TradeModeReason { get; init; } = "";
}

/// <summary>
/// Containers, Seals and Attachments are nullable, unlike the plan's defaulted array, so readers
/// must null-check them.
/// </summary>
public sealed record ShipmentActual(
    ShipmentPacking[] Packing,
    ShippingMarks Marks,
    DateOnly LoadedDate,
    string LoadingPlace,
    string DifferenceReason,
    string[]? Containers,
    string[]? Seals,
    string[]? Attachments);
