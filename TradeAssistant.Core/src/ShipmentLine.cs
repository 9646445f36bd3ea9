/*
 * Value records for one shipment line, tied to an item and a quote line, and for an item's
 * quantity in a package.
 */
namespace TradeAssistant.Core;

public sealed record ShipmentLine(
    string ItemId,
    int QuoteLine,
    decimal Quantity,
    string Unit,
    string Origin,
    bool OriginConfirmed);

public sealed record PackageContent(
    string ItemId,
    decimal Quantity);
