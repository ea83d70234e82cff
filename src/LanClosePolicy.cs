/*
 * Decides whether closing the window only hides it in the tray so that connected phones keep
 * their household connection.
 */
namespace CyreMex.Windows;

internal static class LanClosePolicy {
    /// <summary>
    /// Hides only when the user closes the window without choosing Exit, while the phone
    /// connection is on, set to keep running in the background and has at least one device; any
    /// other close reason, such as a Windows shutdown, exits.
    /// </summary>
    internal static bool HideInsteadOfExit(CloseReason reason, bool explicitExit, bool enabled, bool keepInBackground, int devices) =>
        reason == CloseReason.UserClosing && !explicitExit && enabled && keepInBackground && devices > 0;
}
