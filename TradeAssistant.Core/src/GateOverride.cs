/*
 * Holds a baseline id, a task id and free-text reason.
 */
namespace TradeAssistant.Core;
public sealed record GateOverride(string BaselineId,string TaskId,string Reason);
