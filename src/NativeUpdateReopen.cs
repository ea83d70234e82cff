/*
 * The reopened app's side of an installer update. The install helper starts the updated app with
 * --complete-update <handoff.json> and waits up to 60 seconds for reopen-ready.json beside it.
 * Once this window's kitchen is visible, on screen and ready, the file is written atomically with
 * this process's id and start ticks, the running native version and web build, and the three
 * readiness flags the helper checks.
 */
using System.Diagnostics;
using System.Globalization;

namespace CyreMex.Windows;

internal static class NativeUpdateReopen
{
    /// <summary>
    /// The reopen-ready.json path for the handoff.json of an owned update attempt; null when no
    /// handoff was given or it is not one, and the app then opens normally.
    /// </summary>
    internal static string? ReadyFile(AppConfiguration configuration, string? handoff)
    {
        if (handoff is null) return null;
        try
        {
            string metadata = Path.GetFullPath(handoff);
            string attempt = Path.GetDirectoryName(metadata)!;
            if (Path.GetFileName(metadata) != "handoff.json") return null;
            UpdatePaths.RequireOwnedAttempt(configuration, attempt);
            return Path.Combine(attempt, "reopen-ready.json");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// After the window first raises KitchenReady, a UI timer checks every 250 ms whether the
    /// kitchen is loaded and visible and the window on screen, then writes the file once and stops
    /// for good. It also stops after the helper's 60 seconds, on a failure and with the window.
    /// </summary>
    internal static void Attach(MainForm window, AppConfiguration configuration, string? ready)
    {
        if (ready is null) return;
        var timer = new System.Windows.Forms.Timer { Interval = 250 };
        var deadline = DateTime.UtcNow.AddSeconds(60);
        bool checking = false, finished = false;
        void Finish() { finished = true; timer.Stop(); }
        timer.Tick += async (_, _) =>
        {
            if (checking || finished) return;
            checking = true;
            try
            {
                if (DateTime.UtcNow > deadline) { Finish(); return; }
                if (!await window.VisibleKitchenLoadedAsync() || !window.Visible || !window.KitchenOnScreen) return;
                Finish();
                UpdatePaths.RequireOwnedAttempt(configuration, Path.GetDirectoryName(ready)!);
                using Process current = Process.GetCurrentProcess();
                ContentUpdateStore.Json(ready, new
                {
                    passed = true,
                    processId = current.Id,
                    startedTicks = current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture),
                    nativeVersion = AppConfiguration.NativeVersion,
                    buildId = configuration.ValidateRuntime(),
                    visible = true,
                    onScreen = true,
                    kitchenReady = true
                });
            }
            catch { Finish(); }
            finally { checking = false; }
        };
        window.KitchenReady += () => { if (!finished) timer.Start(); };
        window.FormClosed += (_, _) => { timer.Stop(); timer.Dispose(); };
    }
}
