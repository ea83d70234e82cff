/*
 * Self-test checks of the app shell: the private API and close policies, the D-drive layout
 * rules and the background removal of finished update folders.
 */
using System.Diagnostics;

namespace CyreMex.Windows;

internal static partial class PortableTests {
    /// <summary>
    /// Checks the private API and close predicates, the D-drive layout and its temporary folder,
    /// and background cleanup of update folders. The cleanup runs in the background, so the check
    /// polls up to 100 times at 50 ms, about five seconds, before deciding.
    /// </summary>
    private static async Task ShellChecks(string folder) {
        var app = AppConfiguration.AppOrigin.GetLeftPart(UriPartial.Authority);
        // Same-origin requests pass; other origins are blocked on the private paths even with a
        // query or a percent-encoded segment, while longer path names and data: or blob: URLs are
        // not blocked.
        Check(!PrivateApiPolicy.BlockExternal(app + "/api/household-sync/events") &&
            PrivateApiPolicy.BlockExternal("https://other.example/api/household-sync/events?x=1") &&
            PrivateApiPolicy.BlockExternal("http://localhost:3093/api/import/recipe-timing-refresh") &&
            PrivateApiPolicy.BlockExternal("https://other.example/%61pi/import/recipe-source?id=1") &&
            !PrivateApiPolicy.BlockExternal("https://other.example/api/household-syncs") &&
            !PrivateApiPolicy.BlockExternal("https://other.example/api/import/recipe-page") &&
            !PrivateApiPolicy.BlockExternal("data:text/html,/api/household-sync") &&
            !PrivateApiPolicy.BlockExternal("blob:https://other.example/api/household-sync"),
            "BlockExternal stops other origins from the private API paths only");
        // Only the first call hides; each other case changes one argument: the second flag set,
        // the third or fourth cleared, a count of 0, or a shutdown reason.
        Check(LanClosePolicy.HideInsteadOfExit(CloseReason.UserClosing, false, true, true, 1) &&
            !LanClosePolicy.HideInsteadOfExit(CloseReason.UserClosing, true, true, true, 1) &&
            !LanClosePolicy.HideInsteadOfExit(CloseReason.UserClosing, false, false, true, 1) &&
            !LanClosePolicy.HideInsteadOfExit(CloseReason.UserClosing, false, true, false, 1) &&
            !LanClosePolicy.HideInsteadOfExit(CloseReason.UserClosing, false, true, true, 0) &&
            !LanClosePolicy.HideInsteadOfExit(CloseReason.WindowsShutDown, false, true, true, 1),
            "HideInsteadOfExit hides only a user close with a background phone connection");
        // Resolve takes a lowercase, slash-separated path with a trailing slash and still yields
        // the Program and Data layout.
        var dProgram = DDriveInstallation.Resolve(@"d:/cyremex/PROGRAM/");
        var dEnvironment = LocalSecurity.BuildEnvironment(new AppConfiguration(@"D:\CyreMex\Program", @"D:\CyreMex\Data"), "key");
        var start = new ProcessStartInfo("child");
        DDriveInstallation.ConfigureChild(start);
        // A sibling folder sharing the prefix and the test folder give null; the root and a deeper
        // folder throw; Require throws when the profile is not D:\CyreMex\Data; the four temporary
        // variables point to D:\CyreMex\Temp both in the built environment and in the child's
        // start info.
        Check(dProgram == new AppConfiguration(@"D:\CyreMex\Program", @"D:\CyreMex\Data") &&
            DDriveInstallation.Resolve(@"D:\CyreMexOther\Program") is null && DDriveInstallation.Resolve(folder) is null &&
            Throws<InvalidOperationException>(() => DDriveInstallation.Resolve(@"D:\CyreMex\")) &&
            Throws<InvalidOperationException>(() => DDriveInstallation.Resolve(@"D:\CyreMex\Program\runtime")) &&
            Throws<InvalidOperationException>(() => DDriveInstallation.Require(new AppConfiguration(@"D:\CyreMex\Program", folder))) &&
            !Throws<InvalidOperationException>(() => DDriveInstallation.Require(dProgram!)) &&
            new[] { "TEMP", "TMP", "TMPDIR", "DOTNET_BUNDLE_EXTRACT_BASE_DIR" }.All(name =>
                dEnvironment[name] == @"D:\CyreMex\Temp" && start.Environment[name] == @"D:\CyreMex\Temp"),
            "the D-drive layout is chosen only for its program folder, keeps its profile and temporary folder");

        // A finished attempt and a release moved aside go; a running attempt and the active release stay.
        var profile = Path.Combine(folder, "profile");
        var updates = Path.Combine(profile, "Updates");
        // Creates the folder with its marker text and each listed file holding {}.
        string Folder(string path, string marker, string text, params string[] files) {
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, marker), text);
            foreach (var file in files) File.WriteAllText(Path.Combine(path, file), "{}");
            return path;
        }
        // The finished attempt has result.json and the running one does not; the previous release
        // sits beside the active Releases folder under a suffixed name.
        var finished = Folder(Path.Combine(updates, "Attempts", Guid.NewGuid().ToString("N")), ".cyremex-update-attempt", "CyreMex update attempt v1", "handoff.json", "result.json");
        var running = Folder(Path.Combine(updates, "Attempts", Guid.NewGuid().ToString("N")), ".cyremex-update-attempt", "CyreMex update attempt v1", "handoff.json");
        var previous = Folder(Path.Combine(updates, "Releases.previous-" + Guid.NewGuid().ToString("N")), NativeSelectedRelease.Marker, NativeSelectedRelease.MarkerText, "cyremex-update.json");
        var active = Folder(Path.Combine(updates, "Releases"), NativeSelectedRelease.Marker, NativeSelectedRelease.MarkerText, "cyremex-update.json");
        var cleanup = NativeProgramCleanup.Start(new AppConfiguration(Path.Combine(folder, "program"), profile));
        // Waits while either removable folder exists or Notice is set, so a check failing here
        // means the deadline passed.
        for (var wait = 0; wait < 100 && (Directory.Exists(finished) || Directory.Exists(previous) || cleanup?.Notice is not null); wait++)
            await Task.Delay(50);
        Check(cleanup?.Notice is null && !Directory.Exists(finished) && !Directory.Exists(previous) &&
            Directory.Exists(running) && File.Exists(Path.Combine(active, "cyremex-update.json")),
            "program cleanup removes finished attempts and moved-aside releases only");
    }
}
