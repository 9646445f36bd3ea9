// Shims for the Windows Forms members that net48 / Mono's Windows Forms lack; callers keep their code as written.
namespace System.Windows.Forms;
internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
internal static class WinFormsCompat
{
    /// <summary>net48 has no DPI mode switch; the call does nothing.</summary>
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
    /// <summary>net48's folder dialog shows the description inside the dialog, never as its title.</summary>
    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}
