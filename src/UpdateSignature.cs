/*
 * The Windows PowerShell that runs the installer handoff scripts, taken by absolute path under the
 * system folder (as the firewall rule does) rather than found through PATH.
 */
namespace CyreMex.Windows;

internal static class UpdateSignature
{
    internal static string PowerShell =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
}
