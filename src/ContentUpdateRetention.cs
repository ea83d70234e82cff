/*
 * Removes stored update attempts that are no longer needed and records how many could not be
 * checked. Prune validates every finished attempt folder against its signed manifests and its
 * exact file layout, builds a set of rollback copies to keep, and then deletes the rest using the
 * file lists gathered during validation. It writes its counts to retention.json, and Notice later
 * reads that file to decide whether to warn the user. A failing attempt is skipped and counted
 * rather than partly deleted.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CyreMex.Windows;
/// <summary>Removes older package generations without touching user data.</summary>
internal static class ContentUpdateRetention
{
    /// <summary>
    /// Works in two passes. The first validates and collects attempts, and the second deletes
    /// whatever is not kept. It returns counts of removed generations, removed attempt folders and
    /// blocked operations.
    /// </summary>
    internal static ContentRetentionReport Prune(AppConfiguration configuration, RSA key)
    {
        // An early return, taken when a journal exists or there is no attempts folder, reports
        // zeros and writes no retention.json. A failure in the outer catch returns the counts so
        // far with blocked raised by one, also without writing the report.
        var removedGenerations = 0;
        var removedAttempts = 0;
        var blocked = 0;
        var store = new ContentUpdateStore(configuration);
        try
        {
            store.RequireOwned();
            // A transaction can still replace or delete these directories.
            if (File.Exists(store.Journal)) return new(0, 0, 0);
            // Retain the signed baseline even when it came from another trusted channel release.
            var baseline = store.Baseline(key);
            var current = store.Current(baseline, key, true);
            var attempts = Path.Combine(store.Root, "attempts");
            // An ancestor symlink can otherwise redirect cleanup outside user data.
            ContentUpdateStore.Safe(attempts);
            if (!Directory.Exists(attempts)) return new(0, 0, 0);
            var records = new List<Attempt>();
            foreach (var directory in Directory.EnumerateDirectories(attempts))
            {
                // Any caught exception in this block drops the whole attempt from records and adds
                // one to blocked, so nothing in a failing attempt is ever deleted.
                try
                {
                    // Recheck each record and its subtree; attacker-readable names never choose paths.
                    store.RequireAttempt(directory);
                    var target = ContentManifest.Parse(
                        ContentUpdateStore.Read(Path.Combine(directory, "target.json")), key);
                    target.RequireActive(baseline);
                    var previous = ContentManifest.Parse(
                        ContentUpdateStore.Read(Path.Combine(directory, "previous.json")), key);
                    previous.RequireActive(baseline);
                    // An unapproved active attempt may be the last rollback; recovery owns it.
                    var completed = File.Exists(Path.Combine(directory, "transaction-complete.json"));
                    var recovered = File.Exists(Path.Combine(directory, "transaction-recovered.json"));
                    // Attempts with neither marker are silently skipped. They are not counted as
                    // blocked and are never deleted.
                    if (!completed && !recovered) continue;
                    RequireMetadata(directory, previous, target);
                    var items = new List<Generation>();
                    foreach (var generation in Directory.EnumerateDirectories(directory))
                    {
                        // A generation folder is checked against the manifest it belongs to. For
                        // example, "rollback-runtime" uses previous, while "failed-runtime" uses
                        // target. Any other folder name throws, which blocks the attempt.
                        var expected = Path.GetFileName(generation) switch
                        {
                            "rollback-runtime" => previous,
                            "runtime" or "failed-runtime" => target,
                            _ => throw ContentManifest.Invalid(null)
                        };
                        // Cleanup grants no trust to corrupt or manually edited generations.
                        ContentUpdateStore.VerifyInventoryAsync(generation, expected, CancellationToken.None, true).GetAwaiter().GetResult();
                        // The file and folder lists returned here are the only paths DeleteTree
                        // removes later. Content that appears after this scan makes the
                        // non-recursive Directory.Delete fail rather than be swept away.
                        var contents = InspectTree(generation, expected);
                        items.Add(new(generation, contents.Files, contents.Directories));
                    }
                    records.Add(new(directory, previous, target, completed, recovered,
                        Directory.GetCreationTimeUtc(directory), items));
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException
                    or InvalidOperationException or JsonException) { blocked++; }
            }
            // Paths are compared without regard to case. Example: for completed attempts A
            // (oldest), B and C (newest), where A's previous matches the baseline hash and C's
            // target matches current, only A and C keep their rollback-runtime folders.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var fallback = records.Where(a => a.Previous.PayloadSha256 == baseline.PayloadSha256
                && Directory.Exists(Path.Combine(a.Directory, "rollback-runtime")))
                .OrderBy(a => a.Created).FirstOrDefault();
            if (fallback is not null) keep.Add(Path.Combine(fallback.Directory, "rollback-runtime"));
            // Keep immediate rollback from the newest user-approved target.
            var latest = records.Where(a => a.Completed
                && a.Target.PayloadSha256 == current.PayloadSha256
                && Directory.Exists(Path.Combine(a.Directory, "rollback-runtime")))
                .OrderByDescending(a => a.Created).FirstOrDefault();
            if (latest is not null) keep.Add(Path.Combine(latest.Directory, "rollback-runtime"));
            // Two forensic records per product are enough without unbounded storage.
            var recoveries = records.Where(a => a.Recovered).OrderByDescending(a => a.Created)
                .Take(2).Select(a => a.Directory).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The two newest recovered attempts keep their folder and metadata files, but their
            // generations are still deleted unless they are in keep.
            foreach (var record in records)
            {
                try
                {
                    // The metadata is checked again right before deleting, because files may have
                    // changed since the first pass. A failure here skips this record and counts it
                    // as blocked.
                    RequireMetadata(record.Directory, record.Previous, record.Target);
                    // Every older runtime is no longer trusted as rollback material.
                    foreach (var generation in record.Generations.Where(generation => !keep.Contains(generation.Path)).ToArray())
                    {
                        DeleteTree(generation.Path, generation.Files, generation.Directories);
                        removedGenerations++;
                    }
                    // The attempt folder goes only when no subfolder is left. An attempt whose
                    // rollback-runtime is kept therefore keeps its folder and metadata.
                    if (!Directory.EnumerateDirectories(record.Directory).Any() && !recoveries.Contains(record.Directory))
                    {
                        RequireMetadata(record.Directory, record.Previous, record.Target);
                        foreach (var file in Directory.GetFiles(record.Directory)
                            .Where(f => Path.GetFileName(f) != ".staging-owner"))
                        {
                            ContentUpdateStore.Safe(file);
                            File.Delete(file);
                        }
                        // The owner file is removed after every other file, so a partial failure
                        // leaves the folder still marked as owned.
                        var owner = Path.Combine(record.Directory, ".staging-owner");
                        ContentUpdateStore.Safe(owner);
                        // Owner deletion is the final completed-attempt commit point.
                        if (File.Exists(owner)) File.Delete(owner);
                        ContentUpdateStore.Safe(record.Directory);
                        Directory.Delete(record.Directory);
                        removedAttempts++;
                    }
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException
                    or InvalidOperationException or JsonException) { blocked++; }
            }
            // This file is the only record Notice reads, through its BlockedAttempts value.
            var report = new ContentRetentionReport(removedGenerations, removedAttempts, blocked);
            ContentUpdateStore.Json(Path.Combine(store.Root, "retention.json"), report);
            return report;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or JsonException) { return new(removedGenerations, removedAttempts, blocked + 1); }
    }

    /// <summary>
    /// Returns the warning text only when the last saved report shows at least one blocked attempt.
    /// It returns null when the store folder or report is missing, or when any read or parse fails.
    /// </summary>
    internal static string? Notice(AppConfiguration configuration)
    {
        try
        {
            var store = new ContentUpdateStore(configuration);
            if (!Directory.Exists(store.Root)) return null;
            store.RequireOwned();
            var report = Path.Combine(store.Root, "retention.json");
            // The notice is advisory; never read report data through a swapped path.
            ContentUpdateStore.Safe(report);
            if (!File.Exists(report)) return null;
            using var document = JsonDocument.Parse(ContentUpdateStore.Read(report));
            return document.RootElement.GetProperty("BlockedAttempts").GetInt32() > 0
                ? "Some older program files were kept because cleanup could not verify them. Your saved kitchen is kept."
                : null;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException
            or JsonException or KeyNotFoundException) { return null; }
    }

    /// <summary>
    /// Throws unless every entry in the attempt folder is a known name with exactly the expected
    /// content. Unknown folders, unknown files, wrong marker text and JSON fields that are missing
    /// or extra all fail.
    /// </summary>
    private static void RequireMetadata(string directory, ContentManifest previous, ContentManifest target)
    {
        ContentUpdateStore.Safe(directory);
        var attempt = Path.GetFileName(directory);
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            ContentUpdateStore.Safe(entry);
            if (Directory.Exists(entry))
            {
                var name = Path.GetFileName(entry);
                if (name is "runtime" or "rollback-runtime" or "failed-runtime") continue;
                throw ContentManifest.Invalid(null);
            }
            var file = Path.GetFileName(entry);
            if (file is "target.json" or "previous.json") continue;
            if (file == "prepared")
            {
                // Compares the whole file text with no trimming, so a trailing newline fails.
                if (File.ReadAllText(entry) != ContentUpdateStore.OwnerText) throw ContentManifest.Invalid(null);
                continue;
            }
            if (file == ".staging-owner")
            {
                // The owner text must end with this folder's own name, so a marker copied from
                // another attempt is rejected.
                if (File.ReadAllText(entry) != $"{ContentUpdateStore.OwnerText}:{attempt}")
                    throw ContentManifest.Invalid(null);
                continue;
            }
            // Keep bounded result details for operation history, not millions of entries.
            if (new FileInfo(entry).Length > 64 * 1024) throw ContentManifest.Invalid(null);
            // A live acknowledgement can race, so every present field must be exact and schema valid.
            using var document = JsonDocument.Parse(ContentUpdateStore.Read(entry));
            var root = document.RootElement;
            switch (file)
            {
                case "helper.json": ContentManifest.Exact(root, "processId", "startedTicks"); break;
                case "request.json":
                    ContentManifest.Exact(root, "parentProcessId", "parentStartedTicks", "nativeVersion");
                    if (root.GetProperty("nativeVersion").GetString() != AppConfiguration.NativeVersion)
                        throw ContentManifest.Invalid(null);
                    break;
                case "ready.json":
                    ContentManifest.Exact(root, "processId", "startedTicks", "buildId", "nativeVersion", "visible", "hydrated");
                    // Ready for a new kitchen history is not evidence for another build or native release.
                    if (root.GetProperty("buildId").GetString() != target.BuildId
                        || root.GetProperty("nativeVersion").GetString() != AppConfiguration.NativeVersion)
                        throw ContentManifest.Invalid(null);
                    break;
                case "result.json":
                    // buildId is optional, so the exact field set depends on whether the file has
                    // a buildId.
                    var fields = root.EnumerateObject().Select(p => p.Name).ToArray();
                    ContentManifest.Exact(root, fields.Contains("buildId", StringComparer.Ordinal)
                        ? new[] { "passed", "state", "buildId" } : new[] { "passed", "state" });
                    if (root.GetProperty("state").GetString() is not ("ready" or "rolled-back" or "stopped-safely"))
                        throw ContentManifest.Invalid(null);
                    break;
                case "transaction-complete.json":
                case "transaction-recovered.json":
                    // The marker's attempt field must equal this folder's name, and phase must be
                    // one of the three listed values.
                    ContentManifest.Exact(root, "attempt", "phase");
                    if (root.GetProperty("attempt").GetString() != attempt
                        || root.GetProperty("phase").GetString() is not ("prepared" or "old-moved" or "activated"))
                        throw ContentManifest.Invalid(null);
                    break;
                default: throw ContentManifest.Invalid(null);
            }
        }
    }

    /// <summary>
    /// Returns every file and folder under root, and throws if anything outside the .next/cache
    /// subtree is not implied by the manifest. Manifest paths use '/', so relative Windows paths
    /// are converted before comparison.
    /// </summary>
    private static (List<string> Files, List<string> Directories) InspectTree(string root, ContentManifest manifest)
    {
        var paths = manifest.Files.Select(file => file.Path).ToHashSet(StringComparer.Ordinal);
        var directories = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in paths)
        {
            // Each manifest path adds all of its parent folders. For "a/b/c.js", the separator at
            // 3 adds "a/b", the search from 2 finds 1 and adds "a", and the search from 0 returns
            // -1, which stops the loop. The condition separator > 0 also keeps the search start
            // from going negative.
            var separator = path.LastIndexOf('/');
            while (separator > 0)
            {
                _ = directories.Add(path[..separator]);
                separator = path.LastIndexOf('/', separator - 1);
            }
        }
        var files = new List<string>();
        var folders = new List<string>();
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var directory = stack.Pop();
            ContentUpdateStore.Safe(directory);
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                ContentUpdateStore.Safe(entry);
                var relative = Path.GetRelativePath(root, entry).Replace('\\', '/');
                // Everything under .next/cache is accepted without a manifest match, but it is
                // still listed and therefore still deleted.
                var cache = relative == ".next/cache" || relative.StartsWith(".next/cache/", StringComparison.Ordinal);
                // Unexpected content is never assumed to be update-managed.
                if (Directory.Exists(entry))
                {
                    if (!cache && !directories.Contains(relative)) throw ContentManifest.Invalid(null);
                    folders.Add(entry);
                    stack.Push(entry);
                }
                else
                {
                    if (!cache && !paths.Contains(relative)) throw ContentManifest.Invalid(null);
                    files.Add(entry);
                }
            }
        }
        return (files, folders);
    }

    /// <summary>
    /// Deletes only the listed entries, using non-recursive Directory.Delete. Any unlisted leftover
    /// makes that call throw, and the caller counts the record as blocked.
    /// </summary>
    private static void DeleteTree(string root, List<string> files, List<string> directories)
    {
        ContentUpdateStore.Safe(root);
        foreach (var file in files)
        {
            ContentUpdateStore.Safe(file);
            File.Delete(file);
        }
        // Sorting by descending length removes children before their parents. For example,
        // root\a\b is deleted before root\a.
        foreach (var path in directories.OrderByDescending(p => p.Length))
        {
            ContentUpdateStore.Safe(path);
            Directory.Delete(path);
        }
        ContentUpdateStore.Safe(root);
        Directory.Delete(root);
    }

    /// <summary>
    /// One verified generation folder, with the exact files and folders to delete if it is not
    /// kept.
    /// </summary>
    private sealed record Generation(string Path, List<string> Files, List<string> Directories);

    /// <summary>
    /// One attempt that passed validation. Created is the folder's creation time, used to order
    /// fallback, latest and recovery choices.
    /// </summary>
    private sealed record Attempt(string Directory, ContentManifest Previous, ContentManifest Target,
        bool Completed, bool Recovered, DateTime Created, IReadOnlyList<Generation> Generations);
}
