/*
 * Declares the theme preference and visual role choices, plus contracts for applying a theme to a
 * control and publishing theme changes.
 */
namespace TradeAssistant.Desktop;
public enum ThemePreference { Light, Dark, System }
public enum UiVisualRole { Window, Card, Table, Input, Dialog, PrimaryAction, RiskNotice, Navigation }
public interface IUiThemeRenderer { void Apply(Control control, UiVisualRole role, UiTheme theme); }
public interface IUiThemeProvider { ThemePreference Preference { get; } UiTheme Current { get; } event EventHandler Changed; }
