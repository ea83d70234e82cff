/// <summary>
/// Applies Windows Forms process-wide settings: visual styles, GDI text rendering by default, and
/// per-monitor high-DPI scaling.
/// </summary>
internal static class ApplicationConfiguration {
    public static void Initialize() {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(
            false);
        System.Windows.Forms.Application.SetHighDpiMode(
            System.Windows.Forms.HighDpiMode.PerMonitorV2);
    }
}
