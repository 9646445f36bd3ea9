/*
 * Immutable description of one workspace step: its stage number, key and title.
 */
namespace TradeAssistant.Desktop;
public sealed record WorkspaceRoute(int Stage,string Key,string Title);
