/*
 * Self-test checks of changes-only content updates: signed manifests, the shipped verification key,
 * a feed and its objects served in process, and preparing, activating, recovering and completing
 * an update of a temporary app folder, all signed with a test key.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyreMex.Windows;

internal static partial class PortableTests {
    /// <summary>
    /// Signs manifests with a fresh in-memory RSA key, then checks that ContentManifest.Parse
    /// refuses a tampered envelope and payloads that each break one rule, and that the embedded key
    /// loads. It lays the original files out in a temporary app folder with the signed baseline
    /// beside them. It then serves a changed feed and its blobs through an in-process handler and
    /// drives one store through check, prepare, activate, recover and complete. The steps share one
    /// configuration, one store and the mutable feed variable, so their order matters: each step
    /// starts from the runtime and journal the previous step left.
    /// </summary>
    private static async Task ContentChecks(string folder) {
        using var key = new RSACryptoServiceProvider(2048);
        // Builds the envelope {payload, signature}: the base64 of the exact serialized payload
        // bytes, and a PKCS#1 SHA-256 signature over those same bytes, so the signature binds the
        // bytes rather than a re-serialization.
        byte[] Envelope(JsonObject payload) {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
            return JsonSerializer.SerializeToUtf8Bytes(new {
                payload = Convert.ToBase64String(bytes),
                signature = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            });
        }
        // The two builds serve as both the BUILD_ID file content and the manifest build id, for
        // revision 1 and revision 2.
        const string first = "0.2.0-ai-preview-20261017000101-11111111", second = "0.2.0-ai-preview-20261017000202-22222222";
        var original = new Dictionary<string, byte[]>(StringComparer.Ordinal) {
            [".next/BUILD_ID"] = ContentUpdateTests.Bytes(first), ["server.js"] = ContentUpdateTests.Bytes("server-1"),
            ["public/shared.txt"] = ContentUpdateTests.Bytes("shared"), ["public/old.txt"] = ContentUpdateTests.Bytes("old")
        };
        // The changed set starts as a copy of the original, then replaces BUILD_ID and server.js
        // and adds new.txt; with old.txt removed below, shared.txt is the only file left
        // unchanged.
        var changed = new Dictionary<string, byte[]>(original, StringComparer.Ordinal) {
            [".next/BUILD_ID"] = ContentUpdateTests.Bytes(second), ["server.js"] = ContentUpdateTests.Bytes("server-2"),
            ["public/new.txt"] = ContentUpdateTests.Bytes("new")
        };
        changed.Remove("public/old.txt");

        // The baseline is revision 1; its PayloadSha256 is passed as the base hash of every
        // revision-2 payload below.
        var baselineEnvelope = Envelope(ContentUpdateTests.Files(original, first, 1));
        var baseline = ContentManifest.Parse(baselineEnvelope, key);
        var outer = JsonNode.Parse(baselineEnvelope)!.AsObject();
        var signature = Convert.FromBase64String((string)outer["signature"]!);
        // Flipping the low bit of one decoded byte keeps the base64 valid and the length
        // unchanged, so only signature verification can refuse it.
        signature[9] ^= 1;
        var changedSignature = outer.DeepClone().AsObject();
        changedSignature["signature"] = Convert.ToBase64String(signature);
        var extra = outer.DeepClone().AsObject();
        extra["url"] = "https://content.example/";
        // The BUILD_ID content gains a trailing newline, so it no longer equals the manifest's
        // build id byte for byte.
        var wrongBuild = new Dictionary<string, byte[]>(original) { [".next/BUILD_ID"] = ContentUpdateTests.Bytes(first + "\n") };
        Check(new[] { JsonSerializer.SerializeToUtf8Bytes(changedSignature), JsonSerializer.SerializeToUtf8Bytes(extra),
                Envelope(ContentUpdateTests.Files(wrongBuild, first, 1)) }
            .All(envelope => Throws<InvalidOperationException>(() => ContentManifest.Parse(envelope, key))),
            "A changed signature, an extra envelope key and a BUILD_ID that is not the build are refused");
        // Makes a one-byte file entry whose digest matches a single zero byte; it is used to add a
        // case-alias path and a path inside a file.
        JsonObject Entry(string path) => new() { ["path"] = path, ["bytes"] = 1, ["sha256"] = ContentManifest.Digest(new byte[1]) };
        // Each change is applied to a fresh copy of the same revision-2 payload that the feed
        // later serves and CheckAsync accepts, so each refusal comes from that one change: the
        // duplicated entry is files[1], PUBLIC/ aliases public/ by case, and server.js/inside.txt
        // treats a file as a folder.
        Check(new Action<JsonObject>[] {
                p => p["schemaVersion"] = 2, p => p["product"] = "CyreMex", p => p["channel"] = "stable",
                p => p.Remove("platform"), p => p["revision"] = 0, p => p["baseManifestSha256"] = null,
                p => p["builtAt"] = "2026-10-17T00:00:00+01:00", p => p["releaseVersion"] = "0.2.15 development",
                p => ((JsonArray)p["files"]!).Add(((JsonArray)p["files"]!)[1]!.DeepClone()),
                p => ((JsonArray)p["files"]!).Add(Entry("PUBLIC/alias.txt")),
                p => ((JsonArray)p["files"]!).Add(Entry("server.js/inside.txt"))
            }.All(change => {
                var payload = ContentUpdateTests.Files(changed, second, 2, baseline.PayloadSha256);
                change(payload);
                return Throws<InvalidOperationException>(() => ContentManifest.Parse(Envelope(payload), key));
            }),
            "Payload constants, revision, base hash, timestamp, release, duplicate, case alias and file-folder clashes are refused");
        using (var shipped = ContentManifest.PublicKey()) {
            Check(shipped.KeySize >= 2048, "The embedded verification key loads");
        }

        // Writes the original files under RuntimeDirectory through Resolve, a file at the
        // NodeExecutable path and the signed baseline envelope under BaselineName in the app
        // folder.
        var app = Path.Combine(folder, "app");
        var configuration = new AppConfiguration(app, Path.Combine(folder, "profile"));
        Directory.CreateDirectory(Path.GetDirectoryName(configuration.NodeExecutable)!);
        File.WriteAllText(configuration.NodeExecutable, "stand-in");
        foreach (var file in original) {
            var path = ContentUpdateStore.Resolve(configuration.RuntimeDirectory, file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, file.Value);
        }
        File.WriteAllBytes(Path.Combine(app, ContentUpdateStore.BaselineName), baselineEnvelope);
        var store = new ContentUpdateStore(configuration);
        var feed = Envelope(ContentUpdateTests.Files(changed, second, 2, baseline.PayloadSha256));
        // Keys each blob URI by the digest of its content; the four contents are distinct, since
        // ToDictionary throws on a duplicate key.
        var served = changed.Values.ToDictionary(bytes => ContentUpdateStore.Blob(ContentManifest.Digest(bytes)), bytes => bytes);
        var requests = new List<Uri>();
        // Records every requested URI under a lock and answers Feed with the current feed bytes, a
        // known blob with its bytes, and anything else with null, which the handler turns into
        // 404.
        using var http = new HttpClient(new ContentServer(uri => {
            lock (requests) requests.Add(uri);
            return uri == ContentUpdateStore.Feed ? feed : served.TryGetValue(uri, out var bytes) ? bytes : null;
        }));
        var target = await store.CheckAsync(http, CancellationToken.None, false, key);
        // The handler reads the feed variable at each request, so the second CheckAsync sees the
        // baseline envelope and must find no update.
        feed = baselineEnvelope;
        Check(target is { Revision: 2, BuildId: second } && await store.CheckAsync(http, CancellationToken.None, true, key) is null,
            "CheckAsync finds the signed update in the feed and nothing when the feed is current");

        // Fetches a blob by the file's digest and hands the stream and the file record to
        // CopyVerifiedAsync for the destination.
        async Task Download(ContentFile file, string destination, CancellationToken token) {
            using var response = await http.GetAsync(ContentUpdateStore.Blob(file.Sha256), token);
            using var input = await response.Content.ReadAsStreamAsync();
            await ContentUpdateStore.CopyVerifiedAsync(input, destination, file, token);
        }
        // Clearing the log leaves only PrepareAsync's requests: the two replaced files and
        // new.txt, not shared.txt, old.txt or the feed.
        requests.Clear();
        var phases = new List<ContentProgressPhase>();
        var prepared = await store.PrepareAsync(target!, key, Download, new PhaseList(phases), CancellationToken.None);
        // Distinct keeps first appearances in order, so this demands every phase once at least and
        // first reported in enum declaration order.
        Check(requests.Select(uri => uri.AbsoluteUri).OrderBy(uri => uri, StringComparer.Ordinal).SequenceEqual(
                new[] { ".next/BUILD_ID", "server.js", "public/new.txt" }.Select(path =>
                    ContentUpdateStore.Blob(ContentManifest.Digest(changed[path])).AbsoluteUri).OrderBy(uri => uri, StringComparer.Ordinal)) &&
            phases.Distinct().SequenceEqual(Enum.GetValues<ContentProgressPhase>()),
            "PrepareAsync downloads only the changed files and reports the phases in order");

        ContentUpdateActivation.Activate(configuration, prepared.Attempt, baseline, target!);
        var swapped = configuration.ValidateRuntime() == second;
        // Recover is called twice: named with the attempt, it leaves the second build and the
        // journal; with null, it restores the first build, deletes the journal and writes
        // transaction-recovered.json into the attempt.
        ContentUpdateActivation.Recover(configuration, Path.GetFileName(prepared.Attempt), key);
        var waited = configuration.ValidateRuntime() == second && File.Exists(store.Journal);
        ContentUpdateActivation.Recover(configuration, null, key);
        Check(swapped && waited && configuration.ValidateRuntime() == first && !File.Exists(store.Journal) &&
            File.Exists(Path.Combine(prepared.Attempt, "transaction-recovered.json")),
            "Activate swaps the runtime; Recover leaves the completing attempt and otherwise restores the previous runtime");
        // A second prepare, with no progress reporter, gives a new attempt so Complete can be
        // checked from a freshly activated runtime.
        var again = await store.PrepareAsync(target!, key, Download, null, CancellationToken.None);
        ContentUpdateActivation.Activate(configuration, again.Attempt, baseline, target!);
        var retention = ContentUpdateActivation.Complete(store, again.Attempt, key);
        Check(configuration.ValidateRuntime() == second && !File.Exists(store.Journal) && retention.BlockedAttempts == 0 &&
            File.Exists(Path.Combine(again.Attempt, "transaction-complete.json")) &&
            store.Current(baseline, key).PayloadSha256 == target!.PayloadSha256,
            "Complete keeps the new runtime and manifest, retires the journal and prunes");
    }

    /// <summary>Records each reported phase synchronously, in report order.</summary>
    private sealed class PhaseList(List<ContentProgressPhase> phases) : IProgress<ContentProgress> {
        public void Report(ContentProgress value) {
            // The lock serializes adds to the shared list.
            lock (phases) phases.Add(value.Phase);
        }
    }

    /// <summary>Answers every request in process: 200 with the served bytes, or 404.</summary>
    private sealed class ContentServer(Func<Uri, byte[]?> serve) : HttpMessageHandler {
        /// <summary>
        /// Answers at once with a completed task, whatever the method or headers, without reading a
        /// request body.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(serve(request.RequestUri!) is { } bytes
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
