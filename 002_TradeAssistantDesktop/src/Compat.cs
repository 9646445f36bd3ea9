// Desktop shims for Windows Forms members that net48 / Mono's Windows Forms lack (the core's Compat.cs and Polyfill cover the BCL).
using System.Runtime.CompilerServices;

namespace TradeAssistant.Desktop;

/// <summary>Stands in for the class the newer Windows Forms SDK generates.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}

internal static class WinFormsCompat
{
    static readonly ConditionalWeakTable<TextBox, string> placeholders = new();
    /// <summary>net48 TextBox has no placeholder; the text is kept so callers can read it back.</summary>
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => placeholders.TryGetValue(box, out var text) ? text : "";
            set { placeholders.Remove(box); placeholders.Add(box, value ?? ""); }
        }
    }
}
