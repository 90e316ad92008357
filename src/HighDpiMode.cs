using System.Runtime.InteropServices;

namespace System.Windows.Forms;

/// <summary>
/// net48 has no DPI mode setting; only the mode that ApplicationConfiguration asks for is here.
/// </summary>
internal enum HighDpiMode
{
    SystemAware = 1
}

internal static class HighDpiApplicationExtensions
{
    extension(Application)
    {
        /// <summary>
        /// On Windows the process is made DPI-aware; elsewhere there is nothing to set and it
        /// returns false.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode) =>
            mode == HighDpiMode.SystemAware && Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();
}
