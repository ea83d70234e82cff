/*
 * Self-test checks of LanConnection without a relay process or DPAPI: the relay's device-list and
 * qr lines as the reading thread takes them, and PersistDevices' rules for the current relay and
 * descriptor, with a never-started Process standing as the relay (as LanHostTests does).
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace CyreMex.Windows;

internal static partial class PortableTests {
    /// <summary>
    /// Builds a LanConnection over a folder and uses reflection to set a never-started Process as
    /// its relay in the private child field, then feeds JSON lines to the private Receive method.
    /// Lines sent from a second Process act as a stale relay's. It checks the storing and reloading
    /// of devices.json, PersistDevices' descriptor rules, and the conversion of qr lines. The
    /// descriptor field is set before each PersistDevices call, so the calls depend on that order.
    /// </summary>
    private static Task LanConnectionChecks(string folder) {
        var configuration = new AppConfiguration(folder, folder);
        using var connection = new LanConnection(configuration, () => false, null);
        using var relay = new Process();
        using var stale = new Process();
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        // The reflected names must match the private members; if one is renamed, GetField or
        // GetMethod returns null and the ! then fails at run time.
        typeof(LanConnection).GetField("child", flags)!.SetValue(connection, relay);
        var descriptor = typeof(LanConnection).GetField("descriptor", flags)!;
        var receive = typeof(LanConnection).GetMethod("Receive", flags)!;
        var events = new List<JsonElement>();
        connection.Changed += events.Add;
        // Serializes the value and invokes Receive with the sending process and a fresh
        // TaskCompletionSource.
        void Line(Process from, object value) =>
            receive.Invoke(connection, [from, JsonSerializer.Serialize(value), new TaskCompletionSource<bool>()]);

        // A pending record exactly as lan-relay.js reports it.
        var sessionId = Guid.NewGuid().ToString();
        Line(relay, new { @event = "devices", devices = new[] { new {
            deviceId = Guid.NewGuid().ToString(), deviceName = "Owned phone", tokenHash = new string('a', 64), createdAt = 1L,
            connectVersion = 2, state = "pending", clientKeyFingerprint = new string('b', 64), sessionId, sessionHash = new string('c', 64),
            windowsBrowserDeviceId = "windows-test", windowsDeviceName = "Windows kitchen", androidBrowserDeviceId = "android-test",
            pendingExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 300000 } } });
        // The stale relay's empty list must not replace the stored record.
        Line(stale, new { @event = "devices", devices = Array.Empty<object>() });
        var stored = File.ReadAllText(Path.Combine(folder, "LanConnection", "devices.json"));
        // A device list raises no Changed event; a second connection over the same folders reloads
        // equal devices, and the stored text holds no deviceToken.
        Check(connection.Devices.Count == 1 && connection.Devices[0].State == "pending" && events.Count == 0 &&
            new LanConnection(configuration, () => false, null).Devices.SequenceEqual(connection.Devices) &&
            !stored.Contains("deviceToken") && !connection.PersistDevices(stale, []),
            "the current relay's device list is stored and reloads; a stale relay's is refused");

        var pending = connection.Devices[0];
        var receipt = new LanMembershipReceipt(sessionId, pending.SessionHash!, "android-test", "test-household");
        var active = pending with { State = "active", TargetHouseholdId = "test-household", BusinessReceipt = receipt, CommitId = Guid.NewGuid().ToString() };
        // The descriptor's browser id differs from the record's windows-test, so the record is
        // refused; the next descriptor differs in household only.
        descriptor.SetValue(connection, new LanDescriptor("Windows kitchen", "other-windows", "test-household"));
        var foreign = connection.PersistDevices(relay, [active]);
        descriptor.SetValue(connection, new LanDescriptor("Windows kitchen", "windows-test", "other-household"));
        var otherHousehold = connection.PersistDevices(relay, [active]);
        var unchanged = connection.Devices[0] == pending;
        // Removing CommitId makes the active record invalid, and it is refused under a matching
        // descriptor.
        var invalid = connection.PersistDevices(relay, [active with { CommitId = null }]);
        // A descriptor with the matching browser id and no household accepts the same active
        // record.
        descriptor.SetValue(connection, new LanDescriptor("Windows kitchen", "windows-test"));
        Check(!foreign && !otherHousehold && unchanged && !invalid && connection.PersistDevices(relay, [active]) &&
            connection.Devices[0].State == "active",
            "a device turns active only for the current descriptor; refusals and invalid records change nothing");

        // The stale relay's qr line raises no event, so Single sees only the current relay's.
        Line(stale, new { @event = "qr", payload = "ignored", expiresAt = 1L });
        Line(relay, new { @event = "qr", payload = "{\"v\":2,\"code\":\"ABC123\"}", expiresAt = 123L });
        var qr = events.Single();
        var matrix = qr.GetProperty("matrix");
        // The payload text must not reach listeners; only a square matrix between 21 and 185
        // modules wide and expiresAt do.
        Check(qr.GetProperty("expiresAt").GetInt64() == 123 && !qr.TryGetProperty("payload", out _) &&
            matrix.GetArrayLength() is >= 21 and <= 185 && matrix.EnumerateArray().All(row => row.GetArrayLength() == matrix.GetArrayLength()),
            "the current relay's qr text becomes a square module matrix; a stale relay's is dropped");
        return Task.CompletedTask;
    }
}
