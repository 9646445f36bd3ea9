/*
 * Records holding shipment packing links, provider price quotes with optional expiry, and incurred
 * logistics costs with an optional exchange rate.
 */
using System;

namespace TradeAssistant.Core;

public sealed record ShipmentPacking(CargoPackage Package, string CargoPackageId);

public sealed record LogisticsQuote(string Id, string Provider, decimal Amount, string Currency, DateOnly Date, DateOnly? ValidUntil, string Note = "");

public sealed record LogisticsCost(string Id, decimal Amount, string Currency, DateOnly Date, string Provider, ExchangeRate? Rate = null);
