/// <summary>
/// Applies Windows Forms process-wide settings: visual styles, GDI text rendering by default, and
/// per-monitor high-DPI scaling. .NET Framework takes the per-monitor V2 setting from App.config,
/// read when the first window is created.
/// </summary>
internal static class ApplicationConfiguration {
    public static void Initialize() {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(
            false);
    }
}
