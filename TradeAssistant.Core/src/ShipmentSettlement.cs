/*
 * Groups an order's currency and total with its shipment amounts and consistency checks.
 */
namespace TradeAssistant.Core;

/// <summary>
/// Record equality compares the two arrays by reference, not element by element.
/// </summary>
public sealed record ShipmentSettlement(
    string OrderCurrency,
    decimal OrderTotal,
    ShipmentAmount[] Amounts,
    ConsistencyCheck[] Checks);
