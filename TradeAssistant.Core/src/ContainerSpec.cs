/*
 * Immutable record for one container type: dimensions, door opening, reference volume, payload and
 * tare weights, plus source and verification date.
 */
namespace TradeAssistant.Core;

public sealed record ContainerSpec(
    string Code,
    int Version,
    decimal Length,
    decimal Width,
    decimal Height,
    decimal DoorWidth,
    decimal DoorHeight,
    decimal ReferenceCbm,
    decimal PayloadKg,
    decimal TareKg,
    string Source,
    DateOnly VerifiedDate,
    string Note = "",
    string EquipmentClass = "Closed");
