/*
 * Starts the Node server as a child process whose lifetime is tied to a job object, and reads the
 * TCP listener table to find which process listens on the app's port. The process is created
 * suspended, placed in a job set to kill its members when the job handle closes, and only then
 * resumed, so it never runs outside the job. OwnedNodeProcess owns both handles; disposing it
 * closes the job, which ends the process, and then waits briefly for the exit. WindowsNative holds
 * the struct layouts and imports these types share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CyreMex.Windows;

static class WindowsNative
{
    /// <summary>
    /// SetInformationJobObject reads the fields in declaration order, so their order and types must
    /// not change.
    /// </summary>
    internal struct BasicLimit
    {
        internal long processTime;
        internal long jobTime;
        internal uint flags;
        internal nuint minWorkingSet;
        internal nuint maxWorkingSet;
        internal uint activeProcessLimit;
        internal nuint affinity;
        internal uint priorityClass;
        internal uint schedulingClass;
    }
    internal struct IoCounters
    {
        internal ulong readOperation;
        internal ulong writeOperation;
        internal ulong otherOperation;
        internal ulong readTransfer;
        internal ulong writeTransfer;
        internal ulong otherTransfer;
    }
    /// <summary>
    /// Start sets only basic.flags and leaves every other field zero.
    /// </summary>
    internal struct ExtendedLimit
    {
        internal BasicLimit basic;
        internal IoCounters io;
        internal nuint processMemory;
        internal nuint jobMemory;
        internal nuint peakProcessMemory;
        internal nuint peakJobMemory;
    }
    /// <summary>
    /// cb must hold the struct size before CreateProcess is called.
    /// </summary>
    internal struct StartupInfo
    {
        internal int cb;
        internal IntPtr reserved, desktop, title;
        internal uint x, y, xSize, ySize, xCountChars, yCountChars, fillAttribute, flags;
        internal ushort showWindow, reserved2;
        internal IntPtr reservedBytes, input, output, error;
    }
    internal struct ProcessInformation
    {
        internal IntPtr process, thread;
        internal uint processId, threadId;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct DataBlob { internal int length; internal IntPtr data; }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateJobObject(IntPtr attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool SetInformationJobObject(SafeFileHandle job, int informationClass, ref ExtendedLimit information, int size);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool AssignProcessToJobObject(SafeFileHandle job, SafeProcessHandle process);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool CreateProcess(string applicationName, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string currentDirectory, ref StartupInfo startup, out ProcessInformation information);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint ResumeThread(IntPtr thread);
    [DllImport("kernel32.dll")]
    internal static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint code);
    [DllImport("kernel32.dll")]
    internal static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);
    [DllImport("iphlpapi.dll", SetLastError = true)]
    internal static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);
    [DllImport("crypt32.dll", SetLastError = true)]
    internal static extern bool CryptProtectData(ref DataBlob input, string? description, IntPtr entropy, IntPtr reserved, IntPtr prompt, uint flags, out DataBlob output);
    [DllImport("crypt32.dll", SetLastError = true)]
    internal static extern bool CryptUnprotectData(ref DataBlob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, uint flags, out DataBlob output);
    [DllImport("kernel32.dll")]
    internal static extern IntPtr LocalFree(IntPtr memory);
    /// <summary>CRYPTPROTECT_UI_FORBIDDEN: DPAPI fails rather than showing any prompt.</summary>
    internal const uint CryptProtectUiForbidden = 0x1;
    /// <summary>
    /// Turns a false return into a Win32Exception with the last error, which is meaningful only for
    /// imports declared with SetLastError.
    /// </summary>
    internal static void Require(bool success)
    {
        if (!success) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}

sealed class OwnedNodeProcess : IDisposable
{
    readonly SafeFileHandle job;
    readonly SafeProcessHandle process;
    internal uint Id { get; }
    /// <summary>
    /// Reports the process as exited when the handle is closed, when the exit-code query fails, or
    /// when the code is anything other than 259.
    /// </summary>
    internal bool HasExited => process.IsClosed || !WindowsNative.GetExitCodeProcess(process, out uint code) || code != 259;
    OwnedNodeProcess(SafeFileHandle jobHandle, SafeProcessHandle processHandle, uint id)
    {
        job = jobHandle;
        process = processHandle;
        Id = id;
    }
    internal static OwnedNodeProcess Start(AppConfiguration configuration,
        IReadOnlyDictionary<string, string> environment)
    {
        // Created first so the process can be placed in the job before any of its code runs.
        SafeFileHandle jobHandle = WindowsNative.CreateJobObject(IntPtr.Zero, null);
        if (jobHandle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        SafeProcessHandle? processHandle = null;
        IntPtr block = IntPtr.Zero;
        var information = default(WindowsNative.ProcessInformation);
        try
        {
            const int killOnClose = 0x2000;
            // killOnClose makes every process in the job end when the job handle closes, so the
            // server does not outlive this object.
            var limit = new WindowsNative.ExtendedLimit { basic = new WindowsNative.BasicLimit { flags = killOnClose } };
            WindowsNative.Require(WindowsNative.SetInformationJobObject(jobHandle, 9,
                ref limit, Marshal.SizeOf<WindowsNative.ExtendedLimit>()));
            // Builds the environment block from entries sorted by key, ignoring case, joined by
            // NUL and ended with two NULs. For example, {B=2, a=1} becomes a=1\0B=2\0\0.
            string entries = string.Join('\0', environment.OrderBy(pair => pair.Key,
                StringComparer.OrdinalIgnoreCase).Select(pair => pair.Key + "=" + pair.Value));
            block = Marshal.StringToHGlobalUni(entries + "\0\0");
            var startup = new WindowsNative.StartupInfo { cb = Marshal.SizeOf<WindowsNative.StartupInfo>() };
            // The command line repeats the executable as its first argument. A StringBuilder is
            // used because CreateProcess may write into the buffer.
            var line = new StringBuilder(Quote(configuration.NodeExecutable) + " " +
                Quote(configuration.ServerScript));
            const uint suspended = 0x00000004, createNoWindow = 0x08000000, unicode = 0x00000400;
            // The process starts suspended so it can join the job before running. The unicode flag
            // matches the UTF-16 environment block, and no console window is created.
            WindowsNative.Require(WindowsNative.CreateProcess(configuration.NodeExecutable,
                line, IntPtr.Zero, IntPtr.Zero, false, suspended | createNoWindow | unicode,
                block, configuration.RuntimeDirectory, ref startup, out information));
            processHandle = new SafeProcessHandle(information.process, true);
            WindowsNative.Require(WindowsNative.AssignProcessToJobObject(jobHandle, processHandle));
            // ResumeThread signals failure by returning uint.MaxValue.
            if (WindowsNative.ResumeThread(information.thread) == uint.MaxValue)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return new OwnedNodeProcess(jobHandle, processHandle, information.processId);
        }
        catch
        {
            // On any failure after the process exists, the suspended process is terminated and
            // both handles are released before the exception is rethrown.
            if (processHandle is not null) { WindowsNative.TerminateProcess(processHandle, 1); processHandle.Dispose(); }
            jobHandle.Dispose();
            throw;
        }
        finally
        {
            // The thread handle is not needed after resuming, and the environment block is read
            // only during CreateProcess, so both are freed on every path.
            if (information.thread != IntPtr.Zero) WindowsNative.CloseHandle(information.thread);
            if (block != IntPtr.Zero) Marshal.FreeHGlobal(block);
        }
    }
    /// <summary>
    /// Wraps the value in quotes and escapes embedded quotes with a backslash, so a path with
    /// spaces stays one argument.
    /// </summary>
    internal static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
    public void Dispose()
    {
        // Closing the job first ends the process through kill-on-close. The method then waits up
        // to 3 s for the exit before releasing the handle.
        job.Dispose();
        if (!process.IsClosed) WindowsNative.WaitForSingleObject(process, 3000);
        process.Dispose();
    }
}

static class LoopbackOwner
{
    const int TcpTableOwnerPidListener = 3;
    /// <summary>
    /// Returns null when nothing listens on AppConfiguration.Port, and the owning process id when
    /// one process listens there on the expected address. It returns 0 when the port is bound on
    /// another address or by more than one process.
    /// </summary>
    internal static uint? ReadPortOwner()
    {
        int size = 0;
        // The first call passes a zero size only to learn the needed buffer size; any status other
        // than the two accepted ones throws.
        uint firstStatus = WindowsNative.GetExtendedTcpTable(IntPtr.Zero, ref size, false,
            2, TcpTableOwnerPidListener, 0);
        if (firstStatus != 122 && firstStatus != 0) throw new Win32Exception((int)firstStatus);
        IntPtr table = Marshal.AllocHGlobal(size);
        try
        {
            uint status;
            // A listener added since the size query makes the call report the larger size; the
            // buffer grows to it and the table is read again.
            while ((status = WindowsNative.GetExtendedTcpTable(table, ref size, false, 2, TcpTableOwnerPidListener, 0)) == 122)
                table = Marshal.ReAllocHGlobal(table, (IntPtr)size);
            if (status != 0) throw new Win32Exception((int)status);
            // The table starts with a 4-byte row count, followed by 24-byte rows. Row 2 starts at
            // 4 + 2*24 = 52, with the address at +4, the port at +8 and the process id at +20.
            int count = Marshal.ReadInt32(table);
            uint? owner = null;
            for (int index = 0; index < count; index++)
            {
                int offset = 4 + index * 24;
                uint rawAddress = unchecked((uint)Marshal.ReadInt32(table, offset + 4));
                var rawPort = unchecked((ushort)Marshal.ReadInt32(table, offset + 8));
                // The port is stored in network byte order, so its two low bytes are swapped. For
                // example, raw 0x901F becomes 0x1F90, which is 8080.
                if (((rawPort >> 8) | ((rawPort & 255) << 8)) != AppConfiguration.Port) continue;
                // A listener on the port with any other address value makes the result 0 at once.
                if (rawAddress != 0x0100007F) return 0;
                uint pid = unchecked((uint)Marshal.ReadInt32(table, offset + 20));
                if (owner is not null && owner.Value != pid) return 0;
                owner = pid;
            }
            return owner;
        }
        finally { Marshal.FreeHGlobal(table); }
    }
}
