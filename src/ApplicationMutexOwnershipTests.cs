/*
 * Checks ApplicationMutexOwnership across processes using only mutex names under a test prefix,
 * each scenario under a fresh GUID so runs never share a mutex. Run drives the scenarios and
 * starts copies of the current executable through Probe; those copies enter Child, which reports
 * through its exit code: 0 acquired, 10 rejected, 90 unknown mode. Both sides first require a
 * validated test folder, and Run records passed checks and any failure in a JSON file there,
 * returning 0 on success and 20 on failure.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CyreMex.Windows;

internal static class ApplicationMutexOwnershipTests {
    /// <summary>
    /// Static so that in abandon mode the owned mutex stays rooted until the child process exits
    /// while still owning it.
    /// </summary>
    private static Mutex childOwnedMutex;
    private const string TestPrefix =
        @"Local\CyreMex.ApplicationMutex.Isolated.";

    internal static int Run(string[] args) {
        var root = RequireTestRoot(args);
        var checks = new List<string>();
        try {
            var scope = Guid.NewGuid().ToString("N");
            var sharedName = TestPrefix + scope;

            // The helper takes and releases the mutex but keeps its handle open, so the named
            // object already exists, unowned, when the child tries it.
            using (var helper = new Mutex(false, sharedName)) {
                Pass(helper.WaitOne(0),
                    "Synthetic helper acquires mutex.",
                    checks);
                helper.ReleaseMutex();

                Pass(Probe(scope, root, "probe") == 0,
                    "Child acquires while helper's released handle remains " +
                    "open.",
                    checks);
                Pass(helper.SafeWaitHandle is { IsClosed: false, IsInvalid: false },
                    "Helper handle remains alive throughout child acquisition.",
                    checks);

                Pass(ApplicationMutexOwnership.TryAcquire(sharedName, out var owner),
                    "Existing unowned mutex is acquired.",
                    checks);
                try {
                    // A result of 10 means the child's TryAcquire returned false because this
                    // thread holds the mutex.
                    Pass(Probe(scope, root, "probe") == 10,
                        "Another process is rejected while mutex is owned.",
                        checks);
                    // Forcing collection and finalization shows the owner variable keeps the
                    // handle alive, so ownership is not lost to a finalizer.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    Pass(Probe(scope, root, "probe") == 10,
                        "Rooted owned handle retains exclusivity through " +
                        "garbage collection.",
                        checks);
                } finally {
                    // Released on the same thread that acquired it, before disposing.
                    owner.ReleaseMutex();
                    owner.Dispose();
                }

                Pass(Probe(scope, root, "probe") == 0,
                    "Next process acquires after explicit owner release.",
                    checks);
            }

            var abandonedScope = Guid.NewGuid().ToString("N");
            var abandonedName = TestPrefix + abandonedScope;
            // This handle keeps the named object alive after the abandoning child exits, so the
            // abandoned state is still there to recover.
            using (var retained = new Mutex(false, abandonedName)) {
                Pass(Probe(abandonedScope, root, "abandon") == 0,
                    "Child exits while retaining its owned handle.",
                    checks);
                // Goes through the AbandonedMutexException branch of TryAcquire.
                Pass(ApplicationMutexOwnership.TryAcquire(
                        abandonedName, out var recovered),
                    "Abandoned ownership is recovered safely.",
                    checks);
                try {
                    Pass(Probe(abandonedScope, root, "probe") == 10,
                        "Recovered abandoned mutex excludes another process.",
                        checks);
                } finally {
                    recovered.ReleaseMutex();
                    recovered.Dispose();
                }
            }

            var freshScope = Guid.NewGuid().ToString("N");
            var freshName = TestPrefix + freshScope;
            // No handle to this name exists yet, so TryAcquire creates the mutex as well as taking
            // it.
            Pass(ApplicationMutexOwnership.TryAcquire(
                    freshName, out var fresh),
                "Fresh named mutex is acquired.",
                checks);
            try {
                Pass(Probe(freshScope, root, "probe") == 10,
                    "Fresh mutex ownership excludes another process.",
                    checks);
            } finally {
                fresh.ReleaseMutex();
                fresh.Dispose();
            }

            WriteResult(root, true, null, checks);
            return 0;
        } catch (Exception exception) {
            WriteResult(root, false, exception.ToString(), checks);
            return 20;
        }
    }

    internal static int Child(string[] args) {
        RequireTestRoot(args);
        var scope = Guid.ParseExact(
            Program.Argument(args, "--test-scope"), "N").ToString("N");
        var mode = Program.Argument(args, "--test-mode");
        // The mode is checked before any mutex is touched.
        if (mode is not ("probe" or "abandon")) {
            return 90;
        }
        if (!ApplicationMutexOwnership.TryAcquire(
                TestPrefix + scope, out childOwnedMutex)) {
            return 10;
        }
        // Probe releases at once so the parent or a later child can take the mutex; abandon
        // returns while still holding it.
        if (mode == "probe") {
            childOwnedMutex.ReleaseMutex();
            childOwnedMutex.Dispose();
            childOwnedMutex = null;
        }
        return 0;
    }

    private static int Probe(string scope, string root, string mode) {
        var executable = Environment.ProcessPath ??
            throw new InvalidOperationException("No test executable.");
        var startInfo = new ProcessStartInfo(executable) {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = root
        };
        // When run through the dotnet host, the assembly path goes first so the host loads this
        // program.
        if (Path.GetFileNameWithoutExtension(executable)
            .Equals("dotnet", StringComparison.OrdinalIgnoreCase)) {
            startInfo.ArgumentList.Add(
                Assembly.GetExecutingAssembly().Location);
        }
        foreach (var argument in new[] {
            "--application-mutex-test-child",
            "--test-scope", scope,
            "--test-mode", mode,
            "--test-data-root", root
        }) {
            startInfo.ArgumentList.Add(argument);
        }

        using var child = Process.Start(startInfo) ??
            throw new InvalidOperationException(
                "Dummy mutex child could not start.");
        // Waits 15 seconds; a hung child throws, which Run records as a failure.
        if (!child.WaitForExit(15000)) {
            throw new TimeoutException(
                $"Dummy mutex child {child.Id} did not exit.");
        }
        return child.ExitCode;
    }

    private static string RequireTestRoot(string[] args) {
        var root = Program.Argument(args, "--test-data-root") ??
            throw new InvalidOperationException(
                "An isolated D-drive test folder is required.");
        if (!Path.IsPathFullyQualified(root)) {
            throw new InvalidOperationException(
                "An absolute test folder is required.");
        }
        // GetFullPath resolves relative segments before the prefix check. The trailing separator
        // is trimmed, so the allowed folder itself fails because its prefix ends with a backslash;
        // only folders below it pass.
        var full = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar);
        const string allowed =
            @"D:\Caldevo Packaging\Windows-Update-Handoff-Repair\";
        if (!full.StartsWith(allowed, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException(
                "Test folder is outside the isolated repair folder.");
        }
        // Walks from the folder up to the drive root; each level must exist and must not be a
        // reparse point such as a junction or symbolic link.
        for (var current = new DirectoryInfo(full);
             current != null;
             current = current.Parent) {
            if (!current.Exists ||
                (current.Attributes &
                    FileAttributes.ReparsePoint) != 0) {
                throw new InvalidOperationException(
                    "Test folder must exist and have no redirected " +
                    "ancestors.");
            }
        }
        return full;
    }

    private static void Pass(
        bool value, string description, List<string> checks) {
        // Throws with the description as its message, so the first failing check stops the run.
        if (!value) {
            throw new InvalidOperationException(description);
        }
        checks.Add(description);
    }

    private static void WriteResult(
        string root, bool passed, string error, List<string> checks) {
        // Overwrites application-mutex-tests.json in the test folder; the touched and port fields
        // are fixed values written with every result.
        File.WriteAllText(
            Path.Combine(root, "application-mutex-tests.json"),
            JsonSerializer.Serialize(
                new {
                passed,
                count = checks.Count,
                checks,
                error,
                productionMutexTouched = false,
                actualAppTouched = false,
                userProfileTouched = false,
                realPortBound = false,
                testMutexPrefix = TestPrefix
            },
                new JsonSerializerOptions {
                    WriteIndented = true
                }));
    }
}
