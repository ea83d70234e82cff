/*
 * Runs two isolated self-check modes for the local-network phone connection. Run builds a
 * throwaway profile under a required, fully qualified test root and works through LanConnection
 * certificate storage, PrivateNetworks, the LanFirewall script text, device persistence gated by
 * the current relay process and descriptor, and the close and page permission policies. It then
 * adds the NativeConnectV2Tests count and writes a report. Integration reads one JSON config line
 * from standard input, checks its ports and addresses, and starts a LanConnection. It then maps
 * each JSON command line to a connection method and echoes every Changed event as a JSON line.
 * Both return 0 on success and 20 on any exception.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace CyreMex.Windows;

internal static class LanHostTests
{
    /// <summary>
    /// Returns 0 only if every check passes. The first false check throws, which ends the run with
    /// 20; checks then holds how many passed before the failure.
    /// </summary>
    internal static int Run(string[] args)
    {
        int checks = 0;
        // Throwing instead of returning lets the single catch below produce the failure report;
        // the counter moves only on success.
        void Check(bool valid)
        {
            if (!valid)
            {
                throw new InvalidOperationException("LAN host check failed.");
            }
            checks++;
        }

        try
        {
            // There is no default root, so a missing argument fails before any file is created.
            string root = Program.Argument(args, "--test-data-root") ?? throw new InvalidOperationException("An isolated test folder is required.");
            // Rejects relative paths and the installed profile directory, compared
            // case-insensitively after normalising, so the run cannot write into the installed
            // profile.
            if (!Path.IsPathFullyQualified(root) || Path.GetFullPath(root).Equals(AppConfiguration.Installed.ProfileDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("An isolated test folder is required.");
            }
            // A new GUID subfolder ("N" format, 32 hex digits without hyphens) keeps every run
            // apart from earlier ones under the same root.
            string profile = Path.Combine(root, "lan-host-" + Guid.NewGuid().ToString("N"));
            AppConfiguration configuration = new(AppContext.BaseDirectory, profile);

            using LanConnection first = new(configuration, () => false, null, null);
            // A fresh profile must start disabled with an empty device list.
            Check(!first.Enabled && first.Devices.Count == 0);
            using X509Certificate2 certificate = first.ReadCertificate();
            // The SHA-256 of the certificate's raw bytes is its identity for the reload
            // comparisons below.
            byte[] certificateHash = SHA256.HashData(certificate.RawData);
            // The generated identity must carry a private key and stay valid for more than four
            // years from now.
            Check(certificate.HasPrivateKey && certificate.NotAfter > DateTime.UtcNow.AddYears(4));
            byte[] stored = File.ReadAllBytes(Path.Combine(profile, "LanConnection", "identity.pfx.dpapi"));
            // Read as UTF-8, the stored identity file must not contain a PEM private key marker.
            Check(!Encoding.UTF8.GetString(stored).Contains("PRIVATE KEY", StringComparison.Ordinal));
            // The next check passes only if the bytes returned here load as the same PFX with its
            // private key.
            byte[] pfx = LocalSecurity.Protect(stored, false);
            try
            {
                using X509Certificate2 restored = new(pfx, (string?)null, X509KeyStorageFlags.EphemeralKeySet);
                Check(restored.HasPrivateKey && SHA256.HashData(restored.RawData).SequenceEqual(certificateHash));
            }
            finally
            {
                // Clears the plain PFX bytes whether or not the load above succeeded.
                CryptographicOperations.ZeroMemory(pfx);
            }
            // The first instance is disabled before a second one opens the same profile.
            first.Disable();

            using LanConnection reopened = new(configuration, () => false, null, null);
            using X509Certificate2 reopenedCertificate = reopened.ReadCertificate();
            // Reopening the profile must reuse the stored certificate and ServerId rather than
            // generate new ones.
            Check(SHA256.HashData(reopenedCertificate.RawData).SequenceEqual(certificateHash));
            Check(first.ServerId == reopened.ServerId);
            string devicesJson = File.ReadAllText(Path.Combine(profile, "LanConnection", "devices.json"));
            // The saved device list must hold neither a PEM private key marker nor a deviceToken
            // field.
            Check(!devicesJson.Contains("PRIVATE KEY", StringComparison.Ordinal) && !devicesJson.Contains("deviceToken", StringComparison.Ordinal));

            // Covers the 10, 192.168 and 172 private ranges, including both ends of 172.16 to
            // 172.31.
            foreach (string address in new[] { "10.1.2.3", "192.168.1.2", "172.16.2.3", "172.31.2.3" })
            {
                Check(PrivateNetworks.PrivateAddress(address));
            }
            // Loopback, a public address, 172.32 just past the range, a .255 host and IPv6
            // loopback must all be refused.
            foreach (string address in new[] { "127.0.0.1", "8.8.8.8", "172.32.1.1", "192.168.1.255", "::1" })
            {
                Check(!PrivateNetworks.PrivateAddress(address));
            }

            // The script is only generated as text; nothing here runs it.
            string script = LanFirewall.RuleScript("C:\\Users\\Test\\AppData\\Local\\Programs\\CyreMex\\runtime-tools\\node.exe");
            // The rule must be limited to the Private profile, the local subnet and port 33553.
            Check(script.Contains("-Profile Private", StringComparison.Ordinal) && script.Contains("-RemoteAddress LocalSubnet", StringComparison.Ordinal) && script.Contains("-LocalPort 33553", StringComparison.Ordinal));
            // The script must not change firewall profiles, target any profile or add block rules.
            Check(!script.Contains("Set-NetFirewallProfile", StringComparison.Ordinal) && !script.Contains("Profile Any", StringComparison.Ordinal) && !script.Contains("-Action Block", StringComparison.Ordinal));
            // The rule is bound to one program path, and an existing rule for a different program
            // is detected.
            Check(script.Contains("-Program $program", StringComparison.Ordinal) && script.Contains("$a.Program -ne $program", StringComparison.Ordinal));
            string customScript = LanFirewall.RuleScript(Path.Combine("D:\\CyreMex\\Program", "runtime-tools", "node.exe"));
            // The path appears as a single-quoted literal, and the text before the $program=
            // assignment also changes with the path.
            Check(customScript.Contains("$program='D:\\CyreMex\\Program\\runtime-tools\\node.exe'", StringComparison.Ordinal) && customScript.Split("$program=")[0] != script.Split("$program=")[0]);
            Check(customScript.Contains("-Profile Private", StringComparison.Ordinal) && customScript.Contains("-RemoteAddress LocalSubnet", StringComparison.Ordinal) && customScript.Contains("-LocalPort 33553", StringComparison.Ordinal));
            // Only the bare flag counts as a configure request; extra arguments such as --base-dir
            // make it a non-request.
            Check(LanFirewall.IsConfigureRequest(new[] { "--configure-lan-firewall" }) && !LanFirewall.IsConfigureRequest(new[] { "--configure-lan-firewall", "--base-dir", root }));
            using (MemoryStream invalid = new(Encoding.UTF8.GetBytes("invalid executable")))
            {
                // A stream of plain text must not match the verified executable.
                Check(!LanFirewall.MatchesVerifiedDNode(invalid));
            }
            string otherUserScript = LanFirewall.RuleScript("C:\\Users\\Other\\AppData\\Local\\Programs\\CyreMex\\runtime-tools\\node.exe");
            // Install paths for two users must produce different leading script text.
            Check(script.Split("$program=")[0] != otherUserScript.Split("$program=")[0]);
            // A same-named rule in another group is reported as ambiguous rather than reused.
            Check(script.Contains("$r.Group -ne $group", StringComparison.Ordinal) && script.Contains("Ambiguous existing rule", StringComparison.Ordinal));
            // The script never removes or edits rules; it creates one only when none exists.
            Check(!script.Contains("Remove-NetFirewallRule", StringComparison.Ordinal) && !script.Contains("Set-NetFirewallRule", StringComparison.Ordinal) && script.Contains("$existing.Count -eq 0", StringComparison.Ordinal));

            using Process oldRelay = new();
            using Process newRelay = new();
            // Reflection swaps the private relay process. If the field is renamed, GetField
            // returns null and SetValue throws, failing the run.
            FieldInfo child = typeof(LanConnection).GetField("child", BindingFlags.Instance | BindingFlags.NonPublic)!;
            // These Process objects are never started; only their identity is compared against the
            // stored child.
            child.SetValue(reopened, oldRelay);
            List<LanDevice> devices =
            [
                new LanDevice(Guid.NewGuid().ToString(), "Test phone", new string('a', 64), 1L, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null)
            ];
            // Persisting succeeds when the caller's relay is the current child.
            Check(reopened.PersistDevices(oldRelay, devices));
            reopened.Disable();
            // After Disable, the same relay can no longer persist, and the earlier single device
            // stays stored.
            Check(!reopened.PersistDevices(oldRelay, []));
            Check(!reopened.Enabled && reopened.Devices.Count == 1);
            child.SetValue(reopened, newRelay);
            // With newRelay current, a late write from oldRelay is refused.
            Check(!reopened.PersistDevices(oldRelay, []));
            Check(reopened.PersistDevices(newRelay, []));
            // The empty list from the current relay clears the devices, and the connection stays
            // disabled.
            Check(!reopened.Enabled && reopened.Devices.Count == 0);

            FieldInfo descriptor = typeof(LanConnection).GetField("descriptor", BindingFlags.Instance | BindingFlags.NonPublic)!;
            // A connect-version-2 pending record whose expiry is 300000 ms, or five minutes,
            // ahead.
            LanDevice pending = devices[0] with
            {
                ConnectVersion = 2,
                State = "pending",
                ClientKeyFingerprint = new string('b', 64),
                SessionId = Guid.NewGuid().ToString(),
                SessionHash = new string('c', 64),
                WindowsBrowserDeviceId = "windows-unit-device",
                WindowsDeviceName = "Windows kitchen",
                AndroidBrowserDeviceId = "android-unit-device",
                PendingExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 300000L
            };
            // The descriptor names the Windows device and household that the pending record refers
            // to.
            descriptor.SetValue(reopened, new LanDescriptor("Windows kitchen", "windows-unit-device", "unit-household"));
            Check(reopened.PersistDevices(newRelay, [pending]));
            // The receipt ties the session id and hash and the Android device to the target
            // household.
            LanMembershipReceipt receipt = new(pending.SessionId, pending.SessionHash, pending.AndroidBrowserDeviceId, "unit-household");
            LanDevice active = pending with
            {
                State = "active",
                TargetHouseholdId = "unit-household",
                BusinessReceipt = receipt,
                CommitId = Guid.NewGuid().ToString()
            };
            descriptor.SetValue(reopened, new LanDescriptor("Another Windows kitchen", "other-unit-device", "another-household"));
            // Moving to active while the descriptor names another device and household is refused.
            Check(!reopened.PersistDevices(newRelay, [active]));
            // The refused write leaves the stored record pending.
            Check(reopened.Devices[0].State == "pending");
            descriptor.SetValue(reopened, new LanDescriptor("Windows kitchen", "windows-unit-device", "unit-household"));
            // The same transition succeeds once the descriptor matches the pending record again.
            Check(reopened.PersistDevices(newRelay, [active]));
            descriptor.SetValue(reopened, new LanDescriptor("Another Windows kitchen", "other-unit-device", "another-household"));
            // Rewriting an already active record succeeds even after the descriptor changes, so
            // the descriptor gate shows up here only on the pending-to-active step.
            Check(reopened.PersistDevices(newRelay, [active]));
            // Clears the devices again before the policy checks.
            Check(reopened.PersistDevices(newRelay, []));

            // The positive case; each following line changes one argument, and every change must
            // turn hiding into exiting.
            Check(LanClosePolicy.HideInsteadOfExit(CloseReason.UserClosing, false, true, true, 1));
            Check(!LanClosePolicy.HideInsteadOfExit(CloseReason.UserClosing, true, true, true, 1));
            Check(!LanClosePolicy.HideInsteadOfExit(CloseReason.UserClosing, false, false, true, 1));
            Check(!LanClosePolicy.HideInsteadOfExit(CloseReason.UserClosing, false, true, false, 1));
            Check(!LanClosePolicy.HideInsteadOfExit(CloseReason.UserClosing, false, true, true, 0));
            // A system shutdown always exits even with every other argument as in the positive
            // case.
            Check(!LanClosePolicy.HideInsteadOfExit(CloseReason.WindowsShutDown, false, true, true, 1));

            // The background setting is persisted, so a new instance on the same profile reads it
            // back as false.
            reopened.SetBackground(false);
            using LanConnection background = new(configuration, () => false, null, null);
            Check(!background.KeepInBackground);
            reopened.SetBackground(true);
            // KeepInBackground reflects the setting at once, while ShouldKeepInBackground stays
            // false for this disabled connection.
            Check(reopened.KeepInBackground && !reopened.ShouldKeepInBackground);

            string settings = "http://127.0.0.1:3093/settings";
            // Allowed only when both URLs are the local settings page, the first flag is true, the
            // next two are false and the action is connect-phone. Each following line breaks one
            // of these.
            Check(NativeConnectionPolicy.Connect(settings, settings, true, false, false, "connect-phone"));
            Check(!NativeConnectionPolicy.Connect("https://foreign.example/", settings, true, false, false, "connect-phone"));
            Check(!NativeConnectionPolicy.Connect(settings, "https://openrouter.ai/", true, false, false, "connect-phone"));
            Check(!NativeConnectionPolicy.Connect(settings, settings, false, false, false, "connect-phone"));
            Check(!NativeConnectionPolicy.Connect(settings, settings, true, true, false, "connect-phone"));
            Check(!NativeConnectionPolicy.Connect(settings, settings, true, false, true, "connect-phone"));
            Check(!NativeConnectionPolicy.Connect(settings, settings, true, false, false, "https://foreign.example/"));
            // Camera and microphone are denied on the settings page unless the last flag is true.
            Check(NativeCaptureGuard.Permission(settings, settings, true, false, false, CoreWebView2PermissionKind.Camera) == CoreWebView2PermissionState.Deny);
            Check(NativeCaptureGuard.Permission(settings, settings, true, false, false, CoreWebView2PermissionKind.Microphone) == CoreWebView2PermissionState.Deny);
            Check(NativeCaptureGuard.Permission(settings, settings, true, false, true, CoreWebView2PermissionKind.Camera) == CoreWebView2PermissionState.Allow);

            // Each private API path, with or without a query, is allowed from the local origin and
            // blocked from any other host.
            foreach (string path in new[] { "/api/household-sync", "/api/household-sync/events", "/api/import/recipe-source", "/api/import/recipe-source?id=1", "/api/import/recipe-timing-refresh" })
            {
                Check(!PrivateApiPolicy.BlockExternal("http://127.0.0.1:3093" + path));
                Check(PrivateApiPolicy.BlockExternal("https://caldevo-lite.example" + path));
            }
            // A percent-encoded path must still be recognised and blocked.
            Check(PrivateApiPolicy.BlockExternal("https://foreign.example/%61pi/import/recipe-source"));
            // Paths outside the private API list are not blocked, even on other hosts.
            Check(!PrivateApiPolicy.BlockExternal("https://openrouter.ai/api/v1/chat/completions"));
            Check(!PrivateApiPolicy.BlockExternal("https://public.example/api/import/recipe-page"));

            // The sub-suite's checks count toward the same total; its failures land in the same
            // catch.
            checks += NativeConnectV2Tests.Run();
            // The report also records how many private interfaces the machine shows right now and
            // the profile diagnostic.
            Program.WriteReport(args, new
            {
                passed = true,
                checks,
                dpapiIdentityTest = true,
                privateNetworkPolicy = true,
                privateInterfacesObserved = PrivateNetworks.Read().Count,
                privateNetworkRead = NetworkProfiles.Diagnostic,
                firewallScriptOnly = true,
                firewallExecuted = false,
                realPhoneTouched = false
            });
            return 0;
        }
        catch
        {
            // The failure report gives only the count reached, with no exception details.
            Program.WriteReport(args, new { passed = false, checks, error = "Isolated LAN host check failed. No firewall or phone changes were performed." });
            return 20;
        }
    }

    /// <summary>
    /// Returns 0 on a stop command or end of input, and 20 on any failure, after writing an error
    /// event.
    /// </summary>
    internal static async Task<int> Integration(string[] args)
    {
        // Updated at each phase so the error event shows where the run stopped.
        string stage = "read-test-profile";
        try
        {
            string profile = Program.Argument(args, "--test-data-root") ?? throw new InvalidOperationException();
            if (!Path.IsPathFullyQualified(profile) || Path.GetFullPath(profile).Equals(AppConfiguration.Installed.ProfileDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException();
            }
            stage = "read-test-config";
            string line = await Console.In.ReadLineAsync() ?? throw new InvalidOperationException();
            // Any input line longer than 32768 characters ends the run.
            if (line.Length > 32768)
            {
                throw new InvalidOperationException();
            }
            using JsonDocument document = JsonDocument.Parse(line);
            JsonElement config = document.RootElement;
            string baseDirectory = config.GetProperty("baseDirectory").GetString() ?? throw new InvalidOperationException();
            if (!Path.IsPathFullyQualified(baseDirectory))
            {
                throw new InvalidOperationException();
            }
            string[] addresses = JsonSerializer.Deserialize<string[]>(config.GetProperty("addresses")) ?? throw new InvalidOperationException();
            int upstreamPort = config.GetProperty("upstreamPort").GetInt32();
            int port = config.GetProperty("port").GetInt32();
            string[]? advertised = config.TryGetProperty("advertisedAddresses", out JsonElement advertisedValue)
                ? JsonSerializer.Deserialize<string[]>(advertisedValue)
                : null;
            // If given, advertised addresses must number 1 to 8, all private and all distinct.
            if (advertised != null &&
                (advertised.Length is < 1 or > 8 ||
                 advertised.Any(a => !PrivateNetworks.PrivateAddress(a)) ||
                 advertised.Distinct().Count() != advertised.Length))
            {
                throw new InvalidOperationException();
            }
            // The upstream port must differ from the app's own port. Both ports must be 1024 to
            // 65535, and listen addresses must be loopback or private.
            if (upstreamPort == AppConfiguration.Port || upstreamPort is < 1024 or > 65535 || port is < 1024 or > 65535 ||
                addresses.Any(a => a != "127.0.0.1" && !PrivateNetworks.PrivateAddress(a)))
            {
                throw new InvalidOperationException();
            }
            // The bridge secret is optional and passed through as given, or null.
            string? bridgeSecret = config.TryGetProperty("connectBridgeSecret", out JsonElement secretValue) ? secretValue.GetString() : null;

            stage = "create-native-controller";
            using LanConnection connection = new(new AppConfiguration(baseDirectory, profile), () => true, new LanTestOptions(addresses, port, upstreamPort, advertised), bridgeSecret);
            if (config.TryGetProperty("connectDescriptor", out JsonElement descriptorValue))
            {
                // A descriptor in the config is applied before the relay starts.
                await connection.SetDescriptorAsync(JsonSerializer.Deserialize<LanDescriptor>(descriptorValue, LanConnection.JsonOptions) ?? throw new InvalidOperationException());
            }
            JsonElement? consentRequest = null;
            object consentLock = new();
            // Events can arrive on another thread, so the last connect request is kept under a
            // lock. Clone detaches it from the event's document, and a newer request replaces the
            // older one.
            connection.Changed += data =>
            {
                if (NativeConnectV2.Text(data, "event") == "connect-request")
                {
                    lock (consentLock)
                    {
                        consentRequest = data.Clone();
                    }
                }
                // Every event, connect requests included, is echoed as one flushed JSON line.
                Console.Out.WriteLine(data.GetRawText());
                Console.Out.Flush();
            };

            stage = "start-native-relay";
            await connection.EnableAsync();
            // Signals the driver that the relay is up and gives its process id.
            Console.Out.WriteLine(JsonSerializer.Serialize(new { @event = "nativeReady", relayProcessId = connection.RelayProcessId, isolatedProfile = true }));
            Console.Out.Flush();

            string? commandLine;
            // Ends on end of input as well as on a stop command.
            while ((commandLine = await Console.In.ReadLineAsync()) != null)
            {
                if (commandLine.Length > 32768)
                {
                    throw new InvalidOperationException();
                }
                using JsonDocument command = JsonDocument.Parse(commandLine);
                string? type = command.RootElement.GetProperty("type").GetString();
                stage = "test-control-message";
                if (type == "native-confirmation")
                {
                    JsonElement? request;
                    lock (consentLock)
                    {
                        request = consentRequest;
                    }
                    // A confirmation before any connect request has arrived ends the run.
                    if (!request.HasValue)
                    {
                        throw new InvalidOperationException();
                    }
                    // Both the stored request and the command reach the form's isolated consent
                    // check; its result is reported.
                    bool passed = await LanConnectionForm.VerifyIsolatedConsent(connection, request.Value, command.RootElement);
                    Console.Out.WriteLine(JsonSerializer.Serialize(new { @event = "nativeConsentTest", passed, actualWinFormsButton = true, firewallExecuted = false, realUserAppsTouched = false }));
                    Console.Out.Flush();
                    continue;
                }
                if (type == "pairing")
                {
                    await connection.CreateCodeAsync();
                    continue;
                }
                if (type == "cancel")
                {
                    await connection.CancelCodeAsync();
                    continue;
                }
                if (type == "revoke")
                {
                    // A null deviceId becomes an empty string before the revoke call.
                    await connection.RevokeAsync(command.RootElement.GetProperty("deviceId").GetString() ?? "");
                    continue;
                }
                if (type == "invite")
                {
                    await connection.BeginInvitationAsync();
                    continue;
                }
                if (type == "ensure-invitation")
                {
                    await connection.EnsureInvitationAsync();
                    continue;
                }
                if (type == "ensure-ready-invitation")
                {
                    // Read before the ensure call, so the event reports whether a refresh was
                    // needed beforehand.
                    bool needed = connection.InvitationNeedsIdleRefresh;
                    await connection.EnsureReadyInvitationAsync();
                    Console.Out.WriteLine(JsonSerializer.Serialize(new { @event = "readiness-checked", needed, invitation = connection.CurrentInvitation }));
                    continue;
                }
                if (type == "connect-decision")
                {
                    JsonElement decision = command.RootElement.GetProperty("decision");
                    JsonElement? request;
                    lock (consentLock)
                    {
                        request = consentRequest;
                    }
                    // The decision must repeat the session id, request id and session hash of the
                    // last stored request; any mismatch ends the run.
                    if (!request.HasValue ||
                        NativeConnectV2.Text(decision, "sessionId") != NativeConnectV2.Text(request.Value, "sessionId") ||
                        NativeConnectV2.Text(decision, "requestId") != NativeConnectV2.Text(request.Value, "requestId") ||
                        NativeConnectV2.Text(decision, "sessionHash") != NativeConnectV2.Text(request.Value, "sessionHash"))
                    {
                        throw new InvalidOperationException();
                    }
                    await connection.DecisionAsync(request.Value, decision.GetProperty("approved").GetBoolean());
                    continue;
                }
                if (type == "descriptor")
                {
                    await connection.SetDescriptorAsync(JsonSerializer.Deserialize<LanDescriptor>(command.RootElement.GetProperty("descriptor"), LanConnection.JsonOptions) ?? throw new InvalidOperationException());
                    continue;
                }
                if (type == "provide-household")
                {
                    await connection.ProvideHouseholdAsync(command.RootElement.GetProperty("value"));
                    continue;
                }
                if (type == "cancel-invitation")
                {
                    await connection.CancelInvitationAsync();
                    continue;
                }
                if (type == "stop")
                {
                    break;
                }
                // Any unknown command type ends the run through the catch below.
                throw new InvalidOperationException();
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Gives the stage, the exception type name and its HResult as eight hex digits, plus
            // the native code for a Win32Exception or 0 otherwise.
            Console.Out.WriteLine(JsonSerializer.Serialize(new
            {
                @event = "error",
                message = "Isolated native LAN test stopped safely.",
                stage,
                errorType = ex.GetType().Name,
                errorHResult = ex.HResult.ToString("X8"),
                nativeError = ex is System.ComponentModel.Win32Exception win32 ? win32.NativeErrorCode : 0
            }));
            return 20;
        }
    }
}
