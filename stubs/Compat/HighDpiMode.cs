// Stand-in for Application.SetHighDpiMode and HighDpiMode, which net48 and Mono's WinForms lack. On Windows a
// DPI-aware mode marks the process DPI aware (user32 SetProcessDPIAware); Mono scales nothing, so elsewhere it
// does nothing and answers false.
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class ApplicationHighDpiMode
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) =>
            mode is not (HighDpiMode.DpiUnaware or HighDpiMode.DpiUnawareGdiScaled) && Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
    }
}
