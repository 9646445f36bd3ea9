/*
 * Immutable records describe a container loading plan: the computed result, each chosen container,
 * and a versioned plan that bundles input, choices, result and state.
 */
using System.Collections.Generic;

namespace TradeAssistant.Core;
/// <summary>
/// Record equality compares the arrays and the dictionary by reference, not by content.
/// </summary>
public sealed record LoadingResult(LoadingBin[] Bins, Dictionary<string, int> Remaining, int Loaded, int Total, decimal NetKg, decimal GrossKg, decimal Cbm, string[] Warnings, string[] Directions, string Version = "LP-1.0", int TheoreticalMaximum = 0, string[] PlanningBasis = null!, string PlanningPolicy = "PLAN-1.0");
/// <summary>
/// Count defaults to one container of the given spec, and Date stays null unless it is set.
/// </summary>
public sealed record ContainerChoice(ContainerSpec Container, int Count = 1, bool ActualLimits = false, string ConfirmedBy = "", DateOnly? Date = null, string Evidence = "");
public sealed record LoadingPlan(string Id, int Version, string OrderId, string ShipmentId, LoadingInput Input, ContainerChoice[] Choices, LoadingResult Result, LoadingState State, string ConfirmedBy, string Evidence, string Actor, string Utc, string Engine = "LP-1.0", string Registry = "CTR-1.0");
