/*
 * Lets a second launch hand control to the window already open for the same user and session.
 * Every instance derives a registered window message and a window-property name from the same
 * scope, user SID and session id. The running main window is tagged with that property, and the
 * property's value is the window's process start time. A new launch calls TryActivate, which walks
 * the top-level windows and checks each tagged window's process against that start time, its
 * executable path and its user, then sends the message. The receiving form passes the message to
 * Receive, which runs the restore callback and replies 1. The tests class runs a host process and
 * a client process under an isolated scope.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace CyreMex.Windows;

/// <summary>
/// All state is fixed at construction, so Mark, Receive and TryActivate agree only between
/// processes built with the same testScope, running as the same user in the same session.
/// </summary>
sealed class SingleInstanceActivation
{
    const int RestoreCommand = 9;
    /// <summary>
    /// TryActivate combines these flags so that a send waits for the reply but gives up if the
    /// target window is hung or its process exits.
    /// </summary>
    const uint SendBlock = 0x0001, SendAbortIfHung = 0x0002, SendErrorOnExit = 0x0020;
    readonly uint message;
    readonly string marker;
    /// <summary>
    /// Holds the process start time in UTC ticks. It is stored as the property value, and other
    /// instances compare it with the candidate process's own start time, so a reused process id
    /// with a different start time is rejected.
    /// </summary>
    readonly long started;
    internal SingleInstanceActivation(string? testScope = null)
    {
        started = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks;
        using var identity = WindowsIdentity.GetCurrent();
        string userID = identity.User?.Value ?? throw new InvalidOperationException("Windows identity unavailable.");
        // A test scope must be a 32-hex-digit GUID in N format, or ParseExact throws. Formatting
        // it again normalizes its case, so the host and the client derive identical names.
        string scope = testScope == null ? "CyreMex.WindowActivation.v1" :
            "CyreMex.WindowActivation.Test." + Guid.ParseExact(testScope, "N").ToString("N");
        // Because the user SID and the session id are appended, a different user or session
        // computes different names and never finds or answers this window.
        scope += "." + userID + "." + Process.GetCurrentProcess().SessionId;
        marker = scope + ".MainWindow";
        message = RegisterWindowMessage(scope + ".Show");
        // RegisterWindowMessage returns zero on failure, so construction throws rather than
        // leaving activation half set up.
        if (message == 0) throw new InvalidOperationException("Windows activation unavailable.");
    }
    internal void Mark(IntPtr handle)
    {
        // Stores the start ticks as the property value, and both Receive and TryActivate require
        // exactly this value. Mark must run on the window that handles the message, once its
        // handle exists.
        if (!SetProp(handle, marker, new IntPtr(started))) throw new InvalidOperationException("Windows activation unavailable.");
    }
    /// <summary>
    /// A zero handle is ignored, so calling this before the handle exists does nothing.
    /// </summary>
    internal void Unmark(IntPtr handle) { if (handle != IntPtr.Zero) RemoveProp(handle, marker); }
    /// <summary>
    /// Returns false for any other message so the caller can pass it on. A match needs zero wParam
    /// and lParam, the property still set to this process's start ticks, and a window owned by this
    /// process.
    /// </summary>
    internal bool Receive(ref Message value, Action restore)
    {
        if (value.Msg != (int)message ||
            value.WParam != IntPtr.Zero ||
            value.LParam != IntPtr.Zero ||
            GetProp(value.HWnd, marker) != new IntPtr(started)) return false;
        GetWindowThreadProcessId(value.HWnd, out uint ownerPid);
        // Checking the owning process as well as the property stops a window in another process
        // that carries the same value from triggering restore.
        if (ownerPid != Environment.ProcessId) return false;
        restore();
        // TryActivate waits for a result of 1 as proof that a restore happened.
        value.Result = new IntPtr(1);
        return true;
    }
    internal bool TryActivate(TimeSpan? timeout = null)
    {
        var clock = Stopwatch.StartNew();
        TimeSpan limit = timeout ?? TimeSpan.FromSeconds(5);
        // A null timeout becomes five seconds, and limits that are non-positive or longer than
        // five seconds throw.
        if (limit <= TimeSpan.Zero || limit > TimeSpan.FromSeconds(5)) throw new ArgumentOutOfRangeException(nameof(timeout));
        // Each pass enumerates all top-level windows. If no window accepts, the loop sleeps and
        // retries, which covers a host whose window is not tagged yet; the startup test scenario
        // tags it 800 ms late.
        while (clock.Elapsed < limit)
        {
            bool activated = false;
            EnumWindows((window, _) =>
            {
                // Returning false stops EnumWindows as soon as the deadline passes partway through
                // an enumeration.
                if (clock.Elapsed >= limit) return false;
                IntPtr taggedStart = GetProp(window, marker);
                if (taggedStart == IntPtr.Zero) return true;
                GetWindowThreadProcessId(window, out uint candidate);
                // Windows of the current process are skipped so a process never activates itself.
                if (candidate == Environment.ProcessId || !TrustedOwner(candidate, taggedStart.ToInt64()))
                    return true;
                // Reading the owner and the property again after the slow process checks confirms
                // that the handle was not reused by a different process in between.
                GetWindowThreadProcessId(window, out uint after);
                if (after != candidate || GetProp(window, marker) != taggedStart) return true;
                // Gives the owning process permission to take the foreground, so its restore can
                // bring its window forward.
                AllowSetForegroundWindow(candidate);
                // Each send waits between 1 and 300 ms. With 0.2 s left the timeout is 200 ms;
                // with 4 s left it is 300 ms. This way one hung window cannot use up the whole
                // budget.
                uint remaining = (uint)Math.Max(1, Math.Min(300, (limit - clock.Elapsed).TotalMilliseconds));
                if (SendMessageTimeout(window, message, IntPtr.Zero, IntPtr.Zero,
                        SendBlock | SendAbortIfHung | SendErrorOnExit, remaining, out IntPtr result) != IntPtr.Zero &&
                    result == new IntPtr(1)) activated = true;
                // Enumeration stops after the first success, so at most one window is activated
                // per call.
                return !activated;
            }, IntPtr.Zero);
            if (activated) return true;
            // The sleep is capped at 100 ms and at the time left. A value of zero skips the sleep,
            // and the loop condition then ends the loop.
            int pause = (int)Math.Max(0, Math.Min(100, (limit - clock.Elapsed).TotalMilliseconds));
            if (pause > 0) Thread.Sleep(pause);
        }
        return false;
    }
    /// <summary>
    /// Any exception, for example from a process that has exited or from denied access to its
    /// module or token, yields false.
    /// </summary>
    static bool TrustedOwner(uint pid, long expectedStart)
    {
        try
        {
            using Process process = Process.GetProcessById(checked((int)pid));
            // Matching the session, the start ticks and the full executable path (ignoring case)
            // rules out a different program and a recycled process id.
            if (process.HasExited || process.SessionId != Process.GetCurrentProcess().SessionId ||
                process.StartTime.ToUniversalTime().Ticks != expectedStart ||
                !string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? ""), Path.GetFullPath(Environment.ProcessPath!), StringComparison.OrdinalIgnoreCase))
                return false;
            // Opens the candidate's token so its user SID can be compared with this process's; the
            // finally block closes the handle.
            if (!OpenProcessToken(process.Handle, 0x0008, out IntPtr token)) return false;
            try
            {
                using var candidate = new WindowsIdentity(token);
                using var local = WindowsIdentity.GetCurrent();
                return candidate.User == local.User;
            }
            finally { CloseHandle(token); }
        }
        catch { return false; }
    }
    /// <summary>
    /// Checks IsHandleCreated first, because reading Handle on a form without one would create it.
    /// </summary>
    internal static bool VisibleWindow(Form form) => form.IsHandleCreated && IsWindowVisible(form.Handle);
    internal static void Restore(Form form)
    {
        if (form.IsDisposed || form.Disposing) return;
        form.Show();
        // Leaving the minimized state first makes Bounds describe the real window for the screen
        // check below.
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        // For a maximized form, RestoreBounds gives the normal-size rectangle that would reappear.
        Rectangle bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
        // A window counts as on screen when some monitor's working area overlaps it by at least 80
        // by 40 pixels. The test's -30000,-30000 location overlaps no monitor, so that form is
        // centred again.
        if (!Screen.AllScreens.Any(screen =>
        {
            Rectangle area = Rectangle.Intersect(screen.WorkingArea, bounds);
            return area.Width >= 80 && area.Height >= 40;
        }))
        {
            form.WindowState = FormWindowState.Normal;
            Rectangle area = (Screen.PrimaryScreen ?? Screen.AllScreens[0]).WorkingArea;
            // Centres the form on the primary screen. The offset is clamped at zero, so a form
            // larger than the area starts at its top-left corner.
            form.Location = new Point(area.Left + Math.Max(0, (area.Width - form.Width) / 2),
                area.Top + Math.Max(0, (area.Height - form.Height) / 2));
        }
        ShowWindow(form.Handle, form.WindowState == FormWindowState.Maximized ? 3 : RestoreCommand);
        form.BringToFront();
        form.Activate();
        // The last visible owned form is raised after the main form, so it ends up on top with
        // focus.
        Form? popup = form.OwnedForms.LastOrDefault(window => window.Visible && !window.IsDisposed);
        if (popup is not null)
        {
            popup.BringToFront();
            popup.Activate();
        }
    }
    private delegate bool EnumCallback(IntPtr window, IntPtr value);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessage(string value);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetProp(IntPtr window, string name, IntPtr value);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetProp(IntPtr window, string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr RemoveProp(IntPtr window, string name);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumCallback callback, IntPtr value);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(uint process);
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SendMessageTimeout(
        IntPtr window, uint message, IntPtr wparam, IntPtr lparam, uint flags, uint timeout, out IntPtr result);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(
        IntPtr process, uint access, out IntPtr token);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
}

/// <summary>
/// Runs one side of the two-process activation test and returns an exit code: 0 for a pass, 10 for
/// a failure, 90 for a bad setup or any exception.
/// </summary>
static class SingleInstanceActivationTests
{
    internal static int Run(string[] args)
    {
        try
        {
            string testScope = Guid.ParseExact(Program.Argument(args, "--test-scope")!, "N").ToString("N");
            string requestedRoot = Program.Argument(args, "--test-data-root")!;
            if (!Path.IsPathFullyQualified(requestedRoot)) return 90;
            string folder = Path.GetFullPath(requestedRoot);
            DirectoryInfo? root = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the app directory to the folder that contains the packaging script.
            // The data folder must lie under that root's
            // outputs/ai-windows/tests/single-instance-activation folder and be named after the
            // scope.
            while (root is not null && !File.Exists(Path.Combine(
                root.FullName, "scripts", "ai-windows-packaging-contract.mjs"))) root = root.Parent;
            var allowed = root is null
                ? null
                : Path.Combine(root.FullName, "outputs", "ai-windows", "tests",
                    "single-instance-activation") + Path.DirectorySeparatorChar;
            if (string.IsNullOrWhiteSpace(allowed) ||
                !folder.StartsWith(allowed, StringComparison.OrdinalIgnoreCase))
                return 90;
            if (!Path.IsPathFullyQualified(folder) ||
                Path.GetFileName(folder) != testScope ||
                !folder.Contains(
                    Path.DirectorySeparatorChar + "outputs" + Path.DirectorySeparatorChar +
                    "ai-windows" + Path.DirectorySeparatorChar + "tests" +
                    Path.DirectorySeparatorChar + "single-instance-activation" +
                    Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return 90;
            // Every ancestor folder is checked for a reparse point, so a link cannot redirect the
            // test's writes somewhere else.
            for (DirectoryInfo? current = new DirectoryInfo(folder); current is not null;
                current = current.Parent)
            {
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                    return 90;
            }
            string report = Path.Combine(folder, "result.json");
            string role = Program.Argument(args, "--test-role") ?? "";
            var activation = new SingleInstanceActivation(testScope);
            // The client only tries activation and records the outcome; it never creates a window.
            if (role == "client")
            {
                bool restored = activation.TryActivate();
                File.WriteAllText(Path.Combine(folder, "client.json"),
                    JsonSerializer.Serialize(new { passed = restored, processId = Environment.ProcessId, runtimeStarted = false }));
                return restored ? 0 : 10;
            }
            if (role != "host") return 90;
            // The named mutex, scoped by the test id, allows only one host per scope.
            using var lifetime = new Mutex(true, "Local\\CyreMex.Activation.Test." + testScope,
                out bool owner);
            if (!owner) return 90;
            ApplicationConfiguration.Initialize();
            using var form = new MainForm(new AppConfiguration(folder, folder), activationTestOnly: true,
                testActivation: activation);
            using var timeout = new System.Windows.Forms.Timer { Interval = 12000 };
            using var startup = new System.Windows.Forms.Timer { Interval = 800 };
            // Fires when Receive accepts the message. The report records whether the restored form
            // is visible, not minimized and intersecting a screen, and then the form closes.
            bool passed = false;
            form.SecondaryLaunchActivated += () =>
            {
                bool inside = Screen.AllScreens.Any(screen =>
                    screen.WorkingArea.IntersectsWith(form.Bounds));
                passed = form.Visible && form.WindowState != FormWindowState.Minimized && inside;
                File.WriteAllText(report, JsonSerializer.Serialize(new
                {
                    passed,
                    visible = form.Visible, minimized = form.WindowState == FormWindowState.Minimized,
                    onScreen = inside, runtimeStarted = false, productionMutexTouched = false, processId = Environment.ProcessId
                }));
                form.Close();
            };
            string scenario = Program.Argument(args, "--test-scenario") ?? "";
            // Each scenario puts the window into a state that the client's activation must undo.
            // ready.json signals that the host is waiting.
            form.Shown += (_, _) =>
            {
                if (scenario == "hidden") form.Hide();
                else if (scenario == "minimized") form.WindowState = FormWindowState.Minimized;
                else if (scenario == "offscreen")
                {
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-30000, -30000);
                }
                else if (scenario == "startup")
                {
                    // Hides and untags the window, then tags it again after 800 ms, so the client
                    // has to keep retrying until the tag appears.
                    activation.Unmark(form.Handle);
                    form.Hide();
                    startup.Tick += (_, _) =>
                    {
                        activation.Mark(form.Handle);
                        startup.Stop();
                    };
                    startup.Start();
                }
                else throw new ArgumentException("Unknown isolated window scenario.");
                File.WriteAllText(Path.Combine(folder, "ready.json"),
                    JsonSerializer.Serialize(new { ready = true, processId = Environment.ProcessId }));
                timeout.Start();
            };
            // If no activation arrives within 12 s, the form closes without writing a report, and
            // Run returns 10, as it does for a report that records a failure.
            timeout.Tick += (_, _) => { timeout.Stop(); form.Close(); };
            Application.Run(form);
            return File.Exists(report) && passed ? 0 : 10;
        }
        catch
        {
            return 90;
        }
    }
}
