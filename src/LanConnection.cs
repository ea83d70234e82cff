/*
 * Keeps the phone connection's saved state and runs the phone relay. The whole LanState lives in
 * <profile>\LanConnection\devices.json (device tokens only as hashes) and the TLS identity, a
 * self-signed certificate that BouncyCastle makes on first use, in identity.pfx.dpapi, encrypted
 * with LocalSecurity.Protect. The relay is runtime\lan-relay.js run with the runtime's Node: it
 * reads one JSON configuration line and then one command per line on its standard input and
 * writes one JSON event per line on its standard output. Device lists go to PersistDevices, an
 * awaited invitation is kept for the invitation policy, a qr event gets its matrix from QRCoder,
 * and the other events are raised through Changed on the reading thread.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using QRCoder;

namespace CyreMex.Windows;

internal sealed class LanConnection : IDisposable
{
    /// <summary>The port that LanFirewall's rule opens.</summary>
    private const int RelayPort = 33553;
    private readonly AppConfiguration configuration;
    private readonly Func<bool> runtimeHealthy;
    private readonly LanTestOptions? test;
    private readonly string? connectBridgeSecret;
    private readonly string folder;
    private readonly object sync = new();
    private readonly SemaphoreSlim writing = new(1, 1);
    private LanState state;
    /// <summary>
    /// The running relay and its standard input; only events and device lists from this process
    /// count.
    /// </summary>
    private Process? child;
    private StreamWriter? input;
    private LanDescriptor? descriptor;
    private JsonElement? invitation;
    /// <summary>
    /// Completes when the relay reports the invitation that BeginInvitationAsync asked for. Later
    /// invitation events only update the kept one (a phone started on it); one that arrives when
    /// nothing waits and nothing is kept (after a cancel) is not kept.
    /// </summary>
    private TaskCompletionSource<bool>? inviting;
    private string[] listening = [];
    private long generation;

    /// <summary>Loads the saved state, or a new disabled one with a fresh ServerId; starts nothing.</summary>
    internal LanConnection(AppConfiguration configuration, Func<bool> runtimeHealthy, LanTestOptions? test, string? connectBridgeSecret = null)
    {
        this.configuration = configuration;
        this.runtimeHealthy = runtimeHealthy;
        this.test = test;
        this.connectBridgeSecret = connectBridgeSecret;
        folder = Path.Combine(configuration.ProfileDirectory, "LanConnection");
        state = File.Exists(StatePath)
            ? JsonSerializer.Deserialize<LanState>(File.ReadAllText(StatePath), JsonOptions) ?? throw new InvalidOperationException("The saved phone connection is damaged.")
            : new LanState(1, Guid.NewGuid().ToString(), false, []);
    }

    internal static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    internal static string WindowsConnectionScript => NativeConnectionPolicy.Script;

    /// <summary>Raised on the relay's reading thread with elements that outlive their document.</summary>
    internal event Action<JsonElement>? Changed;

    /// <summary>Moves whenever a relay starts or stops.</summary>
    internal long Generation { get { lock (sync) return generation; } }
    internal bool Enabled { get { lock (sync) return state.Enabled; } }
    internal bool Running { get { lock (sync) return child is { } relay && !relay.HasExited; } }
    internal IReadOnlyList<LanDevice> Devices { get { lock (sync) return state.Devices; } }
    /// <summary>A profile saved before the setting existed keeps connected phones in the background.</summary>
    internal bool KeepInBackground { get { lock (sync) return state.KeepInBackground ?? true; } }
    internal bool ShouldKeepInBackground { get { lock (sync) return state.Enabled && (state.KeepInBackground ?? true) && state.Devices.Count > 0; } }
    internal bool IsolatedTest => test is not null;
    internal string ServerId { get { lock (sync) return state.ServerId; } }
    internal int? RelayProcessId { get { lock (sync) return child?.Id; } }
    internal bool HasDescriptor { get { lock (sync) return descriptor is not null; } }
    internal JsonElement? CurrentInvitation { get { lock (sync) return invitation; } }
    internal bool InvitationReady { get { lock (sync) return invitation is { } value && NativeInvitationPolicy.Invitation(value, descriptor, Now); } }
    internal bool InvitationNeedsIdleRefresh { get { lock (sync) return invitation is { } value && NativeInvitationPolicy.IdleRefresh(value, descriptor, Now); } }
    private string StatePath => Path.Combine(folder, "devices.json");
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// False when the listen addresses the relay started with differ from the private addresses
    /// now, or when they cannot be read; a test's fixed addresses never change.
    /// </summary>
    internal bool NetworkUnchanged()
    {
        try
        {
            string[] started;
            lock (sync) started = listening;
            return test is not null || new HashSet<string>(started).SetEquals(PrivateNetworks.Read().Select(network => network.Address));
        }
        catch
        {
            return false;
        }
    }

    internal async Task EnableAsync()
    {
        lock (sync)
            if (!state.Enabled) Save(state with { Enabled = true });
        await StartAsync();
    }

    /// <summary>Stops the relay first, so a failed save still leaves the connection stopped.</summary>
    internal void Disable()
    {
        Stop();
        lock (sync) Save(state with { Enabled = false });
    }

    internal void SetBackground(bool keep)
    {
        lock (sync) Save(state with { KeepInBackground = keep });
    }

    /// <summary>
    /// Starts the relay on the private addresses (or the test's) and returns once it listens. The
    /// child is published before the first await, so a second call meanwhile finds it running.
    /// </summary>
    internal async Task StartAsync()
    {
        if (Running) return;
        if (!Enabled || !runtimeHealthy()) throw new InvalidOperationException("CyreMex's local service is not ready for a phone connection. Try again.");
        string[] addresses = test?.Addresses ?? [.. PrivateNetworks.Read().Select(network => network.Address)];
        if (addresses.Length == 0) throw new InvalidOperationException("Connect this PC to a home Wi-Fi network that Windows marks Private, then try again.");
        byte[] pfx = Identity();
        Process relay;
        TaskCompletionSource<bool> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            string fingerprint;
            using (X509Certificate2 certificate = new(pfx, (string?)null, X509KeyStorageFlags.EphemeralKeySet))
                fingerprint = Convert.ToHexString(SHA256.HashData(certificate.RawData)).ToLowerInvariant();
            string relayConfiguration;
            lock (sync)
            {
                relayConfiguration = JsonSerializer.Serialize(new
                {
                    addresses,
                    advertised = test?.AdvertisedAddresses ?? addresses,
                    port = test?.Port ?? RelayPort,
                    upstreamPort = test?.UpstreamPort ?? AppConfiguration.Port,
                    pfx = Convert.ToBase64String(pfx),
                    fingerprint,
                    bridgeSecret = connectBridgeSecret,
                    serverId = state.ServerId,
                    descriptor,
                    devices = state.Devices
                }, JsonOptions);
            }
            relay = new Process
            {
                StartInfo = new ProcessStartInfo(configuration.NodeExecutable, OwnedNodeProcess.Quote(Path.Combine(configuration.RuntimeDirectory, "lan-relay.js")))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = new UTF8Encoding(false),
                    WorkingDirectory = configuration.RuntimeDirectory
                }
            };
            relay.Start();
            StreamWriter writer = new(relay.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
            try
            {
                writer.WriteLine(relayConfiguration);
            }
            catch
            {
                try { relay.Kill(); } catch { }
                relay.Dispose();
                throw;
            }
            lock (sync)
            {
                child = relay;
                input = writer;
                listening = addresses;
                invitation = null;
                generation++;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pfx);
        }
        StreamReader output = relay.StandardOutput;
        new Thread(() => Read(relay, output, ready)) { IsBackground = true, Name = "CyreMex phone relay" }.Start();
        if (await Task.WhenAny(ready.Task, Task.Delay(15000)) != ready.Task || !ready.Task.Result)
        {
            Release(relay);
            throw new InvalidOperationException("The home Wi-Fi connection could not start. Try again.");
        }
    }

    /// <summary>Never throws: the health timer calls it before restarting the relay.</summary>
    internal void Stop()
    {
        Process? relay;
        lock (sync) relay = child;
        if (relay is not null) Release(relay);
    }

    /// <summary>
    /// Ends this relay if it is still the current one: its input closes, which makes it exit, and
    /// it is killed if it has not within three seconds.
    /// </summary>
    private void Release(Process relay)
    {
        StreamWriter? writer;
        lock (sync)
        {
            if (!ReferenceEquals(relay, child)) return;
            writer = input;
            child = null;
            input = null;
            invitation = null;
            inviting?.TrySetResult(false);
            generation++;
        }
        try { writer?.Dispose(); } catch { }
        try { if (!relay.WaitForExit(3000)) relay.Kill(); } catch { }
        try { relay.Dispose(); } catch { }
    }

    /// <summary>
    /// The identity as plain PFX bytes that the caller clears. It is created on first use; when
    /// another instance on the same profile wrote one meanwhile, that one is used.
    /// </summary>
    private byte[] Identity()
    {
        string path = Path.Combine(folder, "identity.pfx.dpapi");
        if (File.Exists(path)) return LocalSecurity.Protect(File.ReadAllBytes(path), false);
        byte[] pfx = CreateIdentity();
        Directory.CreateDirectory(folder);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, LocalSecurity.Protect(pfx, true));
            File.Move(temporary, path);
            return pfx;
        }
        catch (IOException) when (File.Exists(path))
        {
            CryptographicOperations.ZeroMemory(pfx);
            return LocalSecurity.Protect(File.ReadAllBytes(path), false);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// A 2048-bit RSA key and a self-signed certificate valid for ten years, as a PFX with an empty
    /// password. Both bags use 3DES, which Windows and Node's OpenSSL 3 both read (RC2, the
    /// certificate default, needs OpenSSL's legacy provider).
    /// </summary>
    private static byte[] CreateIdentity()
    {
        SecureRandom random = new();
        RsaKeyPairGenerator generator = new();
        generator.Init(new KeyGenerationParameters(random, 2048));
        AsymmetricCipherKeyPair keys = generator.GenerateKeyPair();
        X509Name name = new("CN=CyreMex home Wi-Fi");
        X509V3CertificateGenerator builder = new();
        builder.SetSerialNumber(new Org.BouncyCastle.Math.BigInteger(128, random));
        builder.SetIssuerDN(name);
        builder.SetSubjectDN(name);
        builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        builder.SetNotAfter(DateTime.UtcNow.AddYears(10));
        builder.SetPublicKey(keys.Public);
        Org.BouncyCastle.X509.X509Certificate certificate = builder.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));
        Pkcs12Store store = new Pkcs12StoreBuilder().SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
        store.SetKeyEntry("identity", new AsymmetricKeyEntry(keys.Private), [new X509CertificateEntry(certificate)]);
        using MemoryStream stream = new();
        store.Save(stream, [], random);
        return stream.ToArray();
    }

    internal X509Certificate2 ReadCertificate()
    {
        byte[] pfx = Identity();
        try
        {
            return new X509Certificate2(pfx, (string?)null, X509KeyStorageFlags.EphemeralKeySet);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pfx);
        }
    }

    /// <summary>
    /// Stores the relay's device list only when it comes from the current relay and every record
    /// passes NativeConnectV2.Device; a record may turn active only while it names the current
    /// descriptor's Windows device (and household, when the descriptor has one). A refusal leaves
    /// the stored state as it was.
    /// </summary>
    internal bool PersistDevices(Process relay, List<LanDevice> devices)
    {
        lock (sync)
        {
            if (!ReferenceEquals(relay, child)) return false;
            foreach (LanDevice device in devices)
            {
                if (!NativeConnectV2.Device(device)) return false;
                if (device.State == "active" && state.Devices.FirstOrDefault(stored => stored.DeviceId == device.DeviceId)?.State != "active" &&
                    !(descriptor is { } current && device.WindowsBrowserDeviceId == current.BrowserDeviceId && device.WindowsDeviceName == current.DeviceName &&
                      (current.HouseholdId is null || current.HouseholdId == device.TargetHouseholdId)))
                    return false;
            }
            Save(state with { Devices = [.. devices] });
            return true;
        }
    }

    /// <summary>Opens a new invitation and returns once the relay reports it.</summary>
    internal async Task BeginInvitationAsync()
    {
        if (!HasDescriptor) throw new InvalidOperationException("Open your kitchen in CyreMex, then choose Connect again.");
        TaskCompletionSource<bool> waiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (sync)
        {
            inviting?.TrySetResult(false);
            invitation = null;
            inviting = waiter;
        }
        await SendAsync(new { type = "invite" }, true);
        if (await Task.WhenAny(waiter.Task, Task.Delay(10000)) != waiter.Task || !waiter.Task.Result)
            throw new InvalidOperationException("The phone invitation could not start. Try again.");
    }

    internal async Task EnsureInvitationAsync()
    {
        if (!InvitationReady) await BeginInvitationAsync();
    }

    internal async Task EnsureReadyInvitationAsync()
    {
        if (!InvitationReady || InvitationNeedsIdleRefresh) await BeginInvitationAsync();
    }

    internal async Task CancelInvitationAsync()
    {
        lock (sync)
        {
            invitation = null;
            inviting?.TrySetResult(false);
        }
        await SendAsync(new { type = "cancel-invitation" }, false);
    }

    internal Task CreateCodeAsync() => SendAsync(new { type = "pairing" }, true);
    internal Task CancelCodeAsync() => SendAsync(new { type = "cancel-code" }, false);

    /// <summary>Forgets the device here at once and tells a running relay to drop its token.</summary>
    internal async Task RevokeAsync(string deviceId)
    {
        lock (sync)
            if (state.Devices.Any(device => device.DeviceId == deviceId))
                Save(state with { Devices = [.. state.Devices.Where(device => device.DeviceId != deviceId)] });
        await SendAsync(new { type = "revoke", deviceId }, false);
    }

    internal Task DecisionAsync(JsonElement request, bool approved) => SendAsync(new
    {
        type = "decision",
        requestId = NativeConnectV2.Text(request, "requestId"),
        sessionId = NativeConnectV2.Text(request, "sessionId"),
        sessionHash = NativeConnectV2.Text(request, "sessionHash"),
        approved
    }, true);

    internal async Task SetDescriptorAsync(LanDescriptor value)
    {
        lock (sync) descriptor = value;
        await SendAsync(new { type = "descriptor", descriptor = value }, false);
    }

    /// <summary>Accepts only a version 2 provide-household packet, checked here again.</summary>
    internal async Task ProvideHouseholdAsync(JsonElement value)
    {
        if (!NativeConnectV2.TryPacket(value.GetRawText(), out JsonElement packet) || NativeConnectV2.Text(packet, "type") != "provide-household")
            throw new InvalidOperationException("The kitchen details for the new device are not valid.");
        await SendAsync(new { type = "household", value = packet }, true);
    }

    internal bool IsCurrentRequest(JsonElement request)
    {
        lock (sync) return invitation is { } value && NativeInvitationPolicy.Request(request, value, descriptor, Now);
    }

    /// <summary>
    /// Writes one command line to the current relay. Without a relay a required command throws and
    /// an optional one (a cancel, a revoke, a descriptor) has nothing left to do.
    /// </summary>
    private async Task SendAsync(object command, bool required)
    {
        StreamWriter? writer;
        lock (sync) writer = input;
        if (writer is null)
        {
            if (required) throw new InvalidOperationException("Phone connection is off. Choose Try connecting again.");
            return;
        }
        await writing.WaitAsync();
        try
        {
            await writer.WriteLineAsync(JsonSerializer.Serialize(command, JsonOptions));
        }
        catch (Exception) when (!required)
        {
        }
        finally
        {
            writing.Release();
        }
    }

    /// <summary>Runs on its own thread until the relay's output ends; one bad line never stops it.</summary>
    private void Read(Process relay, StreamReader output, TaskCompletionSource<bool> ready)
    {
        try
        {
            string? line;
            while ((line = output.ReadLine()) != null)
            {
                try { Receive(relay, line, ready); } catch { }
            }
        }
        catch
        {
        }
        ready.TrySetResult(false);
        lock (sync)
            if (ReferenceEquals(relay, child)) inviting?.TrySetResult(false);
    }

    private void Receive(Process relay, string line, TaskCompletionSource<bool> ready)
    {
        using JsonDocument document = JsonDocument.Parse(line);
        JsonElement data = document.RootElement;
        string? name = NativeConnectV2.Text(data, "event");
        if (name == "ready")
        {
            ready.TrySetResult(true);
            return;
        }
        if (name == "devices")
        {
            PersistDevices(relay, data.GetProperty("devices").Deserialize<List<LanDevice>>(JsonOptions) ?? []);
            return;
        }
        if (name == "qr") data = Matrix(data);
        lock (sync)
        {
            if (!ReferenceEquals(relay, child)) return;
            if (name == "invitation" && (inviting is { Task.IsCompleted: false } && !data.TryGetProperty("startRequested", out _) ||
                invitation is { } held && NativeConnectV2.Text(held, "sessionId") == NativeConnectV2.Text(data, "sessionId")))
            {
                invitation = data.Clone();
                inviting?.TrySetResult(true);
            }
            if (name == "error") inviting?.TrySetResult(false);
        }
        Changed?.Invoke(data.Clone());
    }

    /// <summary>The qr event the dialog draws: the relay's text as QR modules, quiet zone included.</summary>
    private static JsonElement Matrix(JsonElement data)
    {
        using QRCodeGenerator generator = new();
        using QRCodeData code = generator.CreateQrCode(NativeConnectV2.Text(data, "payload") ?? throw new InvalidOperationException(), QRCodeGenerator.ECCLevel.M);
        int[][] matrix = [.. code.ModuleMatrix.Select(row => Enumerable.Range(0, row.Length).Select(x => row[x] ? 1 : 0).ToArray())];
        return JsonSerializer.SerializeToElement(new { @event = "qr", v = 2, expiresAt = data.GetProperty("expiresAt").GetInt64(), matrix });
    }

    /// <summary>Writes to a temporary file and swaps it in, so a reader never sees half a file.</summary>
    private void Save(LanState next)
    {
        Directory.CreateDirectory(folder);
        string temporary = StatePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(next, JsonOptions));
            if (File.Exists(StatePath)) File.Replace(temporary, StatePath, null);
            else File.Move(temporary, StatePath);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        state = next;
    }

    public void Dispose() => Stop();
}
