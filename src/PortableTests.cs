/*
 * The portable self-test (--self-test): checks that touch no Windows-only API and write only under
 * a fresh temporary folder, each group calling the program's own code as the program joins it.
 * Every failure is printed, the run ends with one "N passed, M failed" line, and the exit code is
 * 0 only when nothing failed.
 */
namespace CyreMex.Windows;

internal static partial class PortableTests {
    private static int passed;
    private static int failed;

    internal static int Run() {
        var root = Path.Combine(Path.GetTempPath(),
            "cyremex-self-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try {
            foreach (var (name, group) in new (string, Func<string, Task>)[] {
                ("program", ProgramChecks),
                ("shell", ShellChecks),
                ("content updates", ContentChecks),
                ("installer updates", UpdateChecks),
                ("phone connection", LanChecks),
                ("phone relay", LanConnectionChecks),
                ("recipe saver", RecipeSaverChecks)
            }) {
                var folder = Path.Combine(root, name.Replace(' ', '-'));
                Directory.CreateDirectory(folder);
                try {
                    group(folder).GetAwaiter().GetResult();
                } catch (Exception exception) {
                    Check(false, name + " stopped: " + exception);
                }
            }
        } finally {
            try {
                Directory.Delete(root, true);
            } catch {
            }
        }
        Console.WriteLine($"{passed} passed, {failed} failed");
        return failed == 0 ? 0 : 1;
    }

    private static void Check(bool condition, string name) {
        if (condition) {
            passed++;
        } else {
            failed++;
            Console.WriteLine("FAILED: " + name);
        }
    }

    /// <summary>True when the action throws an exception of type T.</summary>
    private static bool Throws<T>(Action action) where T : Exception {
        try {
            action();
            return false;
        } catch (T) {
            return true;
        } catch {
            return false;
        }
    }

    private static Task ProgramChecks(string folder) {
        Check(Program.Argument(["--test-data-root", @"D:\x", "--test-mode", "probe"], "--test-mode") == "probe" &&
            Program.Argument(["--test-mode"], "--test-mode") is null &&
            Program.Argument(["--TEST-MODE", "probe"], "--test-mode") is null,
            "Argument takes the token after an exact switch and null without one");
        return Task.CompletedTask;
    }
}
