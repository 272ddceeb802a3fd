/*
 * net48 stand-in: Windows Forms on .NET Framework has neither HighDpiMode nor
 * Application.SetHighDpiMode (DPI awareness comes from the manifest there), so the call in
 * ApplicationConfiguration changes nothing and reports false, as SetHighDpiMode does when the mode
 * cannot be set.
 */
namespace System.Windows.Forms
{
    internal enum HighDpiMode
    {
        PerMonitorV2,
    }
}

internal static class HighDpiModeFallback
{
    extension(System.Windows.Forms.Application)
    {
        public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mode) => false;
    }
}
