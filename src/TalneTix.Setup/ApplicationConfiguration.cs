/// <summary>
/// Applies the standard Windows Forms startup settings: visual styles, GDI text rendering by
/// default, and per-monitor DPI awareness version 2.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Windows Forms 표준 초기화 (Application.EnableVisualStyles 등).
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
    }
}
