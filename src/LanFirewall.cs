/*
 * Makes sure one inbound firewall rule exists that lets the bundled node.exe accept TCP on port
 * 33553 from the local subnet on Private networks. EnsureAsync first runs a read-only PowerShell
 * check and only asks for elevation when that check fails. RequestAsync relaunches this executable
 * as administrator with the configure argument, which IsConfigureRequest recognises.
 * ConfigureInstalled then checks rights, install location and runtime file before running
 * RuleScript through a pinned powershell.exe. Every failed check or exception becomes exit code
 * 20, and success becomes 0.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace CyreMex.Windows;

/// <summary>Creates only the exact inbound rule that lets a home Wi-Fi device use the local API.</summary>
internal static class LanFirewall {
    private const string ConfigureArgument = "--configure-lan-firewall";
    /// <summary>
    /// Compared with the uppercase hex that Convert.ToHexString produces, so the letter case of
    /// this constant matters.
    /// </summary>
    private const string DNodeSha256 = "3602F2BB1A10F2CBAB4C36886218A33C1AB3DB87290E73B033C46C77147D0237";

    /// <summary>
    /// Only the argument on its own counts; any extra argument makes this false.
    /// </summary>
    internal static bool IsConfigureRequest(string[] args) {
        return args.Length == 1 && args[0] == ConfigureArgument;
    }

    /// <summary>
    /// Hashes the stream from its current position to its end, so callers pass a freshly opened
    /// stream.
    /// </summary>
    internal static bool MatchesVerifiedDNode(Stream file) {
        return Convert.ToHexString(SHA256.HashData(file)) == DNodeSha256;
    }

    // Key the rule twice on install: the Name (identity) and Group (value) both carry a
    // fingerprint of the exact program path.
    internal static string RuleScript(string nodePath) {
        // Doubling every quote that PowerShell ends a single-quoted literal at (the ASCII one and
        // the typographic U+2018 to U+201B) keeps the path inside the literal assigned to $program.
        string escaped = Regex.Replace(nodePath, "['\u2018-\u201B]", "$0$0");
        // Takes the first 20 hex characters (80 bits) of SHA-256 over the upper-cased full path.
        // The same path in another letter case gives the same rule name, and a different install
        // path gives a different one.
        string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(nodePath).ToUpperInvariant()))).Substring(0, 20);
        // An existing rule is never modified. If exactly one rule has this name, its group, state,
        // profile, direction, action, port, protocol, program and remote address are all checked,
        // and any mismatch throws. With Stop set, that throw ends PowerShell with a nonzero exit
        // code.
        return "$ErrorActionPreference='Stop'; $name='CyreMex.HomeWifi.33553." + fingerprint + "'; $group='CyreMex.HomeWifi." + fingerprint + "'; $program='" + escaped + "'; $existing=@(Get-NetFirewallRule -Name $name -ErrorAction SilentlyContinue); if($existing.Count -gt 1){throw 'Ambiguous existing rule; nothing changed'}; " +
            "if($existing.Count -eq 0){New-NetFirewallRule -Name $name -Group $group -DisplayName 'CyreMex home Wi-Fi' -Direction Inbound -Action Allow -Enabled True -Profile Private -Protocol TCP -LocalPort 33553 -RemoteAddress LocalSubnet -Program $program | Out-Null}; " +
            "$r=Get-NetFirewallRule -Name $name; if($r.Group -ne $group -or $r.Enabled -ne 'True' -or $r.Profile -ne 'Private' -or $r.Direction -ne 'Inbound' -or $r.Action -ne 'Allow'){throw 'Existing rule is not this app owned scope; nothing removed or overwritten'}; " +
            "$p=$r|Get-NetFirewallPortFilter; $a=$r|Get-NetFirewallApplicationFilter; $s=$r|Get-NetFirewallAddressFilter; if($p.LocalPort -ne '33553' -or $p.Protocol -ne 'TCP' -or $a.Program -ne $program -or $s.RemoteAddress -ne 'LocalSubnet'){throw 'Existing rule scope differs; nothing removed or overwritten'}";
    }

    internal static int ConfigureInstalled(AppConfiguration? dInstallation = null) {
        try {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // Elevation is checked first because creating a firewall rule requires it.
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) {
                return 20;
            }
            string appRoot = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string node;
            FileStream? expectedNode = null;
            if (dInstallation is not null) {
                if (!dInstallation.IsDDriveInstallation) {
                    return 20;
                }
                DDriveInstallation.RequireLauncher();
                ContentUpdateActivation.RequireInstalled(dInstallation);
                node = dInstallation.NodeExecutable;
                // The file is opened with FileShare.Read and held open through the hash and the
                // PowerShell run, so it cannot be rewritten or deleted between verification and
                // rule creation.
                expectedNode = new FileStream(node, FileMode.Open, FileAccess.Read, FileShare.Read);
            } else {
                string marker = Path.Combine(appRoot, ".cyremex-install");
                // The base directory must end in AppData\Local\Programs\CyreMex and hold a marker
                // whose text starts with the setup prefix.
                if (!appRoot.EndsWith(Path.Combine("AppData", "Local", "Programs", "CyreMex"), StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(marker) || !File.ReadAllText(marker).StartsWith("CyreMex Windows Setup - ", StringComparison.Ordinal)) {
                    return 20;
                }
                node = Path.Combine(appRoot, "runtime-tools", "node.exe");
                if (!File.Exists(node) || (File.GetAttributes(node) & FileAttributes.ReparsePoint) != 0) {
                    return 20;
                }
                // Walks every ancestor up to the root, so no directory junction or link anywhere
                // on the path can redirect the program path.
                for (string? directory = Path.GetDirectoryName(node); directory is not null; directory = Path.GetDirectoryName(directory)) {
                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) {
                        return 20;
                    }
                }
            }
            // Only the first branch hashes the file; in the installer branch expected is null and
            // the location checks stand alone.
            using var expected = expectedNode;
            if (expected is not null && !MatchesVerifiedDNode(expected)) {
                return 20;
            }
            using var process = Process.Start(PowerShellStart(RuleScript(node), dInstallation is not null, false));
            // Waits at most 30 seconds; a timeout and a nonzero PowerShell exit both give 20.
            return process is not null && process.WaitForExit(30000) && process.ExitCode == 0 ? 0 : 20;
        } catch {
            return 20;
        }
    }

    internal static async Task<bool> RequestAsync() {
        try {
            // The runas verb with shell execute raises the UAC prompt; declining it throws, which
            // returns false.
            var start = new ProcessStartInfo(Environment.ProcessPath!) {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = ConfigureArgument,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var process = Process.Start(start);
            if (process is null) {
                return false;
            }
            // No timeout, because the user may take any time to answer the prompt.
            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        } catch {
            return false;
        }
    }

    internal static async Task<bool> HasScopedRuleAsync() {
        try {
            // This path must match the installer-branch path in ConfigureInstalled so that the
            // fingerprint and rule name agree.
            string script = RuleScript(Path.Combine(AppContext.BaseDirectory, "runtime-tools", "node.exe"));
            // Keeps the setup and duplicate check before the create step and the validation from
            // the $r lookup on. The creation is replaced with exit 21, so a missing rule gives a
            // nonzero exit and nothing is written.
            int createStart = script.IndexOf("if($existing.Count -eq 0){", StringComparison.Ordinal);
            int validationStart = script.IndexOf("; $r=Get-NetFirewallRule", createStart, StringComparison.Ordinal);
            // Preserve the exact nested guards; only make an absent rule a read-only miss.
            script = script[..createStart] + "if($existing.Count -eq 0){exit 21}" + script[validationStart..];
            using var process = Process.Start(PowerShellStart(script, DDriveInstallation.IsProgramDirectory(AppContext.BaseDirectory), true));
            if (process is not null) {
                // Both pipes are drained at once so a full buffer cannot stall the child; the text
                // is discarded.
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEndAsync();
                // On timeout WaitAsync throws TimeoutException, which the catch turns into false.
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
                await Task.WhenAll(output, errors);
                if (process.ExitCode == 0) {
                    return true;
                }
            }
        } catch {
        }
        return false;
    }

    // Absolute pinned Windows tools only; do not inherit a changeable D-drive PATH or host profile.
    private static ProcessStartInfo PowerShellStart(string script, bool dInstallation, bool readOnly) {
        // Takes powershell.exe by absolute path under the system folder instead of a PATH lookup.
        string system = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0");
        var start = new ProcessStartInfo(Path.Combine(system, "powershell.exe")) {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = readOnly,
            RedirectStandardError = readOnly
        };
        if (dInstallation) {
            DDriveInstallation.ConfigureChild(start);
            start.WorkingDirectory = system;
            // Pins module loading to the system Modules folder and sends the analysis cache to
            // NUL.
            start.Environment["PSModulePath"] = Path.Combine(system, "Modules");
            start.Environment["PSModuleAnalysisCachePath"] = "NUL";
        }
        // Passing the script UTF-16LE and Base64-encoded through -EncodedCommand avoids
        // command-line quoting, and -NoProfile skips profile scripts.
        foreach (string argument in new[] { "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) }) {
            start.ArgumentList.Add(argument);
        }
        return start;
    }

    internal static async Task<bool> EnsureAsync() {
        // Short-circuits, so elevation is requested only when the read-only check returns false.
        return await HasScopedRuleAsync() || await RequestAsync();
    }
}
