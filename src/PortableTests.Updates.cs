/*
 * Installer update checks: the package manifest rules, file verification, the newer-than rule, the
 * quiet status requests, the online check's fallback and the owned attempt folders.
 */
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyreMex.Windows;

internal static partial class PortableTests {
    private static async Task UpdateChecks(string folder) {
        // The install helper compares the installed exe's version resource with the package's version.
        var running = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(Program).Assembly.Location);
        Check(running.FileVersion == AppConfiguration.NativeVersion + ".0" && running.ProductName == AppConfiguration.ProductName,
            "the built exe carries the native version and product name the install helper reads");
        const string build = "0.2.0-ai-preview-20261017000202-22222222";
        const string earlier = "0.2.0-ai-preview-20261017000101-11111111";
        static string Manifest(string version = "0.2.16", string id = build, string file = "CyreMex-Setup-0.2.16.exe",
            string hash = "", long bytes = 128, string? entryVersion = null) => JsonSerializer.Serialize(new {
            nativeVersion = version, buildId = id,
            downloads = new { windows = new {
                fileName = file, sha256 = hash.Length > 0 ? hash : new string('a', 64), bytes,
                nativeVersion = entryVersion ?? version, buildId = id } }
        });

        var parsed = NativeUpdatePackage.Parse(Manifest());
        Check(parsed == new NativeUpdatePackage("0.2.16", build, "CyreMex-Setup-0.2.16.exe", new string('A', 64), 128) &&
            new[] {
                Manifest(version: "0.2"), Manifest(id: "0.2.0-ai-preview-2026101700020-22222222"),
                Manifest(id: build.ToUpperInvariant()), Manifest(file: "Setup-0.2.16.exe"), Manifest(file: "CyreMex-..\\x.exe"),
                Manifest(hash: new string('g', 64)), Manifest(bytes: 0), Manifest(bytes: 805306369L),
                Manifest(entryVersion: "0.2.17"), "{\"nativeVersion\":\"0.2.16\"}"
            }.All(bad => Throws<InvalidOperationException>(() => NativeUpdatePackage.Parse(bad))),
            "Parse keeps the hash in uppercase and refuses each value the install helper refuses");

