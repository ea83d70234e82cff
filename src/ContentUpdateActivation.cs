/*
 * Runs a changes-only content update as a handoff between processes. The running app records its
 * identity in the attempt folder and relaunches its own executable as a helper. The helper waits
 * for that app to exit, takes the shared lifecycle mutex, verifies the signed manifests and file
 * inventories, and swaps runtime directories under a journal. It then relaunches the app in
 * completion mode and polls for a ready.json that the new app's Attach writes once its kitchen is
 * visible and hydrated; the helper alone then retires the journal and prunes. After the helper
 * takes ownership, any failure kills the candidate, and Recover restores the rollback directory
 * and previous manifest.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyreMex.Windows;

internal static class ContentUpdateActivation
{
    /// <summary>
    /// Called by the running app. It writes request.json so the helper can recognise this exact
    /// process by id and start time, then starts the helper hidden with the attempt's folder name
    /// and does not wait for it.
    /// </summary>
    internal static void Start(AppConfiguration configuration, ContentPrepared prepared)
    {
        RequireInstalled(configuration);
        var store = new ContentUpdateStore(configuration);
        var attempt = store.RequireAttempt(prepared.Attempt);
        using var current = Process.GetCurrentProcess();
        // Start time is stored as UTC ticks, so a reused process id with a different start time is
        // rejected later in Apply.
        ContentUpdateStore.Json(Path.Combine(attempt, "request.json"), new { parentProcessId = current.Id, parentStartedTicks = current.StartTime.ToUniversalTime().Ticks, nativeVersion = AppConfiguration.NativeVersion });
        var start = Launch(configuration, "--apply-content-update", Path.GetFileName(attempt));
        start.CreateNoWindow = true;
        // A null from Process.Start is treated as invalid; the handle is disposed at once because
        // the helper runs on its own.
        using var process = Process.Start(start) ?? throw ContentManifest.Invalid();
    }

    /// <summary>
    /// Builds a start for the installed executable in the base directory: no shell, inherited
    /// environment variables that LocalSecurity flags removed, and DDriveInstallation child
    /// settings when that installation applies. Arguments go through ArgumentList, so each is
    /// passed as one argument without manual quoting.
    /// </summary>
    internal static ProcessStartInfo Launch(AppConfiguration configuration, params string[] arguments)
    {
        var executable = Path.Combine(configuration.BaseDirectory, "CyreMex.exe");
        ContentUpdateStore.Safe(executable);
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = configuration.BaseDirectory };
        foreach (var key in start.Environment.Keys.Where(LocalSecurity.IsPrivateOrOverride).ToArray()) start.Environment.Remove(key);
        if (configuration.IsDDriveInstallation) DDriveInstallation.ConfigureChild(start);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return start;
    }

    /// <summary>
    /// Refuses updates unless the app runs from a DDriveInstallation with its baseline file, or
    /// from exactly the per-user Programs folder, compared case-insensitively after trailing
    /// separators are trimmed. In both cases the install marker must be the setup prefix followed
    /// by the bundled build, so a marker left by another build stops the update.
    /// </summary>
    internal static void RequireInstalled(AppConfiguration configuration)
    {
        if (configuration.IsDDriveInstallation)
        {
            DDriveInstallation.Require(configuration);
            var baseline = Path.Combine(configuration.BaseDirectory, ContentUpdateStore.BaselineName);
            ContentUpdateStore.Safe(baseline);
            if (!File.Exists(baseline)) throw ContentManifest.Invalid();
        }
        else
        {
            var programRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CyreMex");
            if (!Path.GetFullPath(configuration.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar)
                .Equals(programRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Install the bootstrap Windows development edition before using changes-only updates.");
        }
        var marker = Path.Combine(configuration.BaseDirectory, ".cyremex-install");
        ContentUpdateStore.Safe(marker);
        if (File.ReadAllText(marker) != "CyreMex Windows Setup - " + ContentUpdateStore.BundledBuild(configuration)) throw ContentManifest.Invalid();
    }

    /// <summary>
    /// Helper entry point: it runs Apply off the UI thread once the form is shown, so Describe has
    /// a handle to post to. The result stays 20 unless Apply returns 0 for a finished update.
    /// </summary>
    internal static int Run(AppConfiguration configuration, string id)
    {
        ApplicationConfiguration.Initialize();
        using var notice = new ContentApplyingForm();
        var result = 20;
        notice.Shown += async (_, _) =>
        {
            result = await Task.Run(() => Apply(configuration, id, notice.Describe));
            notice.Close();
        };
        Application.Run(notice);
        return result;
    }

    /// <summary>
    /// helperOwned becomes true only after helper.json is written, just before Activate. Failures
    /// from then on trigger rollback, while earlier failures only record stopped-safely.
    /// </summary>
    private static int Apply(AppConfiguration configuration, string id, Action<string> describe)
    {
        var store = new ContentUpdateStore(configuration);
        string? attempt = null;
        var helperOwned = false;
        Process? candidate = null;
        try
        {
            DevelopmentUpdateHost.RequireAsync(CancellationToken.None).GetAwaiter().GetResult();
            RequireInstalled(configuration);
            // The id must be exactly 32 lowercase hex characters before it becomes a folder name
            // under attempts, so it cannot carry separators or parent references into
            // Path.Combine.
            if (!Regex.IsMatch(id, "^[a-f0-9]{32}$")) throw ContentManifest.Invalid();
            attempt = store.RequireAttempt(Path.Combine(store.Root, "attempts", id));
            using var request = JsonDocument.Parse(ContentUpdateStore.Read(Path.Combine(attempt, "request.json")));
            var requestRoot = request.RootElement;
            // The request must have exactly these three keys, and its native version must equal
            // the constant that Start wrote.
            ContentManifest.Exact(requestRoot, new[] { "parentProcessId", "parentStartedTicks", "nativeVersion" });
            if (requestRoot.GetProperty("nativeVersion").GetString() != AppConfiguration.NativeVersion) throw ContentManifest.Invalid();
            var parentProcessId = requestRoot.GetProperty("parentProcessId").GetInt32();
            var parentStartedTicks = requestRoot.GetProperty("parentStartedTicks").GetInt64();
            describe("Finishing the current app session. Your saved kitchen stays in its existing profile.");
            // The parent must still have the recorded start time and run the same executable as
            // this helper; the helper then waits up to 90 seconds for it to exit. An
            // ArgumentException from GetProcessById means the parent is already gone, which counts
            // as closed.
            try { using var parent = Process.GetProcessById(parentProcessId); if (parent.StartTime.ToUniversalTime().Ticks != parentStartedTicks || !string.Equals(parent.MainModule?.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) throw ContentManifest.Invalid(); if (!parent.WaitForExit(90000)) throw new InvalidOperationException("The app did not close, so the update was stopped safely."); }
            catch (ArgumentException) { }
            // The shared lifecycle mutex keeps a reopened app out while directories are swapped.
            // An abandoned mutex is still owned by this thread after the exception, so it counts
            // as acquired.
            using var lifecycle = new Mutex(false, AppConfiguration.MutexName);
            bool lifecycleAcquired;
            try { lifecycleAcquired = lifecycle.WaitOne(TimeSpan.FromSeconds(10)); }
            catch (AbandonedMutexException) { lifecycleAcquired = true; }
            // A false wait means another process still held the mutex after 10 seconds.
            if (!lifecycleAcquired) throw new InvalidOperationException("CyreMex was reopened before this update could start. Close it and check again.");
            try
            {
                // A journal left by an earlier interrupted attempt is rolled back first, because
                // Activate refuses to start while a journal exists.
                if (File.Exists(store.Journal)) Recover(configuration, null);
                using var productionKey = ContentManifest.PublicKey();
                var baseline = store.Baseline(productionKey);
                var current = store.Current(baseline, productionKey, true);
                var target = ContentManifest.Parse(ContentUpdateStore.Read(Path.Combine(attempt, "target.json")), productionKey);
                // The target must be acceptable over the baseline and current manifests, and
                // previous.json must carry the installed payload hash, so a rollback restores
                // exactly the files being replaced.
                target.RequireTarget(baseline, current);
                var previous = ContentManifest.Parse(ContentUpdateStore.Read(Path.Combine(attempt, "previous.json")), productionKey);
                if (previous.PayloadSha256 != current.PayloadSha256) throw ContentManifest.Invalid();
                describe("Verifying the prepared changed files and the retained local files…");
                // Both the live runtime and the prepared runtime are checked against their
                // manifests before anything moves.
                ContentUpdateStore.VerifyInventoryAsync(configuration.RuntimeDirectory, current, CancellationToken.None, true, null).GetAwaiter().GetResult();
                ContentUpdateStore.VerifyInventoryAsync(Path.Combine(attempt, "runtime"), target, CancellationToken.None, false, null).GetAwaiter().GetResult();
                // helper.json lets Recover, running in another process, tell that this helper is
                // still alive and defer to it.
                using (var helper = Process.GetCurrentProcess()) ContentUpdateStore.Json(Path.Combine(attempt, "helper.json"), new { processId = helper.Id, startedTicks = helper.StartTime.ToUniversalTime().Ticks });
                helperOwned = true;
                Activate(configuration, attempt, current, target);
            }
            finally { lifecycle.ReleaseMutex(); }
            describe("Opening the updated kitchen and checking that it is visible and ready…");
            // The mutex is already released here so the candidate can take it; the candidate
            // receives the completion flag and the attempt id.
            candidate = Process.Start(Launch(configuration, "--complete-content-update", id)) ?? throw ContentManifest.Invalid();
            var candidateStartedTicks = candidate.StartTime.ToUniversalTime().Ticks;
            // Readiness is polled every 150 ms for up to 75 seconds. The loop ends early if the
            // candidate exits or ready.json appears, and the first ready.json read decides the
            // outcome.
            var readyDeadline = DateTime.UtcNow.AddSeconds(75);
            var ready = Path.Combine(attempt, "ready.json");
            var hydrated = false;
            // The target is parsed again with its own key because the earlier manifest and key are
            // scoped to the mutex block.
            using var readyTargetKey = ContentManifest.PublicKey();
            var readyTarget = ContentManifest.Parse(ContentUpdateStore.Read(Path.Combine(attempt, "target.json")), readyTargetKey);
            while (DateTime.UtcNow < readyDeadline)
            {
                candidate.Refresh();
                if (candidate.HasExited) break;
                if (File.Exists(ready))
                {
                    using var document = JsonDocument.Parse(ContentUpdateStore.Read(ready));
                    var root = document.RootElement;
                    ContentManifest.Exact(root, new[] { "processId", "startedTicks", "buildId", "nativeVersion", "visible", "hydrated" });
                    // Ready only if the file names this candidate's id and start ticks, the target
                    // build and the same native version, and reports both visible and hydrated;
                    // any mismatch leaves hydrated false and ends in rollback.
                    hydrated = root.GetProperty("processId").GetInt32() == candidate.Id && root.GetProperty("startedTicks").GetInt64() == candidateStartedTicks && root.GetProperty("buildId").GetString() == readyTarget.BuildId && root.GetProperty("nativeVersion").GetString() == AppConfiguration.NativeVersion && root.GetProperty("visible").GetBoolean() && root.GetProperty("hydrated").GetBoolean();
                    break;
                }
                Thread.Sleep(150);
            }
            if (!hydrated) throw new InvalidOperationException("The updated kitchen was not ready in time.");
            describe("Your updated kitchen is ready. Tidying older program files while you use Caldevo…");
            // Complete moves the journal into the attempt folder and prunes older attempts;
            // BlockedAttempts counts the attempts that pruning could not verify or remove.
            var retention = Complete(store, attempt);
            ContentUpdateStore.Json(Path.Combine(attempt, "result.json"), new { passed = true, state = "ready", buildId = readyTarget.BuildId });
            describe(retention.BlockedAttempts == 0 ? "Update complete. Your kitchen is ready." : "Update complete. Some older program files were retained because cleanup could not verify them.");
            return 0;
        }
        catch (Exception failure)
        {
            // Rollback runs only when Activate may have moved directories.
            if (helperOwned)
            {
                describe("The new kitchen could not open. Restoring the verified previous version…");
                try
                {
                    // The candidate's whole process tree is killed and must exit within 15 seconds
                    // before its runtime is moved aside.
                    if (candidate is not null && !candidate.HasExited) { candidate.Kill(true); if (!candidate.WaitForExit(15000)) throw ContentManifest.Invalid(); }
                    using var lifecycle = new Mutex(false, AppConfiguration.MutexName);
                    bool lifecycleAcquired;
                    try { lifecycleAcquired = lifecycle.WaitOne(TimeSpan.FromSeconds(10)); }
                    catch (AbandonedMutexException) { lifecycleAcquired = true; }
                    // If the mutex is not acquired within 10 seconds, recovery is abandoned and
                    // the journal is left for the next launch.
                    if (!lifecycleAcquired) throw ContentManifest.Invalid();
                    try { Recover(configuration, null); }
                    finally { lifecycle.ReleaseMutex(); }
                    // Relaunches the restored app with no arguments.
                    using var restored = Process.Start(Launch(configuration));
                }
                catch
                {
                    // After any recovery failure the files and journal stay in place, so opening
                    // the app again re-enters Recover.
                    describe("Automatic recovery could not finish. Your previous program files and saved kitchen are retained. Open CyreMex again to retry recovery.");
                    return 20;
                }
            }
            // The result record is best effort; a write failure is swallowed so the message still
            // appears.
            try { if (attempt is not null) ContentUpdateStore.Json(Path.Combine(attempt, "result.json"), new { passed = false, state = helperOwned ? "rolled-back" : "stopped-safely" }); } catch { }
            // Only InvalidOperationException messages reach the user; every other exception gets a
            // generic message.
            MessageBox.Show(failure is InvalidOperationException owned ? owned.Message + " Your previous app and saved kitchen are kept." : "The update stopped safely. Your previous app and saved kitchen are kept.", "CyreMex updates");
            return 20;
        }
        finally { candidate?.Dispose(); }
    }

    /// <summary>
    /// Swaps the prepared runtime in under a journal and writes the phase before each step so
    /// Recover knows how far it got. The phases are prepared before the old runtime moves to
    /// rollback-runtime, old-moved before the prepared runtime becomes live, and activated after
    /// the active manifest is replaced. It throws if a rollback folder or journal already exists,
    /// so one attempt cannot overwrite another's backup.
    /// </summary>
    internal static void Activate(AppConfiguration configuration, string attempt, ContentManifest previous, ContentManifest target)
    {
        var store = new ContentUpdateStore(configuration);
        store.RequireAttempt(attempt);
        var rollback = Path.Combine(attempt, "rollback-runtime");
        var runtime = configuration.RuntimeDirectory;
        var prepared = Path.Combine(attempt, "runtime");
        foreach (var directory in new[] { rollback, runtime, prepared }) ContentUpdateStore.Safe(directory);
        if (Directory.Exists(rollback) || File.Exists(store.Journal)) throw ContentManifest.Invalid();
        ContentUpdateStore.Json(store.Journal, new { attempt = Path.GetFileName(attempt), phase = "prepared" });
        Directory.Move(runtime, rollback);
        ContentUpdateStore.Json(store.Journal, new { attempt = Path.GetFileName(attempt), phase = "old-moved" });
        Directory.Move(prepared, runtime);
        ContentUpdateStore.Atomic(store.ActiveFile, target.Envelope);
        ContentUpdateStore.Json(store.Journal, new { attempt = Path.GetFileName(attempt), phase = "activated" });
    }

    /// <summary>
    /// Ends a transaction by moving the journal to transaction-complete.json inside the attempt, so
    /// Recover no longer sees it. It then prunes retained attempts with the production key unless a
    /// test key is given; the using disposes only a key this method created.
    /// </summary>
    internal static ContentRetentionReport Complete(ContentUpdateStore store, string attempt, RSA? testKey = null)
    {
        store.RequireAttempt(attempt); ContentUpdateStore.Safe(store.Journal);
        var complete = Path.Combine(attempt, "transaction-complete.json"); ContentUpdateStore.Safe(complete); File.Move(store.Journal, complete);
        using var key = testKey is null ? ContentManifest.PublicKey() : null;
        return ContentUpdateRetention.Prune(store.Configuration, testKey ?? key!);
    }

    /// <summary>
    /// Undoes an interrupted activation recorded in the journal; with no journal it returns
    /// immediately.
    /// </summary>
    internal static void Recover(AppConfiguration configuration, string? completingId, RSA? testKey = null)
    {
        var store = new ContentUpdateStore(configuration);
        if (!File.Exists(store.Journal)) return;
        store.RequireOwned();
        using var journal = JsonDocument.Parse(ContentUpdateStore.Read(store.Journal));
        var root = journal.RootElement;
        ContentManifest.Exact(root, new[] { "attempt", "phase" });
        var id = root.GetProperty("attempt").GetString() ?? ""; var phase = root.GetProperty("phase").GetString() ?? "";
        var attempt = store.RequireAttempt(Path.Combine(store.Root, "attempts", id));
        // Only the three phases that Activate writes are accepted.
        if (phase is not ("prepared" or "old-moved" or "activated")) throw ContentManifest.Invalid();
        var helperLive = false;
        if (testKey is null)
        {
            using var helperDocument = JsonDocument.Parse(ContentUpdateStore.Read(Path.Combine(attempt, "helper.json")));
            var helper = helperDocument.RootElement;
            ContentManifest.Exact(helper, ["processId", "startedTicks"]);
            try
            {
                using var helperProcess = Process.GetProcessById(helper.GetProperty("processId").GetInt32());
                helperLive = !helperProcess.HasExited && helperProcess.StartTime.ToUniversalTime().Ticks == helper.GetProperty("startedTicks").GetInt64()
                    && string.Equals(helperProcess.MainModule?.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)
                    && helperProcess.Id != Environment.ProcessId;
            }
            catch (ArgumentException) { }
        }
        // The app launched to complete this same attempt leaves an activated update alone while
        // its helper is still watching; tests skip the liveness check.
        if (completingId == id && phase == "activated" && (helperLive || testKey is not null)) return;
        // Any other caller backs off while a live helper owns the journal.
        if (helperLive) throw new InvalidOperationException("CyreMex is finishing its changes-only update. Wait for it to reopen automatically.");
        using var key = testKey is null ? ContentManifest.PublicKey() : null;
        // previous must be acceptable as active over the baseline before it is restored.
        var baseline = store.Baseline(testKey ?? key!); var previous = ContentManifest.Parse(ContentUpdateStore.Read(Path.Combine(attempt, "previous.json")), testKey ?? key!); previous.RequireActive(baseline);
        var rollback = Path.Combine(attempt, "rollback-runtime"); var failed = Path.Combine(attempt, "failed-runtime");
        ContentUpdateStore.Safe(rollback); ContentUpdateStore.Safe(failed); ContentUpdateStore.Safe(configuration.RuntimeDirectory);
        // Whether rollback-runtime exists, not the phase, decides whether the old runtime moved.
        // If it exists, the backup is verified, any live runtime is set aside as failed-runtime,
        // and the backup is moved back.
        if (Directory.Exists(rollback))
        {
            ContentUpdateStore.VerifyInventoryAsync(rollback, previous, CancellationToken.None, true, null).GetAwaiter().GetResult();
            // A failed-runtime left by an earlier recovery stops recovery here rather than being
            // overwritten.
            if (Directory.Exists(configuration.RuntimeDirectory)) { if (Directory.Exists(failed)) throw ContentManifest.Invalid(); Directory.Move(configuration.RuntimeDirectory, failed); }
            Directory.Move(rollback, configuration.RuntimeDirectory);
        }
        // Whichever path ran, the live runtime must now match previous before the active manifest
        // is rewritten and the journal is retired as transaction-recovered.json.
        ContentUpdateStore.VerifyInventoryAsync(configuration.RuntimeDirectory, previous, CancellationToken.None, true, null).GetAwaiter().GetResult();
        ContentUpdateStore.Atomic(store.ActiveFile, previous.Envelope);
        var recovered = Path.Combine(attempt, "transaction-recovered.json"); ContentUpdateStore.Safe(recovered); File.Move(store.Journal, recovered);
        ContentUpdateRetention.Prune(configuration, testKey ?? key!);
    }

    /// <summary>
    /// Runs in the app launched with the completion flag. Recover comes first, and any failure
    /// there or in locating the attempt silently skips completion. A UI timer then checks every
    /// 350 ms, for up to 70 seconds, that the page reported the installed build and the kitchen
    /// is visible and hydrated, and on a worker thread that the current manifest reports that
    /// build; it then writes ready.json for the helper, which completes the update. The checking
    /// flag prevents overlapping ticks.
    /// </summary>
    internal static void Attach(MainForm window, AppConfiguration configuration, string? completingId)
    {
        if (completingId is null) return;
        var store = new ContentUpdateStore(configuration);
        string attempt;
        try { Recover(configuration, completingId); attempt = store.RequireAttempt(Path.Combine(store.Root, "attempts", completingId)); } catch { return; }
        var timer = new System.Windows.Forms.Timer { Interval = 350 };
        var checking = false;
        var deadline = DateTime.UtcNow.AddSeconds(70);
        timer.Tick += async (_, _) =>
        {
            if (checking) return;
            checking = true;
            var done = window.ContentBuildReady && await window.VisibleKitchenLoadedAsync() && await Task.Run(() =>
            {
                using var key = ContentManifest.PublicKey(); var final = store.Current(store.Baseline(key), key);
                if (final.BuildId != AppConfiguration.BundledBuild) return false;
                // The exact six keys the helper and retention read; this process is the candidate
                // the helper started.
                using var current = Process.GetCurrentProcess();
                ContentUpdateStore.Json(Path.Combine(attempt, "ready.json"), new { processId = current.Id, startedTicks = current.StartTime.ToUniversalTime().Ticks, buildId = final.BuildId, nativeVersion = AppConfiguration.NativeVersion, visible = true, hydrated = true });
                return true;
            });
            // On success the timer stops and the window is flagged and shows a dialog; past the
            // deadline the timer just stops polling.
            if (done) { timer.Stop(); window.ContentUpdateCompleted = true; window.ShowDialog("Update complete", "CyreMex updated without losing your recipes."); return; }
            if (DateTime.UtcNow > deadline) timer.Stop();
            checking = false;
        };
        // The timer is stopped and disposed with the window, so no tick runs after it closes.
        window.FormClosed += (_, _) => { timer.Stop(); timer.Dispose(); };
        timer.Start();
    }
}
