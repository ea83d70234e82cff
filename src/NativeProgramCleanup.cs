/*
 * Removes, in the background after a verified start, the installer-update folders in the
 * profile's Updates folder that nothing else deletes: attempt folders under Attempts whose helper
 * has finished or that have long been abandoned, release folders that publishing moved aside
 * (Releases.previous-*) once a new Releases is in place, and long-abandoned staging folders
 * (Releases.importing-*). Only folders carrying their owner marker (or left empty) are touched,
 * and the marker goes last. Notice tells the user while it works and when something has to wait
 * for the next start.
 */
using System.Text.RegularExpressions;

namespace CyreMex.Windows;

internal sealed class NativeProgramCleanup
{
    /// <summary>
    /// An attempt without result.json, or a staging folder, counts as in use until nothing in it
    /// has changed for this long: the helper's progress window gives up after 35 minutes and an
    /// installer download after 30.
    /// </summary>
    private static readonly TimeSpan Quiet = TimeSpan.FromHours(1);
    private volatile string code = "";

    /// <summary>The notice for the cleanup's current state, or null when there is nothing to say.</summary>
    internal string? Notice => Feedback(code);

    /// <summary>
    /// Starts the cleanup on the thread pool and returns at once; a D-drive installation gets
    /// none.
    /// </summary>
    internal static NativeProgramCleanup? Start(AppConfiguration configuration)
    {
        if (configuration.IsDDriveInstallation) return null;
        var cleanup = new NativeProgramCleanup();
        _ = Task.Run(() => cleanup.code = Run(configuration, () => cleanup.code = "AI_CLEANUP_STARTED"));
        return cleanup;
    }

    /// <summary>
    /// The started code has its own text; retry and another worker share the "next time" text;
    /// complete and unknown codes give null.
    /// </summary>
    internal static string? Feedback(string code) => code switch
    {
        "AI_CLEANUP_STARTED" => "Update complete — finishing cleanup in the background.",
        "AI_CLEANUP_RETRY" or "AI_CLEANUP_OTHER_WORKER" => "Update complete. Cleanup will continue automatically next time.",
        _ => null,
    };

    /// <summary>
    /// Returns the final code. A lock file held open for the run keeps a second worker on the same
    /// profile out; any folder that cannot be removed now makes the result a retry.
    /// </summary>
    private static string Run(AppConfiguration configuration, Action started)
    {
        try
        {
            var updates = Path.Combine(configuration.ProfileDirectory, "Updates");
            if (!Directory.Exists(updates)) return "AI_CLEANUP_COMPLETE";
            UpdatePaths.RequireRealAncestors(updates);
            FileStream worker;
            try
            {
                worker = new FileStream(Path.Combine(updates, ".cleanup-worker"), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException)
            {
                return "AI_CLEANUP_OTHER_WORKER";
            }
            using (worker)
            {
                var attempts = Path.Combine(updates, "Attempts");
                var folders = (Directory.Exists(attempts) ? Directory.GetDirectories(attempts) : [])
                    .Concat(Directory.GetDirectories(updates, "Releases.*")).ToArray();
                // Read after listing, so a folder moved aside by a publish still under way is kept
                // until that publish has put its new Releases in place.
                var released = Directory.Exists(Path.Combine(updates, "Releases"));
                var failed = false;
                var found = false;
                foreach (var folder in folders)
                {
                    try
                    {
                        if (!Stale(configuration, folder, released)) continue;
                        if (!found) started();
                        found = true;
                        Remove(folder);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
                    {
                        failed = true;
                    }
                }
                return failed ? "AI_CLEANUP_RETRY" : "AI_CLEANUP_COMPLETE";
            }
        }
        catch (Exception)
        {
            return "AI_CLEANUP_RETRY";
        }
    }

    /// <summary>
    /// True for a folder this cleanup may remove now; a non-empty folder of a known name without
    /// its owner marker throws, and a folder of any other name is left alone.
    /// </summary>
    private static bool Stale(AppConfiguration configuration, string folder, bool released)
    {
        var name = Path.GetFileName(folder);
        var empty = !Directory.EnumerateFileSystemEntries(folder).Any();
        if (Path.GetFileName(Path.GetDirectoryName(folder)) == "Attempts")
        {
            if (!Regex.IsMatch(name, "^[a-f0-9]{32}$")) return false;
            if (!empty) UpdatePaths.RequireOwnedAttempt(configuration, folder);
            // The helper writes result.json as its last step.
            return File.Exists(Path.Combine(folder, "result.json")) || Idle(folder);
        }
        var moved = Regex.Match(name, "^Releases\\.(previous|importing)-[a-f0-9]{32}$");
        if (!moved.Success) return false;
        if (!empty) NativeSelectedRelease.RequireOwned(folder);
        return moved.Groups[1].Value == "previous" ? released : Idle(folder);
    }

    private static bool Idle(string folder) =>
        Directory.GetFiles(folder).Select(File.GetLastWriteTimeUtc).Append(Directory.GetLastWriteTimeUtc(folder)).Max()
            < DateTime.UtcNow - Quiet;

    /// <summary>
    /// Deletes the folder's files, its owner marker last, then the folder itself without
    /// recursion, so a file in use or an unexpected subfolder stops it.
    /// </summary>
    private static void Remove(string folder)
    {
        UpdatePaths.RequireRealAncestors(folder);
        var markers = new[] { Path.Combine(folder, UpdatePaths.AttemptMarker), Path.Combine(folder, NativeSelectedRelease.Marker) };
        foreach (var file in Directory.GetFiles(folder).OrderBy(markers.Contains))
            File.Delete(file);
        Directory.Delete(folder);
    }
}
