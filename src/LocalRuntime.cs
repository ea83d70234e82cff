/*
 * Starts a local child web service and confirms it is ready and running the expected build, then
 * hands back the pairing secret that the child also receives. StartAsync checks the loopback port
 * is free, gets the persistent storage key from LocalSecurity and makes a fresh random bridge
 * secret. It then builds the child's environment and polls until the child owns the port and
 * reports the expected build id. LocalSecurity keeps the storage key encrypted per Windows user
 * and strips secret-looking variables from the inherited environment. Any startup failure runs
 * Dispose, which cancels update publication, releases the child and clears the secret.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace CyreMex.Windows;

/// <summary>
/// Starts the private production Next service as a direct child, verifies its exact build,
/// and creates the loopback-only bearer that authenticates connect-to-pair requests.
/// </summary>
internal sealed class LocalRuntime : IDisposable
{
    /// <summary>
    /// Set by StartAsync and cleared by Dispose; IsHealthy and ProcessId both read it, so both
    /// report nothing after Dispose.
    /// </summary>
    private OwnedNodeProcess? child;
    private NativeProgramCleanup? programCleanup;
    /// <summary>
    /// Stored before validation so CleanupNotice can fall back to the retention notice even when
    /// startup later fails.
    /// </summary>
    private AppConfiguration? activeConfiguration;
    private CancellationTokenSource? updatePublication;
    /// <summary>
    /// Empty until startup creates it, and reset to empty by Dispose; the same value is passed to
    /// the child as an environment variable.
    /// </summary>
    internal string ConnectBridgeSecret { get; private set; } = "";
    /// <summary>
    /// Prefers the running cleanup's notice, then the retention notice for the last configuration,
    /// and is null before StartAsync has ever been called.
    /// </summary>
    internal string? CleanupNotice => programCleanup?.Notice ?? (activeConfiguration is null ? null : ContentUpdateRetention.Notice(activeConfiguration));
    internal uint? ProcessId => child?.Id;

    /// <summary>True only while the direct child still owns Caldevo's loopback port.</summary>
    internal bool IsHealthy => child is { HasExited: false } && LoopbackOwner.ReadPortOwner() == child.Id;

    /// <summary>
    /// Returns only after the child answers with the matching build id, and throws for a busy port,
    /// early exit, port takeover, build mismatch, bad version body or timeout. Any failure inside
    /// the polling loop disposes this instance first.
    /// </summary>
    internal async Task StartAsync(
        AppConfiguration configuration,
        CancellationToken cancellationToken,
        bool allowSlowStart = false,
        Action? onSlowStart = null)
    {
        activeConfiguration = configuration;
        var expectedBuild = configuration.ValidateRuntime();
        // A non-null owner means another process already holds the port, so the app stops before
        // starting a child.
        if (LoopbackOwner.ReadPortOwner() is not null)
            throw new InvalidOperationException(
                "CyreMex cannot start because its local port (3093) is already in use. Choose Exit CyreMex from its blue tray icon, or restart Windows, then try again.");
        // Binding and then releasing an exclusive listener shows whether the port can be bound at
        // all. The listener is stopped again in every case so the child can bind the port.
        var reservation = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, AppConfiguration.Port)
        {
            ExclusiveAddressUse = true
        };
        try
        {
            reservation.Start();
        }
        catch (System.Net.Sockets.SocketException)
        {
            throw new InvalidOperationException(
                "CyreMex's local port (3093) is already in use. Choose Exit from the other CyreMex tray icon, or close the other app using that connection, then try again.");
        }
        finally
        {
            reservation.Stop();
        }
        cancellationToken.ThrowIfCancellationRequested();

        var storageKey = LocalSecurity.ReadOrCreateKey(configuration);
        // Example: 32 random bytes encode to 44 Base64 characters ending in one '='. Trimming the
        // padding and swapping '+' and '/' gives a 43-character URL-safe token.
        var bridgeSecret = RandomNumberGenerator.GetBytes(32);
        try
        {
            ConnectBridgeSecret = Convert.ToBase64String(bridgeSecret)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }
        finally
        {
            // The raw bytes are wiped even if encoding throws; only the encoded string is kept.
            CryptographicOperations.ZeroMemory(bridgeSecret);
        }
        var environment = LocalSecurity.BuildEnvironment(configuration, storageKey);
        // Added after BuildEnvironment so this value is never replaced by an inherited variable.
        environment["CYREMEX_NATIVE_PAIR_BRIDGE_SECRET"] = ConnectBridgeSecret;
        child = OwnedNodeProcess.Start(configuration, environment);

        // Redirects and proxies are turned off so the probe can only reach the loopback origin
        // directly.
        using var client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false, UseProxy = false
        });
        client.Timeout = TimeSpan.FromSeconds(2);
        var startupTime = Stopwatch.StartNew();
        // Example: with allowSlowStart false the loop gives up after 45 seconds. The onSlowStart
        // callback fires at most once, after 12 seconds.
        var startupLimit = TimeSpan.FromSeconds(allowSlowStart ? 120 : 45);
        var waitingNoticeShown = false;
        try
        {
            while (startupTime.Elapsed < startupLimit)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (child.HasExited)
                    throw new InvalidOperationException(
                        "CyreMex's local service stopped before it was ready. Your saved kitchen is kept. Choose Try again.");
                if (!waitingNoticeShown && startupTime.Elapsed >= TimeSpan.FromSeconds(12))
                {
                    waitingNoticeShown = true;
                    onSlowStart?.Invoke();
                }
                // The value read here is the id of the process that owns the port. It is null
                // while nothing is listening yet, and the loop keeps waiting in that case.
                var portOwner = LoopbackOwner.ReadPortOwner();
                if (portOwner is not null && portOwner != child.Id)
                    throw new InvalidOperationException(
                        "A different app took CyreMex's local port. CyreMex has stopped safely. Close the other app and try again.");
                if (portOwner == child.Id)
                {
                    try
                    {
                        using var probeDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        // Each probe is limited to 2 seconds or to the time left, whichever is
                        // shorter. Example: with 1.3 seconds left, the request is cancelled after
                        // 1.3 seconds. If no time is left, the loop ends with the timeout error.
                        var requestLimit = startupLimit - startupTime.Elapsed;
                        if (requestLimit <= TimeSpan.Zero)
                            break;
                        probeDeadline.CancelAfter(requestLimit < TimeSpan.FromSeconds(2) ? requestLimit : TimeSpan.FromSeconds(2));
                        var probeToken = probeDeadline.Token;
                        using var response = await client.GetAsync(
                            new Uri(AppConfiguration.AppOrigin, "api/app-version"),
                            HttpCompletionOption.ResponseHeadersRead,
                            probeToken);
                        if (response.IsSuccessStatusCode)
                        {
                            using var stream = await response.Content.ReadAsStreamAsync(probeToken);
                            using var buffer = new MemoryStream();
                            var bytes = new byte[4096];
                            int read;
                            while ((read = await stream.ReadAsync(bytes, probeToken)) > 0)
                            {
                                // The size is checked before each write, so at most 16384 bytes
                                // are buffered. A larger body is rejected through the outer catch.
                                if (buffer.Length + read > 16384) throw new InvalidOperationException("The local app returned an invalid version response.");
                                buffer.Write(bytes, 0, read);
                            }
                            using var document = JsonDocument.Parse(buffer.ToArray());
                            if (!document.RootElement.TryGetProperty("buildId", out var buildId) ||
                                buildId.GetString() != expectedBuild)
                                throw new InvalidOperationException(
                                    "CyreMex's local app does not match its installed build. Reinstall this development build.");
                            // Checked again after the response, because the child could have
                            // exited or lost the port while the request was in flight.
                            if (!IsHealthy)
                                throw new InvalidOperationException("CyreMex's local service changed while starting. Try again.");
                            // Update publication and program cleanup start only after a verified
                            // startup, and never for a D-drive installation.
                            if (!configuration.IsDDriveInstallation)
                            {
                                updatePublication = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                                _ = PublishUpdatesAsync(configuration, updatePublication.Token);
                                programCleanup = NativeProgramCleanup.Start(configuration);
                            }
                            return;
                        }
                    }
                    catch (HttpRequestException)
                    {
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                    }
                    catch (JsonException)
                    {
                        throw new InvalidOperationException("The local app returned an invalid version response. Reinstall this development build.");
                    }
                }
                // Polls every 150 milliseconds. The delay observes the caller's token, so
                // cancelling it ends the wait right away.
                await Task.Delay(150, cancellationToken);
            }
            throw new InvalidOperationException(
                "CyreMex took too long to open. Your saved kitchen is kept. Choose Try again.");
        }
        catch
        {
            // Disposes on any failure, including the timeout and caller cancellation, so a
            // half-started child is not left running under this instance.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs without being awaited. The listed exception types are swallowed so a publishing failure
    /// never affects the running app, while any other type faults the discarded task.
    /// </summary>
    private static async Task PublishUpdatesAsync(AppConfiguration configuration, CancellationToken cancellationToken)
    {
        try { await NativeAutomaticRelease.ProvisionAsync(configuration, cancellationToken); }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException or
                              KeyNotFoundException or OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Safe to call more than once, because each field is nulled after use. It does not touch
    /// programCleanup or activeConfiguration.
    /// </summary>
    public void Dispose()
    {
        updatePublication?.Cancel();
        updatePublication?.Dispose();
        updatePublication = null;
        child?.Dispose();
        child = null;
        ConnectBridgeSecret = "";
    }
}

internal static class LocalSecurity
{
    /// <summary>
    /// Returns the storage key as 64 hex characters. An existing protected file is unprotected and
    /// must hold exactly 32 bytes.
    /// </summary>
    internal static string ReadOrCreateKey(AppConfiguration configuration)
    {
        var protectedKeyPath = Path.Combine(configuration.ServerData, "local-security-key.dpapi");
        if (File.Exists(protectedKeyPath))
        {
            // Passing false selects unprotection, which works only for the Windows user whose
            // protection produced the file.
            var keyBytes = Protect(File.ReadAllBytes(protectedKeyPath), false);
            try
            {
                if (keyBytes.Length != 32)
                    throw new InvalidOperationException(
                        "The local security key is damaged. Restore your CyreMex Windows profile backup.");
                return Convert.ToHexString(keyBytes);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(keyBytes);
            }
        }
        // Refuses to create a new key when any file already exists under the data folder, so a
        // fresh key is never paired with existing data.
        if (Directory.Exists(configuration.ServerData) &&
            Directory.EnumerateFiles(configuration.ServerData, "*", SearchOption.AllDirectories).Any())
            throw new InvalidOperationException(
                "Your saved local server data is present but its security key is missing. Restore the CyreMex Windows profile backup before opening it.");
        Directory.CreateDirectory(configuration.ServerData);
        var key = RandomNumberGenerator.GetBytes(32);
        // The key is written to a uniquely named temporary file first, then moved into place.
        // File.Move without overwrite fails if the target already exists, and the finally block
        // removes the leftover temporary file.
        var tempPath = protectedKeyPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(tempPath, Protect(key, true));
            File.Move(tempPath, protectedKeyPath);
            return Convert.ToHexString(key);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    /// <summary>
    /// The flag chooses CryptProtectData when true and CryptUnprotectData when false, with the
    /// UI-forbidden flag so no prompt can appear. The caller owns the returned array.
    /// </summary>
    internal static byte[] Protect(byte[] input, bool protect)
    {
        var inputPointer = Marshal.AllocHGlobal(input.Length);
        var inputBlob = new WindowsNative.DataBlob { length = input.Length, data = inputPointer };
        var outputBlob = new WindowsNative.DataBlob();
        try
        {
            // The input is copied into unmanaged memory for the native call, and that copy is
            // overwritten with zeros before it is freed.
            Marshal.Copy(input, 0, inputPointer, input.Length);
            var succeeded = protect
                ? WindowsNative.CryptProtectData(
                    ref inputBlob, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    WindowsNative.CryptProtectUiForbidden, out outputBlob)
                : WindowsNative.CryptUnprotectData(
                    ref inputBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    WindowsNative.CryptProtectUiForbidden, out outputBlob);
            if (!succeeded)
                throw new InvalidOperationException(
                    "Windows could not unlock CyreMex's local security key. Open it with the Windows account that created it, or restore your profile backup.");
            var result = new byte[outputBlob.length];
            Marshal.Copy(outputBlob.data, result, 0, result.Length);
            return result;
        }
        finally
        {
            for (var index = 0; index < input.Length; index++) Marshal.WriteByte(inputPointer, index, 0);
            Marshal.FreeHGlobal(inputPointer);
            // The output buffer is allocated by the native call, so it is released with LocalFree
            // rather than with Marshal.
            if (outputBlob.data != IntPtr.Zero) WindowsNative.LocalFree(outputBlob.data);
        }
    }

    internal static Dictionary<string, string> BuildEnvironment(AppConfiguration configuration, string storageKey)
    {
        // Names are compared without case, as on Windows, so later assignments replace inherited
        // entries whatever their case.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            var name = (string)entry.Key;
            // Filtered variables are dropped before the fixed values below are set, so none of the
            // overrides can be supplied from outside.
            if (!IsPrivateOrOverride(name)) result[name] = (string?)entry.Value ?? "";
        }
        if (configuration.IsDDriveInstallation)
            DDriveInstallation.SetTemporaryPaths((name, path) => result[name] = path);
        result["NODE_ENV"] = "production";
        if (configuration.IsDDriveInstallation)
            result["NEXT_TELEMETRY_DISABLED"] = "1";
        result["HOSTNAME"] = "127.0.0.1";
        result["PORT"] = AppConfiguration.Port.ToString(CultureInfo.InvariantCulture);
        result["CALDEVO_SYNC_STORAGE_KEY"] = storageKey;
        result["CALDEVO_USER_AI_LOCAL_ACCOUNTS_V1"] = "1";
        result["CALDEVO_USER_AI_STORAGE_DIRECTORY"] = Path.Combine(configuration.ServerData, "user-ai-accounts");
        result["CALDEVO_IMPORT_DRAFT_STORAGE_DIRECTORY"] = Path.Combine(configuration.ServerData, "import-drafts");
        result["CALDEVO_SYNC_STORAGE_DIRECTORY"] = Path.Combine(configuration.ServerData, "household-sync");
        result["CYREMEX_UPDATE_RELEASES_DIRECTORY"] =
            Path.GetFullPath(Path.Combine(configuration.ProfileDirectory, "Updates", "Releases"));
        return result;
    }

    /// <summary>
    /// Examples: BUILD_TOKEN ends in _TOKEN and MY_PASSWORD_FILE contains PASSWORD, so both are
    /// dropped, while PATH is kept. The checks ignore case, so node_options is also dropped.
    /// </summary>
    internal static bool IsPrivateOrOverride(string name) => name.StartsWith("CALDEVO", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("WEBVIEW2_", StringComparison.OrdinalIgnoreCase) || name.Equals("NODE_OPTIONS", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("OPENAI", StringComparison.OrdinalIgnoreCase) || name.StartsWith("OPENROUTER", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("ANTHROPIC", StringComparison.OrdinalIgnoreCase) || name.StartsWith("GEMINI", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("GOOGLE_API", StringComparison.OrdinalIgnoreCase) || name.StartsWith("AWS_", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith("_API_KEY", StringComparison.OrdinalIgnoreCase) || name.EndsWith("_SECRET", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith("_TOKEN", StringComparison.OrdinalIgnoreCase) || name.Contains("PASSWORD", StringComparison.OrdinalIgnoreCase);

}
