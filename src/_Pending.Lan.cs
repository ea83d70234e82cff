// TEMPORARY compile placeholders: each helper replaces its own part with the real class.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Win32;
namespace CyreMex.Windows;
#pragma warning disable CS0067
internal sealed class LanConnection : IDisposable {
    private Process? child; private LanDescriptor? descriptor;
    internal LanConnection(AppConfiguration configuration, Func<bool> runtimeHealthy, LanTestOptions? test, string? connectBridgeSecret = null) => throw new NotImplementedException();
    internal static JsonSerializerOptions JsonOptions => throw new NotImplementedException();
    internal static string WindowsConnectionScript => throw new NotImplementedException();
    internal event Action<JsonElement>? Changed;
    internal long Generation => throw new NotImplementedException();
    internal bool Enabled => throw new NotImplementedException();
    internal bool Running => throw new NotImplementedException();
    internal bool NetworkUnchanged() => throw new NotImplementedException();
    internal void Stop() => throw new NotImplementedException();
    internal Task StartAsync() => throw new NotImplementedException();
    internal Task EnableAsync() => throw new NotImplementedException();
    internal void Disable() => throw new NotImplementedException();
    internal IReadOnlyList<LanDevice> Devices => throw new NotImplementedException();
    internal bool KeepInBackground => throw new NotImplementedException();
    internal void SetBackground(bool keep) => throw new NotImplementedException();
    internal bool ShouldKeepInBackground => throw new NotImplementedException();
    internal bool IsolatedTest => throw new NotImplementedException();
    internal string ServerId => throw new NotImplementedException();
    internal int? RelayProcessId => throw new NotImplementedException();
    internal X509Certificate2 ReadCertificate() => throw new NotImplementedException();
    internal bool PersistDevices(Process relay, List<LanDevice> devices) => throw new NotImplementedException();
    internal Task BeginInvitationAsync() => throw new NotImplementedException();
    internal Task EnsureInvitationAsync() => throw new NotImplementedException();
    internal Task EnsureReadyInvitationAsync() => throw new NotImplementedException();
    internal bool InvitationNeedsIdleRefresh => throw new NotImplementedException();
    internal JsonElement? CurrentInvitation => throw new NotImplementedException();
    internal bool InvitationReady => throw new NotImplementedException();
    internal bool HasDescriptor => throw new NotImplementedException();
    internal Task CancelInvitationAsync() => throw new NotImplementedException();
    internal Task CreateCodeAsync() => throw new NotImplementedException();
    internal Task CancelCodeAsync() => throw new NotImplementedException();
    internal Task RevokeAsync(string deviceId) => throw new NotImplementedException();
    internal Task DecisionAsync(JsonElement request, bool approved) => throw new NotImplementedException();
    internal Task SetDescriptorAsync(LanDescriptor descriptor) => throw new NotImplementedException();
    internal Task ProvideHouseholdAsync(JsonElement value) => throw new NotImplementedException();
    internal bool IsCurrentRequest(JsonElement request) => throw new NotImplementedException();
    public void Dispose() { }
}
