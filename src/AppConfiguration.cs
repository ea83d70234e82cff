/*
 * Describes where the installed program and its per-user data live, and builds every path and
 * address from them. The loopback port is static state shared by all instances; AppOrigin,
 * LaunchAddress and NavigationPolicy read it on each call, so changing it through
 * UseVerifiedIsolatedPort moves the trusted origin too. MutexName gives the per-user
 * single-instance name, and ValidateRuntime checks the runtime files before the build identifier
 * is used.
 */
namespace CyreMex.Windows;

internal sealed record AppConfiguration(
    string BaseDirectory,
    string ProfileDirectory) {
    internal const string ProductName = "CyreMex";
    internal const string NativeVersion = "0.2.15";
    private static int currentPort = 3093;

    internal static int Port => currentPort;
    /// <summary>
    /// The build the installed runtime carries now, read from its BUILD_ID on each call, so after
    /// a content update's runtime swap it is the new build (unlike ContentUpdateStore.BundledBuild,
    /// which stays the signed baseline's build).
    /// </summary>
    internal static string BundledBuild => Installed.ValidateRuntime();

    /// <summary>
    /// Accepts only ports 1024–65535 other than the default, and only once
    /// NativeNormalReopenTests.ScopeVerified is true; otherwise it throws and the current port
    /// stays.
    /// </summary>
    internal static void UseVerifiedIsolatedPort(int port) {
        if (
            !NativeNormalReopenTests.ScopeVerified ||
            port is < 1024 or > ushort.MaxValue ||
            port == 3093
        ) {
            throw new InvalidOperationException(
                "A verified isolated GUI fixture is required.");
        }
        currentPort = port;
    }

    internal static Uri AppOrigin =>
        new($"http://127.0.0.1:{Port}/");

    /// <summary>
    /// For build ID "a b" the build parameter becomes a%20b; only the build ID is escaped, and the
    /// version constant is inserted as is.
    /// </summary>
    internal static string LaunchAddress(string buildId) =>
        new Uri(AppOrigin, "framework").ToString() +
        "?caldevoWindowsVersion=" + NativeVersion +
        "&caldevoWindowsBuild=" + Uri.EscapeDataString(buildId) +
        "&caldevoWindowsUpdateFlow=2";

    internal string RuntimeDirectory =>
        Path.Combine(BaseDirectory, "runtime");

    internal string ServerScript =>
        Path.Combine(RuntimeDirectory, "server.js");

    internal string NodeExecutable =>
        Path.Combine(BaseDirectory, "runtime-tools", "node.exe");

    internal string BuildIdFile =>
        Path.Combine(RuntimeDirectory, ".next", "BUILD_ID");

    internal string BrowserProfile =>
        Path.Combine(ProfileDirectory, "WebView2");

    internal string ServerData =>
        Path.Combine(ProfileDirectory, "ServerData");

    internal bool IsDDriveInstallation =>
        DDriveInstallation.IsProgramDirectory(BaseDirectory);

    internal static AppConfiguration Installed {
        get {
            var baseDirectory = Path.GetFullPath(AppContext.BaseDirectory);
            // When DDriveInstallation.Resolve returns null, user data goes to a CyreMex folder
            // under the user's local application data folder.
            return DDriveInstallation.Resolve(baseDirectory) ?? new(
                baseDirectory,
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "CyreMex"));
        }
    }

    internal static string MutexName {
        get {
            // The Local\ prefix limits the name to the current logon session; the appended user
            // SID makes it per user, and a missing SID throws rather than sharing one name.
            var prefix = @"Local\CyreMex.Windows.App.";
            var sid =
                System.Security.Principal.WindowsIdentity.GetCurrent().User?
                    .Value;
            return sid is null
                ? throw new InvalidOperationException(
                    "The Windows user could not be identified.")
                : prefix + sid;
        }
    }

    internal string ValidateRuntime() {
        if (
            !File.Exists(NodeExecutable) ||
            !File.Exists(ServerScript) ||
            !File.Exists(BuildIdFile)
        ) {
            throw new InvalidOperationException(
                "Some CyreMex program files are missing. Run the " +
                ProductName +
                " installer again. Your saved kitchen stays in your Windows " +
                "profile.");
        }

        // Surrounding whitespace is trimmed first; the result must be 1–240 characters with no
        // control characters, otherwise the user is told to reinstall.
        var buildId = File.ReadAllText(BuildIdFile).Trim();
        if (
            buildId.Length is < 1 or > 240 ||
            buildId.Any(char.IsControl)
        ) {
            throw new InvalidOperationException(
                "The CyreMex build identifier is invalid. Reinstall " +
                "this development build.");
        }
        return buildId;
    }
}
