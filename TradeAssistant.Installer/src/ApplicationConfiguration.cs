/// <summary>
/// Sets WinForms visual styles, the text rendering default and system-aware DPI; Main calls it
/// before any window opens.
/// </summary>
internal static class ApplicationConfiguration { public static void Initialize(){ System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false); System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);} }
