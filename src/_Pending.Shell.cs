// TEMPORARY compile placeholders: each helper replaces its own part with the real class.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Win32;
namespace CyreMex.Windows;
#pragma warning disable CS0067
internal sealed class LaunchAnimationControl : Control {
    internal static bool MotionDisabled => throw new NotImplementedException();
    internal event EventHandler? AnimationCompleted;
    internal void StartAnimation() => throw new NotImplementedException();
    internal void SetKitchenReady(bool ready) => throw new NotImplementedException();
}
internal sealed class NativeProgramCleanup {
    internal static NativeProgramCleanup? Start(AppConfiguration configuration) => throw new NotImplementedException();
    internal string? Notice => throw new NotImplementedException();
    internal static string? Feedback(string code) => throw new NotImplementedException();
}
internal static class PrivateApiPolicy { internal static bool BlockExternal(string uri) => throw new NotImplementedException(); }
internal static class LanClosePolicy { internal static bool HideInsteadOfExit(CloseReason reason, bool explicitExit, bool enabled, bool keepInBackground, int devices) => throw new NotImplementedException(); }
internal static class NativeNormalReopenTests { internal static bool ScopeVerified => false; }
internal static class DDriveInstallation {
    internal static bool IsProgramDirectory(string path) => throw new NotImplementedException();
    internal static AppConfiguration? Resolve(string baseDirectory) => throw new NotImplementedException();
    internal static void Require(AppConfiguration configuration) => throw new NotImplementedException();
    internal static void ConfigureChild(ProcessStartInfo start) => throw new NotImplementedException();
    internal static void SetTemporaryPaths(Action<string, string> set) => throw new NotImplementedException();
    internal static void RequireLauncher() => throw new NotImplementedException();
}
