/*
 * A CheckBox subclass with no added members, giving it a distinct type.
 */
namespace TradeAssistant.Desktop;

public sealed class WorkspaceSelection : CheckBox;
