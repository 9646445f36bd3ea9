/*
 * Immutable record holding a named, versioned flow and its nodes.
 */
namespace TradeAssistant.Core;

public sealed record FlowDefinition(
    int Version,
    string Name,
    NodeDefinition[] Nodes);
