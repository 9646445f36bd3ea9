/*
 * A record bundling the unit registry, unit profiles and rounding policy; Engine defaults to
 * "UOM-1.0".
 */
using System.Numerics;

namespace TradeAssistant.Core;

public record PrecisionContext(UnitRegistry Registry,UnitProfile[] Profiles,RoundingPolicy Rounding,string Engine="UOM-1.0");
