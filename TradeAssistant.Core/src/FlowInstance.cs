/*
 * Immutable record linking an order to a flow, with two separate flow-version numbers.
 */
namespace TradeAssistant.Core;

public sealed record FlowInstance(
    string Id,
    string OrderId,
    string SoftwareVersion,
    int CreatedFlowVersion,
    int FlowVersion);
