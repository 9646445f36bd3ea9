// Desktop shims for Windows Forms members that net48 / Mono's Windows Forms lack (the core's Compat.cs and Polyfill cover the BCL).
namespace TradeAssistant.Desktop;

/// <summary>Stands in for the class the newer Windows Forms SDK generates.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}

internal static class WinFormsCompat
{
    /// <summary>net48's TextBox shows no placeholder; the hint is dropped.</summary>
    extension(TextBox box)
    {
        public string PlaceholderText { set { } }
    }
}
