/*
 * Named colours for canvas, text, navigation and error, warning and success states.
 */
using System.Drawing;
namespace TradeAssistant.Desktop;
public sealed record UiPalette(Color Canvas,Color DialogCanvas,Color Surface,Color Text,Color Muted,Color Navigation,Color NavigationText,Color Error,Color Warning,Color Success);
