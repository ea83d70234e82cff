// TEMPORARY compile placeholders: each helper replaces its own part with the real class.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Win32;
namespace CyreMex.Windows;
#pragma warning disable CS0067
internal sealed record NativeUpdatePackage(string NativeVersion, string BuildId, string FileName, string Sha256, long Bytes) {
    internal bool Online { get; init; }
    internal bool OnlineCheckFailed { get; init; }
    internal static NativeUpdatePackage Parse(string json) => throw new NotImplementedException();
    internal Task VerifyAsync(string path, CancellationToken token) => throw new NotImplementedException();
    internal bool NewerThan(string version, string build) => throw new NotImplementedException();
    internal void RequireNewer(AppConfiguration configuration) => throw new NotImplementedException();
}
internal static class NativeOnlineUpdates {
    internal static HttpClientHandler Handler() => throw new NotImplementedException();
    internal static HttpClient Client() => throw new NotImplementedException();
    internal static Task<NativeUpdatePackage?> CheckAsync(HttpClient client, Func<CancellationToken, Task<NativeUpdatePackage?>> local, CancellationToken token, bool quiet) => throw new NotImplementedException();
    internal static Uri Download(NativeUpdatePackage package) => throw new NotImplementedException();
    internal static Task<NativeUpdatePackage?> ProvisionAndCheckAsync(Func<CancellationToken, Task<bool>> provision, Func<CancellationToken, Task<NativeUpdatePackage?>> check, CancellationToken token) => throw new NotImplementedException();
}
internal sealed class NativeQuietUpdateRequests : IDisposable {
    internal sealed class Operation { internal long Generation { get; } internal CancellationTokenSource Cancellation { get; } = new(); }
    internal Operation? Begin(long generation, CancellationToken lifetime) => throw new NotImplementedException();
    internal bool Current(Operation operation, long generation) => throw new NotImplementedException();
    internal void Navigation(bool changed) => throw new NotImplementedException();
    internal void Complete(Operation operation) => throw new NotImplementedException();
    internal void Cancel() => throw new NotImplementedException();
    public void Dispose() { }
}
internal static class UpdatePaths {
    internal static void RequireRealAncestors(string path) => throw new NotImplementedException();
    internal static string CreateAttempt(AppConfiguration configuration) => throw new NotImplementedException();
    internal static void RequireOwnedAttempt(AppConfiguration configuration, string attempt) => throw new NotImplementedException();
}
internal static class UpdateSignature { internal static string PowerShell => throw new NotImplementedException(); }
