/*
 * Immutable record of one supplier's loading abilities, with version, place, source and date.
 */
using System;

namespace TradeAssistant.Core;

/// <summary>
/// Ability flags are nullable, so each can stay unset.
/// </summary>
public sealed record LoadingCapability(
    string Id,
    int Version,
    string SupplierId,
    bool? ContainerLoading,
    bool? Forklift,
    bool? Palletizing,
    bool? WoodenCase,
    bool? Weighing,
    bool? AccurateDimensions,
    string Place,
    string Source,
    DateOnly Date,
    string Actor = "",
    string Utc = "");
