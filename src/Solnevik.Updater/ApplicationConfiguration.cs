/*
 * Applies WinForms defaults (visual styles, GDI text rendering, system-aware DPI) before any
 * window exists.
 */
using System.Runtime.Versioning;

[SupportedOSPlatform("windows")]
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