        // A setup with the version resource the helper reads, built in the temporary folder.
        var setup = Path.Combine(folder, "CyreMex-Setup-0.2.16.exe");
        var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("CyreMex-Setup"), AssemblyBuilderAccess.Save, folder);
        assembly.DefineDynamicModule("setup", Path.GetFileName(setup));
        foreach (var (attribute, value) in new[] { (typeof(AssemblyProductAttribute), "CyreMex"), (typeof(AssemblyTitleAttribute), "CyreMex Windows Setup"),
            (typeof(AssemblyFileVersionAttribute), "0.2.16"), (typeof(AssemblyInformationalVersionAttribute), "0.2.16") })
            assembly.SetCustomAttribute(new CustomAttributeBuilder(attribute.GetConstructor([typeof(string)])!, [value]));
        assembly.DefineVersionInfoResource();
        assembly.Save(Path.GetFileName(setup));
        var bytes = File.ReadAllBytes(setup);
        var package = NativeUpdatePackage.Parse(Manifest(hash: Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), bytes: bytes.Length));
        async Task<bool> Refused(NativeUpdatePackage candidate) {
            try { await candidate.VerifyAsync(setup, CancellationToken.None); return false; } catch (InvalidOperationException) { return true; }
        }
        Check(!await Refused(package) && await Refused(package with { Bytes = bytes.Length + 1 }) &&
            await Refused(package with { Sha256 = new string('A', 64) }) && await Refused(package with { NativeVersion = "0.2.17" }),
            "VerifyAsync accepts the matching setup and refuses a wrong size, hash or version identity");

        Check(parsed.NewerThan("0.2.15", build) && parsed.NewerThan("0.2.16", earlier) &&
            !parsed.NewerThan("0.2.16", build) && !parsed.NewerThan("0.2.16", "0.2.0-ai-preview-20261017000303-00000000") &&
            !parsed.NewerThan("0.2.16", "local-build") && !parsed.NewerThan("0.2.17", earlier),
            "NewerThan: a higher version, or the same version with a later build stamp");

        using (var quiet = new NativeQuietUpdateRequests()) {
            var first = quiet.Begin(1, CancellationToken.None)!;
            var refused = quiet.Begin(1, CancellationToken.None);
            quiet.Navigation(false);
            var kept = quiet.Current(first, 1);
            quiet.Navigation(true);
            var second = quiet.Begin(2, CancellationToken.None)!;
            quiet.Complete(first);
            Check(refused is null && kept && first.Cancellation.IsCancellationRequested && !quiet.Current(first, 2) &&
                quiet.Current(second, 2), "Quiet requests: one per generation, a navigation ends it, a stale Complete keeps the newer");
            quiet.Complete(second);
        }

        var status = HttpStatusCode.InternalServerError;
        var requested = new List<Uri>();
        using var client = new HttpClient(new UpdateResponder(request => {
            requested.Add(request.RequestUri!);
            return new HttpResponseMessage(status) { Content = new StringContent(Manifest()) };
        }));
        var localPackage = parsed with { NativeVersion = "0.2.15" };
        Task<NativeUpdatePackage?> Local(CancellationToken _) => Task.FromResult<NativeUpdatePackage?>(localPackage);
        var offline = await NativeOnlineUpdates.CheckAsync(client, Local, CancellationToken.None, true);
        var noFallback = false;
        try { await NativeOnlineUpdates.CheckAsync(client, _ => Task.FromResult<NativeUpdatePackage?>(null), CancellationToken.None, true); }
        catch (HttpRequestException) { noFallback = true; }
        status = HttpStatusCode.NotFound;
        var missing = await NativeOnlineUpdates.CheckAsync(client, Local, CancellationToken.None, false);
        status = HttpStatusCode.OK;
        var online = await NativeOnlineUpdates.CheckAsync(client, Local, CancellationToken.None, false);
        Check(offline == localPackage with { OnlineCheckFailed = true } && noFallback && missing == localPackage &&
            online == parsed with { Online = true } && requested.All(uri => uri == NativeOnlineUpdates.Manifest),
            "Online check: the manifest first, the local package as fallback, a failed check flagged or thrown");

        var configuration = new AppConfiguration(Path.Combine(folder, "app"), Path.Combine(folder, "profile"));
        var attempt = UpdatePaths.CreateAttempt(configuration);
        var handoff = Path.Combine(attempt, "handoff.json");
        var stranger = Path.Combine(Path.GetDirectoryName(attempt)!, new string('b', 32));
        Directory.CreateDirectory(stranger);
        var moved = Path.Combine(folder, new string('c', 32));
        Directory.CreateDirectory(moved);
        File.WriteAllText(Path.Combine(moved, UpdatePaths.AttemptMarker), UpdatePaths.AttemptMarkerText);
        Check(Path.GetDirectoryName(attempt) == Path.Combine(configuration.ProfileDirectory, "Updates", "Attempts") &&
            Path.GetFileName(attempt).Length == 32 && NativeUpdateReopen.ReadyFile(configuration, handoff) == Path.Combine(attempt, "reopen-ready.json") &&
            NativeUpdateReopen.ReadyFile(configuration, Path.Combine(attempt, "result.json")) is null &&
            Throws<InvalidOperationException>(() => UpdatePaths.RequireOwnedAttempt(configuration, stranger)) &&
            Throws<InvalidOperationException>(() => UpdatePaths.RequireOwnedAttempt(configuration, moved)),
            "CreateAttempt makes an owned attempt; only its handoff.json completes an update, unmarked or moved folders are refused");
    }

    /// <summary>An in-process HTTP endpoint: answers every request from the function.</summary>
    private sealed class UpdateResponder(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }
}
