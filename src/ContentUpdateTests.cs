/*
 * Runs a self-contained Windows test pass over the content-update pipeline against a fresh fixture
 * folder. It covers D-drive installation selection, native installer gating, signed manifest
 * parsing, path rules, parallel inventory checks, local copy and download staging, activation,
 * crash recovery and retention. Every test payload is signed with one RSA key created for the run,
 * so parsing and verification use the same key. `Check` and `Rejects` count each passed case and
 * record its name as evidence. The first failure throws, skips the remaining steps, and is written
 * to the report with exit code 20.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyreMex.Windows;

internal static class ContentUpdateTests
{
    /// <summary>
    /// Returns 0 when every step passes. Any exception is caught at the end and returns 20. Both
    /// paths write a report with the check count, the evidence names and the fixture root, so a
    /// failing run shows how far it got.
    /// </summary>
    internal static async Task<int> Run(string[] args)
    {
        var checks = 0;
        var evidence = new List<string>();
        // The fixture root must be passed explicitly. It is normalised with GetFullPath before the
        // prefix test, so relative or dotted forms cannot slip past the check.
        var root = Path.GetFullPath(Program.Argument(args, "--fixture-root") ?? throw new InvalidOperationException("An isolated D: fixture is required."));
        // The root must lie under one fixed folder prefix on D: and must not exist yet. Every run
        // therefore starts from an empty tree that it creates itself, and no earlier state can
        // leak into the results.
        if (!root.StartsWith(@"D:\Caldevo Packaging\AI-0.2.15\", StringComparison.OrdinalIgnoreCase) ||
            Directory.Exists(root)) throw new InvalidOperationException("A new isolated D: fixture is required.");
        Directory.CreateDirectory(root);
        // This single 2048-bit key signs every envelope built below and is passed to every Parse,
        // Prepare, Recover and Complete call. A manifest only verifies when it was signed in this
        // run.
        using var key = RSA.Create(2048);
        try
        {
            // The starting runtime inventory uses ordinal keys, so paths that differ only by case
            // count as distinct entries. It has five entries: a build record, the server script,
            // two public files and one dependency file.
            var original = new Dictionary<string, byte[]>(StringComparer.Ordinal)
            {
                [".next/BUILD_ID"] = Bytes(""),
                ["server.js"] = Bytes("server-original"),
                ["public/shared.txt"] = Bytes("unchanged"),
                ["public/removed.txt"] = Bytes("removed"),
                ["node_modules/example/index.js"] = Bytes("dependency")
            };
            // Throws with the case name as the message when the condition fails, so the outer
            // catch reports exactly which case broke. Otherwise it counts the case and records the
            // name as evidence.
            void Check(bool value, string name)
            { if (!value) throw new InvalidOperationException(name); checks++; evidence.Add(name); }
            // Counts a case only when the action throws InvalidOperationException. A normal return
            // turns into an "Accepted:" failure, and any other exception type escapes to the outer
            // catch and fails the run.
            void Rejects(Action action, string name)
            {
                try { action(); }
                catch (InvalidOperationException) { checks++; evidence.Add(name); return; }
                throw new InvalidOperationException("Accepted: " + name);
            }
            // Serialises the payload to UTF-8 once and signs those exact bytes with SHA-256 and
            // PKCS#1 v1.5 padding. It then wraps the payload and signature as base64 strings in an
            // outer object. The signature covers only the inner payload bytes, so the outer object
            // can be changed later without invalidating it.
            byte[] Envelope(JsonObject payload)
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
                return JsonSerializer.SerializeToUtf8Bytes(new
                {
                    payload = Convert.ToBase64String(bytes),
                    signature = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                });
            }
            // Builds a signed envelope and parses it straight back with the same key. Validation
            // errors in the payload therefore surface as exceptions from this helper.
            ContentManifest Manifest(JsonObject payload) => ContentManifest.Parse(Envelope(payload), key);
            // The exact program path is still accepted with a lower-case drive letter and a
            // trailing separator. A Program folder under the fixture root must not match.
            Check(DDriveInstallation.IsProgramDirectory(@"d:\CyreMex\Program\") &&
                !DDriveInstallation.IsProgramDirectory(Path.Combine(root, "Program")),
                "only the exact D program path selects the new installation");
            Rejects(() => DDriveInstallation.Resolve(@"D:\CyreMex\Data"),
                "a wrong path under the D installation fails closed");
            // The configuration pairs the exact program path with the fixture root as its profile
            // folder. Require must refuse it instead of running with a mismatched profile.
            Rejects(() => DDriveInstallation.Require(new AppConfiguration(@"D:\CyreMex\Program", root)),
                "the D launcher cannot select a different kitchen profile");
            Check(DDriveInstallation.Resolve(root) is null, "isolated test folders do not select the D installation");
            // Builds the child-process environment for the fixed D layout. The checks below read
            // individual variables from it by name.
            var dEnvironment = LocalSecurity.BuildEnvironment(new AppConfiguration(@"D:\CyreMex\Program", @"D:\CyreMex\Data"), "test");
            Check(new[] { "TEMP", "TMP", "TMPDIR", "DOTNET_BUNDLE_EXTRACT_BASE_DIR" }
                    .All(name => dEnvironment[name] == @"D:\CyreMex\Temp"),
                "the D program fixes all local temporary paths");
            Check(dEnvironment["CALDEVO_SYNC_STORAGE_DIRECTORY"] == Path.Combine(@"D:\CyreMex\Data", "ServerData", "household-sync") &&
                dEnvironment["NEXT_TELEMETRY_DISABLED"] == "1",
                "the D program points household data to D and disables Node telemetry");
            // Both folders lie inside the fixture root and no seed is placed there. Provisioning
            // has nothing to work with, and the profile folder must stay absent.
            var withoutAndroidSeed = new AppConfiguration(Path.Combine(root, "windows-only-install"), Path.Combine(root, "synthetic-profile"));
            var independentChecks = 0;
            var provisioned = await NativeAutomaticRelease.ProvisionAsync(withoutAndroidSeed, CancellationToken.None);
            Check(!provisioned, "Windows-only development release without Android seed safely skips paired provisioning");
            // The first delegate provisions and reports false. The second stands in for the public
            // update check: it counts its calls and returns no package. The check after this call
            // requires exactly one such call, so a failed provisioning step must not skip the
            // independent check.
            var automaticBeforeReady = await NativeOnlineUpdates.ProvisionAndCheckAsync(
                async token => await NativeAutomaticRelease.ProvisionAsync(withoutAndroidSeed, token),
                _ => { independentChecks++; return Task.FromResult<NativeUpdatePackage?>(null); },
                CancellationToken.None);
            Check(independentChecks == 1 && automaticBeforeReady is null && !Directory.Exists(withoutAndroidSeed.ProfileDirectory),
                "Missing Android seed does not block independent public update checks or create a synthetic profile");

            // Revision 1 is built without a base manifest hash, which is the shape RequireBaseline
            // accepts for the bundled baseline.
            var baseline = Manifest(Files(original, "", 1));
            baseline.RequireBaseline();
            Check(baseline.Revision == 1, "Valid signed bundled baseline");
            var changed = original.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
            changed[".next/BUILD_ID"] = Bytes("");
            changed["server.js"] = Bytes("server-updated");
            changed["public/new.txt"] = Bytes("new");
            changed.Remove("public/removed.txt"); // dependency is intentionally absent from the content delta
            // The target is revision 2 and is anchored to the baseline through its payload hash.
            // RequireTarget is called with the baseline as both the anchor and the currently
            // active manifest.
            var target = Manifest(Files(changed, "0.2.0-ai-preview-20261017000202-22222222", 2, baseline.PayloadSha256));
            target.RequireTarget(baseline, baseline);
            // One file was removed and one added, so the count stays at 5 - 1 + 1 = 5, the same as
            // the starting inventory.
            Check(target.Files.Count == original.Count, "Valid complete target inventory with deletion");

            var currentNative = Version.Parse("0.2.15");
            // Builds the next patch version from the current one, so 0.2.15 becomes 0.2.16. The
            // newer-native case then keeps tracking the current version if that version changes.
            var nativeNew = NativePackage($"{currentNative.Major}.{currentNative.Minor}.{currentNative.Build + 1}", "0.2.0-ai-preview-20261017000202-22222222");
            var nativeSame = NativePackage("0.2.15", "0.2.0-ai-preview-20261017000202-22222222");
            var nativeEqual = NativePackage("0.2.15", "0.2.0-ai-preview-20261017000101-11111111");
            var nativeOld = NativePackage("0.2.12", "0.2.0-ai-preview-20261017000202-22222222");
            // The arguments are, in order: whether the content check succeeded, any pending
            // content target, the candidate package, and the current native version and build. A
            // newer native version is allowed when content is current and no content target is
            // pending.
            Check(NativeUpdateBridge.NativeReviewAllowed(true, null, nativeNew,
                    "0.2.15", "0.2.0-ai-preview-20261017000101-11111111"),
                "Valid current signed content permits a separate newer native review");
            Check(NativeUpdateBridge.NativeReviewAllowed(true, null, nativeSame,
                    "0.2.15", "0.2.0-ai-preview-20261017000101-11111111"),
                "Same native version with a newer build permits explicit review");
            // Either a failed content check or a pending content target is enough to block the
            // native path, even when the candidate package is newer.
            Check(!NativeUpdateBridge.NativeReviewAllowed(false, null, nativeNew,
                    "0.2.15", "0.2.0-ai-preview-20261017000101-11111111") &&
                !NativeUpdateBridge.NativeReviewAllowed(true, target, nativeNew,
                    "0.2.15", "0.2.0-ai-preview-20261017000101-11111111"),
                "Missing valid content check or available content target blocks full native selection");
            // Three cases are refused: the same version and the same build, an older version, and
            // the same version while the current build is newer than the candidate's build.
            Check(!NativeUpdateBridge.NativeReviewAllowed(true, null, nativeEqual,
                    "0.2.15", "0.2.0-ai-preview-20261017000101-11111111") &&
                !NativeUpdateBridge.NativeReviewAllowed(true, null, nativeOld,
                    "0.2.15", "0.2.0-ai-preview-20261017000101-11111111") &&
                !NativeUpdateBridge.NativeReviewAllowed(true, null, nativeSame,
                    "0.2.15", "0.2.0-ai-preview-20261017000303-33333333"),
                "Equal stale or older native packages cannot enable full install");
            // Counts calls to the preparation delegate. The four refusals below must all run
            // before the successful call at the next step, because each refusal asserts that this
            // counter is still zero.
            var nativePreparations = 0;
            // Counts a case only when preparation throws InvalidOperationException and the
            // delegate was never invoked. A call that returns normally fails the run with
            // "Accepted:".
            async Task RejectsNativePreparation(bool current, ContentManifest? content,
                NativeUpdatePackage candidate, bool approved, string name)
            {
                try
                {
                    await NativeUpdateBridge.PrepareNativeApprovedAsync(current, content,
                        candidate, "0.2.15", "0.2.0-ai-preview-20261017000101-11111111", approved,
                        (_, _) => { nativePreparations++; return Task.FromResult("synthetic verified installer"); },
                        CancellationToken.None);
                }
                catch (InvalidOperationException)
                {
                    Check(nativePreparations == 0, name);
                    return;
                }
                throw new InvalidOperationException("Accepted: " + name);
            }
            await RejectsNativePreparation(true, null, nativeNew, false,
                "Automatic entry cannot download a full installer without a separate explicit click");
            await RejectsNativePreparation(false, null, nativeNew, true,
                "Full installer preparation refuses a missing valid current-content result");
            await RejectsNativePreparation(true, target, nativeNew, true,
                "Content target retains priority even if native preparation is explicitly requested");
            await RejectsNativePreparation(true, null, nativeEqual, true,
                "Equal native package cannot prepare after an explicit request");
            // With content current, no content target, a newer package and explicit approval, the
            // delegate runs and its string is passed back unchanged. This raises the counter to 1.
            var preparedNative = await NativeUpdateBridge.PrepareNativeApprovedAsync(
                true, null, nativeNew, "0.2.15", "0.2.0-ai-preview-20261017000101-11111111", true,
                (_, _) => { nativePreparations++; return Task.FromResult("synthetic verified installer"); },
                CancellationToken.None);
            Check(nativePreparations == 1 && preparedNative == "synthetic verified installer",
                "Explicit approved native review calls preparation exactly once");
            // The token is cancelled before the call. The counter must still be 1, so cancellation
            // has to be observed before the preparation delegate starts.
            using (var cancelNative = new CancellationTokenSource())
            {
                cancelNative.Cancel();
                try
                {
                    await NativeUpdateBridge.PrepareNativeApprovedAsync(true, null, nativeNew,
                        "0.2.15", "0.2.0-ai-preview-20261017000101-11111111", true,
                        (_, _) => { nativePreparations++; return Task.FromResult("synthetic verified installer"); },
                        cancelNative.Token);
                    throw new InvalidOperationException("Accepted canceled native review");
                }
                catch (OperationCanceledException) { Check(nativePreparations == 1,
                    "Canceled native approval does not start preparation or close the app"); }
            }
            // nativeHandoff becomes true only if preparation returns. Staying false proves the
            // failure stopped the flow before a handoff.
            var nativeHandoff = false;
            var badNativeFile = Path.Combine(root, "rejected-native-fixture.exe");
            // This short text file cannot match the fixed size and hash in the synthetic package
            // (128 bytes and a repeated-character digest). VerifyAsync inside the delegate must
            // therefore throw.
            File.WriteAllText(badNativeFile, "invalid synthetic native installer");
            try
            {
                await NativeUpdateBridge.PrepareNativeApprovedAsync(true, null, nativeNew,
                    "0.2.15", "0.2.0-ai-preview-20261017000101-11111111", true,
                    async (package, token) =>
                    {
                        await package.VerifyAsync(badNativeFile, token);
                        return badNativeFile;
                    }, CancellationToken.None);
                nativeHandoff = true;
                throw new InvalidOperationException("Accepted invalid native installer");
            }
            catch (InvalidOperationException)
            {
                Check(!nativeHandoff, "Native installer hash or size failure cannot return a handoff or close the app");
            }
            // Here the delegate cancels the token itself and then returns a result.
            // PrepareNativeApprovedAsync must check the token after the delegate returns and throw
            // OperationCanceledException instead of handing back the result.
            using (var cancelAfterNative = new CancellationTokenSource())
            {
                try
                {
                    await NativeUpdateBridge.PrepareNativeApprovedAsync(true, null, nativeNew,
                        "0.2.15", "0.2.0-ai-preview-20261017000101-11111111", true,
                        (_, _) => { cancelAfterNative.Cancel(); return Task.FromResult("synthetic ready result"); },
                        cancelAfterNative.Token);
                    nativeHandoff = true;
                    throw new InvalidOperationException("Cancellation after preparation returned a native handoff");
                }
                catch (OperationCanceledException)
                {
                    Check(!nativeHandoff, "Cancellation after preparation still prevents native handoff");
                }
            }

            // Each case rebuilds a fresh valid payload and changes exactly one field. A rejection
            // can then only come from that one field.
            var invalid = Files(changed, "0.2.0-ai-preview-20261017000202-22222222", 2, baseline.PayloadSha256);
            invalid["nativeVersion"] = "0.2.13"; Rejects(() => Manifest(invalid), "Wrong native prerequisite rejected");
            invalid = Files(changed, "0.2.0-ai-preview-20261017000202-22222222", 2, baseline.PayloadSha256);
            invalid["platform"] = "android-web"; Rejects(() => Manifest(invalid), "Wrong platform rejected");
            invalid = Files(changed, "0.2.0-ai-preview-20261017000202-22222222", 2, baseline.PayloadSha256);
            invalid["extra"] = "no"; Rejects(() => Manifest(invalid), "Unexpected payload property rejected");
            invalid = Files(changed, "0.2.0-ai-preview-20261017000202-22222222", 2, baseline.PayloadSha256);
            invalid["compatibilityId"] = "wrong"; Rejects(() => Manifest(invalid), "Wrong compatibility rejected");
            invalid = Files(changed, "0.2.0-ai-preview-20261017000202-22222222", 2, baseline.PayloadSha256);
            invalid["builtAt"] = "2026-10-17"; Rejects(() => Manifest(invalid), "Non-UTC build timestamp rejected");
            invalid = Files(changed, "0.2.0-ai-preview-20261017000202-22222222", 2, baseline.PayloadSha256);
            invalid["releaseVersion"] = "unsafe release";
            Rejects(() => Manifest(invalid), "Release identity matches common signed contract");
            // Revision 2 without a base manifest hash has the bundled-baseline shape but not the
            // revision number of a baseline, so parsing must fail.
            invalid = Files(changed, "0.2.0-ai-preview-20261017000202-22222222", 2);
            Rejects(() => Manifest(invalid), "Invalid revision-two bundled-baseline shape rejected");
            var newlineRecord = changed.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
            newlineRecord[".next/BUILD_ID"] = Bytes("");
            Rejects(() => Manifest(Files(newlineRecord, "0.2.0-ai-preview-20261017000202-22222222", 2, baseline.PayloadSha256)),
                "Signed BUILD_ID record with newline rejected");
            var bomRecord = changed.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
            // Prepends the three UTF-8 byte order mark bytes to the build record, so the signed
            // record no longer matches exactly and parsing must fail.
            bomRecord[".next/BUILD_ID"] = [.. new byte[] { 0xef, 0xbb, 0xbf }, .. Bytes("")];
            Rejects(() => Manifest(Files(bomRecord, "0.2.0-ai-preview-20261017000202-22222222", 2, baseline.PayloadSha256)),
                "Signed BUILD_ID record with BOM rejected");
            // The list covers parent traversal, backslashes, drive prefixes, colon stream
            // suffixes, trailing dots and spaces, reserved device names with and without
            // extensions, empty or dotted segments, and the cache folder. RequirePath must throw
            // InvalidOperationException for each entry.
            foreach (var bad in new[] { "../outside", "x/../../outside", "a\\b", "C:/file", "public/file:stream",
                "PUBLIC./file", "con.txt", "CON .txt", "CONOUT$.txt", "COM0", "x//y", "a/../b", ".next/cache/file", "file " })
                Rejects(() => ContentManifest.RequirePath(bad), "Unsafe path rejected: " + bad);
            // PUBLIC/alias.txt differs from the existing public/ folder only by case. On a
            // case-insensitive file system both would land in one directory, so the manifest must
            // reject it.
            var caseFiles = changed.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
            caseFiles["PUBLIC/alias.txt"] = Bytes("alias");
            Rejects(() => Manifest(Files(caseFiles, "0.2.0-ai-preview-20261017000202-22222222", 2, baseline.PayloadSha256)), "Case alias directory rejected");
            // Appends a deep copy of the first file record, so the same path appears twice in the
            // signed inventory.
            var duplicate = Files(changed, "0.2.0-ai-preview-20261017000202-22222222", 2, baseline.PayloadSha256);
            ((JsonArray)duplicate["files"]!).Add(((JsonArray)duplicate["files"]!)[0]!.DeepClone());
            Rejects(() => Manifest(duplicate), "Duplicate inventory rejected");

            // A correctly shaped envelope signed with the test key must fail when checked against
            // a different freshly generated key.
            var envelope = Envelope(Files(changed, "0.2.0-ai-preview-20261017000202-22222222", 2, baseline.PayloadSha256));
            using var wrongKey = RSA.Create(2048);
            Rejects(() => ContentManifest.Parse(envelope, wrongKey), "Untrusted signature rejected");
            // Doubles the schemaVersion property in the payload text and signs the modified bytes.
            // The signature stays valid, so the only fault left is the duplicate JSON key.
            var payloadText = JsonSerializer.Serialize(Files(changed, "0.2.0-ai-preview-20261017000202-22222222", 2, baseline.PayloadSha256)).Replace("\"schemaVersion\":1", "\"schemaVersion\":1,\"schemaVersion\":1", StringComparison.Ordinal);
            var payloadBytes = Bytes(payloadText);
            var duplicateEnvelope = JsonSerializer.SerializeToUtf8Bytes(new
            {
                payload = Convert.ToBase64String(payloadBytes),
                signature = Convert.ToBase64String(key.SignData(payloadBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            });
            Rejects(() => ContentManifest.Parse(duplicateEnvelope, key), "Duplicate signed JSON property rejected");
            // Adds an extra property to the outer object only. The signed payload bytes are
            // unchanged, so this rejection must come from strict checking of the outer shape.
            var outer = JsonNode.Parse(envelope)!.AsObject();
            outer["url"] = "https://evil.example";
            var extendedEnvelope = JsonSerializer.SerializeToUtf8Bytes(outer);
            Rejects(() => ContentManifest.Parse(extendedEnvelope, key), "Arbitrary transport property rejected");
            // Passing the target as the current manifest means its own revision is not newer than
            // the current one, so applying it again is refused.
            Rejects(() => target.RequireTarget(baseline, target), "Replayed revision rejected");
            // Revision 3 whose base hash is a string of repeated characters rather than the
            // baseline's payload hash. It parses, but RequireTarget against the baseline must
            // fail.
            var wrongBase = Manifest(Files(changed, "0.2.0-ai-preview-20261017000202-22222222", 3, new string('a', 64)));
            Rejects(() => wrongBase.RequireTarget(baseline, baseline), "Wrong baseline hash rejected");
            // Both dependency cases parse as signed manifests. RequireTarget must still refuse a
            // changed node_modules file and a new runtime_modules file, because neither may change
            // in a content delta.
            var nativeChangeFiles = changed.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
            nativeChangeFiles["node_modules/example/index.js"] = Bytes("changed-dependency");
            var nativeChange = Manifest(Files(nativeChangeFiles, "0.2.0-ai-preview-20261017000202-22222222", 2, baseline.PayloadSha256));
            Rejects(() => nativeChange.RequireTarget(baseline, baseline), "Dependency delta rejected");
            nativeChangeFiles = changed.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
            nativeChangeFiles["runtime_modules/new.js"] = Bytes("new-dependency");
            nativeChange = Manifest(Files(nativeChangeFiles, "0.2.0-ai-preview-20261017000202-22222222", 2, baseline.PayloadSha256));
            Rejects(() => nativeChange.RequireTarget(baseline, baseline), "Runtime dependency addition rejected");
            // The object URL must be a fixed base address followed by nothing but the 64-character
            // hash.
            Check(ContentUpdateStore.Blob(new string('a', 64)).AbsoluteUri == "https://content.example/updates/content/v1/objects/" + new string('a', 64), "Hash-only fixed object endpoint");
            // The content transport handler must not follow redirects, send cookies, use default
            // or explicit credentials, or go through a proxy.
            using (var handler = NativeOnlineUpdates.Handler())
                Check(!handler.AllowAutoRedirect && !handler.UseCookies && !handler.UseDefaultCredentials && handler.Credentials is null && !handler.UseProxy,
                    "No redirects cookies or credentials on content transport");

            // Exercise verification with several small files, each an independent work item.
            var inventoryFiles = original.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
            // Adds 32 files of 4096 bytes each, and every file is filled with its own index value.
            // For example, item31.bin is 4096 bytes of value 31, so the files can be told apart
            // and each one is a separate unit of work.
            for (var index = 0; index < 32; index++) inventoryFiles[$"public/item{index:D2}.bin"] = Enumerable.Repeat((byte)index, 4096).ToArray();
            var inventoryManifest = Manifest(Files(inventoryFiles, "", 1));
            var inventoryRoot = Path.Combine(root, "parallel-inventory");
            foreach (var file in inventoryFiles)
            {
                var path = ContentUpdateStore.Resolve(inventoryRoot, file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, file.Value);
            }
            // The tree on disk matches the manifest exactly, so this call must complete without
            // throwing. RejectsInventory below reuses the same root and manifest after each single
            // fault is injected.
            await ContentUpdateStore.VerifyInventoryAsync(inventoryRoot, inventoryManifest, CancellationToken.None);
            Check(true, "Bounded parallel verification validates a complete multi-worker inventory");
            // Counts a case only when verification of the shared inventory root throws
            // InvalidOperationException. Each caller injects one fault first and undoes it
            // afterwards.
            async Task RejectsInventory(string name)
            {
                try
                {
                    await ContentUpdateStore.VerifyInventoryAsync(inventoryRoot, inventoryManifest, CancellationToken.None);
                }
                catch (InvalidOperationException) { checks++; evidence.Add(name); return; }
                throw new InvalidOperationException("Accepted: " + name);
            }
            var inventoryLast = ContentUpdateStore.Resolve(inventoryRoot, "public/item31.bin");
            // Writes 4096 zero bytes, the same size as the real file, so only the hash comparison
            // can catch the change. The real bytes are restored right after.
            File.WriteAllBytes(inventoryLast, new byte[4096]);
            await RejectsInventory("Parallel verification rejects same-size corruption");
            File.WriteAllBytes(inventoryLast, inventoryFiles["public/item31.bin"]);
            // Writes only 3 bytes so the size check fails. The file is restored immediately,
            // because later cases assume the tree is valid apart from their own single fault.
            File.WriteAllBytes(inventoryLast, new byte[3]);
            await RejectsInventory("Parallel verification rejects wrong file size");
            File.WriteAllBytes(inventoryLast, inventoryFiles["public/item31.bin"]);
            var inventoryExtra = Path.Combine(inventoryRoot, "unexpected.txt");
            File.WriteAllText(inventoryExtra, "unexpected");
            await RejectsInventory("Parallel inventory rejects an extra file before hashing");
            File.Delete(inventoryExtra);
            var inventoryLower = ContentUpdateStore.Resolve(inventoryRoot, "public/item00.bin");
            // The two moves through a temporary name leave the directory entry spelled ITEM00.bin.
            // A case-insensitive lookup of the manifest path still finds the file, so only a check
            // of the real on-disk spelling can reject it. The reverse moves restore the correct
            // spelling.
            var inventoryUpper = Path.Combine(inventoryRoot, "public", "ITEM00.bin");
            var inventoryRename = Path.Combine(inventoryRoot, "public", "rename-owned.tmp");
            File.Move(inventoryLower, inventoryRename);
            File.Move(inventoryRename, inventoryUpper);
            await RejectsInventory("Parallel inventory rejects actual filesystem case mismatch");
            File.Move(inventoryUpper, inventoryRename);
            File.Move(inventoryRename, inventoryLower);
            using (var cancelInventory = new CancellationTokenSource())
            {
                cancelInventory.Cancel();
                try
                {
                    await ContentUpdateStore.VerifyInventoryAsync(inventoryRoot, inventoryManifest, cancelInventory.Token);
                    throw new InvalidOperationException("Accepted canceled inventory");
                }
                catch (OperationCanceledException) { checks++; evidence.Add("Parallel inventory observes cancellation"); }
            }
            // Holds item31.bin open exclusively, so the worker that reads it fails. The
            // IOException must come out of VerifyInventoryAsync itself, which means the failed
            // worker was awaited rather than abandoned.
            using (var busy = new FileStream(inventoryLast, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                try
                {
                    await ContentUpdateStore.VerifyInventoryAsync(inventoryRoot, inventoryManifest, CancellationToken.None);
                    throw new InvalidOperationException("Accepted locked inventory");
                }
                catch (IOException) { checks++; evidence.Add("Parallel worker failure is joined before returning"); }
            }
            // Opening every file with FileShare.None only works if no verifier handle is still
            // open after the cancelled and failed runs. Any handle left open would make this loop
            // throw.
            foreach (var file in inventoryFiles)
            {
                using var handle = new FileStream(ContentUpdateStore.Resolve(inventoryRoot, file.Key), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            checks++; evidence.Add("All verifier file handles close after failure and cancellation");

            // A second app fixture gets its own runtime copy of the 32-file inventory, and the
            // baseline envelope is stored beside it. This lets copy failures be tested without
            // touching the main fixture.
            var copyApp = Path.Combine(root, "parallel-copy-app");
            var copyConfig = new AppConfiguration(copyApp, Path.Combine(root, "unused-copy-profile"));
            Directory.CreateDirectory(Path.Combine(copyApp, "runtime-tools"));
            File.WriteAllText(copyConfig.NodeExecutable, "fixture-only");
            foreach (var file in inventoryFiles)
            {
                var path = ContentUpdateStore.Resolve(copyConfig.RuntimeDirectory, file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, file.Value);
            }
            File.WriteAllBytes(Path.Combine(copyApp, "content-update-baseline.json"), inventoryManifest.Envelope);
            var copyStore = new ContentUpdateStore(copyConfig);
            // Sets up the store root so the canary file can be placed in it. The canary must
            // survive every failure cleanup below.
            copyStore.EnsureOwned();
            var copyCanary = Path.Combine(copyStore.Root, "unrelated-canary.txt");
            File.WriteAllText(copyCanary, "retain unrelated copy metadata");
            // The copy target changes only the build record and the server script. Most of the 32
            // public files are therefore copied from the local runtime rather than downloaded.
            var copyFiles = inventoryFiles.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
            copyFiles[".next/BUILD_ID"] = Bytes("");
            copyFiles["server.js"] = Bytes("copy-target");
            var copyTarget = Manifest(Files(copyFiles, "0.2.0-ai-preview-20261017000202-22222222", 2, inventoryManifest.PayloadSha256));
            // Stands in for a download by streaming the target bytes from memory through
            // CopyVerifiedAsync. The size and hash checks still apply to every file.
            async Task CopyItem(ContentFile file, string destination, CancellationToken cancellation)
            {
                using var input = new MemoryStream(copyFiles[file.Path]);
                await ContentUpdateStore.CopyVerifiedAsync(input, destination, file, cancellation);
            }
            using (var cancelCopy = new CancellationTokenSource())
            {
                try
                {
                    // The progress callback runs synchronously, so on the first copy-phase report
                    // it schedules cancellation 1 ms later while the copy workers are running. The
                    // catch then requires that no attempt folder and no journal are left behind.
                    await copyStore.PrepareAsync(copyTarget, key, CopyItem, new ImmediateProgress(value =>
                    {
                        if (value.Phase == ContentProgressPhase.CopyUnchangedFiles && value.FilesCompleted == 0)
                            cancelCopy.CancelAfter(1);
                    }), cancelCopy.Token);
                    throw new InvalidOperationException("Accepted canceled local copy");
                }
                catch (OperationCanceledException) { Check(Directory.GetDirectories(Path.Combine(copyStore.Root, "attempts")).Length == 0 && !File.Exists(copyStore.Journal), "Canceled parallel copy joins all workers and removes its unprepared stage without journal"); }
            }
            FileStream? copyLock = null;
            try
            {
                // On the first copy-phase report the callback locks the last source file
                // exclusively, so one copy worker hits an IOException. The stage must be removed
                // only after all workers have stopped. The lock is released in the finally block.
                await copyStore.PrepareAsync(copyTarget, key, CopyItem, new ImmediateProgress(value =>
                {
                    if (value.Phase == ContentProgressPhase.CopyUnchangedFiles && value.FilesCompleted == 0)
                        copyLock = new FileStream(Path.Combine(copyConfig.RuntimeDirectory, "public", "item31.bin"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }), CancellationToken.None);
                throw new InvalidOperationException("Accepted locked local copy source");
            }
            catch (IOException) { Check(Directory.GetDirectories(Path.Combine(copyStore.Root, "attempts")).Length == 0 && !File.Exists(copyStore.Journal), "Parallel copy worker I/O failure joins workers before owned stage cleanup"); }
            finally { copyLock?.Dispose(); }
            // Exclusive opens on every runtime source file show that the cancelled and failed
            // copies released their read handles.
            foreach (var file in inventoryFiles)
            {
                using var handle = new FileStream(ContentUpdateStore.Resolve(copyConfig.RuntimeDirectory, file.Key), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            Check(File.ReadAllText(copyCanary) == "retain unrelated copy metadata", "Parallel copy cancellation and failure close source handles and preserve unrelated canary");
            // After two failed attempts, a normal retry must still build a prepared attempt whose
            // runtime verifies against the target. No journal may remain, and the store canary
            // must be untouched.
            var copyRetry = await copyStore.PrepareAsync(copyTarget, key, CopyItem, new ImmediateProgress(_ => { }), CancellationToken.None);
            await ContentUpdateStore.VerifyInventoryAsync(Path.Combine(copyRetry.Attempt, "runtime"), copyTarget, CancellationToken.None);
            Check(File.Exists(Path.Combine(copyRetry.Attempt, "prepared")) && !File.Exists(copyStore.Journal) && File.ReadAllText(copyCanary) == "retain unrelated copy metadata", "Normal parallel copy retry reconstructs and verifies the exact target after failures");
            var inventoryOutside = Path.Combine(root, "inventory-junction-canary");
            Directory.CreateDirectory(inventoryOutside);
            File.WriteAllText(Path.Combine(inventoryOutside, "keep.txt"), "retain outside inventory");
            var inventoryJunction = Path.Combine(inventoryRoot, "public", "redirect");
            // Runs the system cmd.exe with mklink /J to put a directory junction inside the public
            // folder that points outside the inventory root. A non-zero exit code stops the run,
            // because the next case would be meaningless without the junction.
            using (var junction = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                Arguments = "/c mklink /J \"" + inventoryJunction + "\" \"" + inventoryOutside + "\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }))
            {
                await junction!.WaitForExitAsync();
                if (junction.ExitCode != 0) throw new IOException("Cannot create the isolated verifier junction fixture.");
            }
            // Verification must reject the junction without following it, and the keep.txt file in
            // the outside folder must still be readable with its original text.
            await RejectsInventory("Parallel inventory rejects a real directory junction");
            Check(File.ReadAllText(Path.Combine(inventoryOutside, "keep.txt")) == "retain outside inventory",
                "Parallel verification preserves the outside junction canary");

            // The main app fixture has the starting inventory as its runtime and the baseline
            // envelope beside it. It also has a cache folder holding one file, and the candidate
            // runtime must leave that folder out.
            var app = Path.Combine(root, "fixture-app");
            var config = new AppConfiguration(app, Path.Combine(root, "unused-profile"));
            Directory.CreateDirectory(Path.Combine(app, "runtime-tools"));
            File.WriteAllText(config.NodeExecutable, "fixture-only");
            foreach (var file in original)
            {
                var destination = ContentUpdateStore.Resolve(config.RuntimeDirectory, file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.WriteAllBytes(destination, file.Value);
            }
            File.WriteAllBytes(Path.Combine(app, "content-update-baseline.json"), baseline.Envelope);
            Directory.CreateDirectory(Path.Combine(config.RuntimeDirectory, ".next", "cache"));
            File.WriteAllText(Path.Combine(config.RuntimeDirectory, ".next", "cache", "owned.txt"), "transient cache");
            var store = new ContentUpdateStore(config);
            var transfers = new List<string>();
            var progress = new List<ContentProgress>();
            // Records every requested path before copying its bytes. transfers therefore shows
            // exactly which files went through the download path.
            async Task DownloadChanged(ContentFile file, string destination, CancellationToken token)
            {
                transfers.Add(file.Path);
                using var input = new MemoryStream(changed[file.Path]);
                await ContentUpdateStore.CopyVerifiedAsync(input, destination, file, token);
            }

            // Verify the whole current inventory before any work is scheduled, not just
            // the path that happens to sort or copy first.
            foreach (var corrupt in new[] { "public/shared.txt", "public/removed.txt", "server.js" })
            {
                // Flips the lowest bit of the first byte, so the size stays the same and only
                // hashing can detect the change. The bytes are restored in finally. The check
                // requires that no download was requested, no journal or attempt entry was
                // created, and the active runtime still reports the baseline build.
                var file = ContentUpdateStore.Resolve(config.RuntimeDirectory, corrupt);
                var bytes = (byte[])original[corrupt].Clone(); bytes[0] ^= 1; File.WriteAllBytes(file, bytes);
                try
                {
                    bool rejected = false;
                    try { await store.PrepareAsync(target, key, DownloadChanged, new ImmediateProgress(_ => { }), CancellationToken.None); }
                    catch (InvalidOperationException) { rejected = true; }
                    var attempts = Path.Combine(store.Root, "attempts");
                    Check(rejected && transfers.Count == 0 && !File.Exists(store.Journal) &&
                        (!Directory.Exists(attempts) || !Directory.EnumerateFileSystemEntries(attempts).Any()) &&
                        config.ValidateRuntime() == "0.2.0-ai-preview-20261017000101-11111111",
                        "Same-size corruption in " + corrupt + " stops preparation before downloads and keeps the current runtime");
                }
                finally { File.WriteAllBytes(file, original[corrupt]); }
            }
            // Blocks the first copy-phase report for 350 ms inside the synchronous callback, while
            // all progress values are collected for the order checks below.
            var prepared = await store.PrepareAsync(target, key, DownloadChanged, new ImmediateProgress(value =>
            {
                progress.Add(value);
                if (value.Phase == ContentProgressPhase.CopyUnchangedFiles && value.FilesCompleted == 0)
                    Thread.Sleep(350);
            }), CancellationToken.None);
            // The target differs from the baseline in three files: the build record, the server
            // script and the added new.txt. The unchanged files and the dependency must come from
            // the local runtime instead.
            Check(transfers.OrderBy(v => v).SequenceEqual([".next/BUILD_ID", "public/new.txt", "server.js"]), "Only three changed files downloaded; no dependency or unchanged content");
            // The phases, in order of first appearance, must match the enum's declared order
            // exactly. Every phase must appear at least once, and none may come back after a later
            // phase has started.
            Check(progress.Select(value => value.Phase).Distinct().SequenceEqual(Enum.GetValues<ContentProgressPhase>()),
                "Content progress reports current verification, local copy, download and final verification in order");
            // Within each phase, the first report must show 0 completed files and 0%, and the last
            // must show 0 remaining files and 100%. The percentages must never decrease, which is
            // checked by comparing the sequence with its sorted copy.
            foreach (var phaseProgress in progress.GroupBy(value => value.Phase))
            {
                var first = phaseProgress.First();
                var last = phaseProgress.Last();
                Check(first.FilesCompleted == 0 && first.Percent == 0 && last.FilesRemaining == 0 &&
                    last.Percent == 100 && phaseProgress.Select(value => value.Percent).SequenceEqual(
                        phaseProgress.Select(value => value.Percent).Order()),
                    $"Content progress starts, advances and completes for {phaseProgress.Key}");
            }
            var localProgress = progress.Where(value => value.Phase == ContentProgressPhase.CopyUnchangedFiles).ToArray();
            // The target keeps the starting inventory except for three downloaded files and one
            // deleted file. That leaves 5 - 3 - 1 = 1 file plus the dependency, so the local copy
            // covers 2 files and reports a byte total of 0.
            Check(localProgress[0].FilesTotal == 2 && localProgress[0].BytesTotal == 0,
                "Local progress counts unchanged files separately from downloads");
            Check(localProgress.Any(value => value.FilesCompleted == 1),
                "Local progress reports a verified file before copying is complete");
            var downloadProgress = progress.Where(value => value.Phase == ContentProgressPhase.DownloadChangedFiles).ToArray();
            // The first download report must show 3 files and the total length of those three
            // target payloads. The last report must show both counters at 0.
            Check(downloadProgress[0].FilesRemaining == 3 && downloadProgress[0].BytesRemaining == transfers.Sum(v => changed[v].Length) &&
                downloadProgress[^1].FilesRemaining == 0 && downloadProgress[^1].BytesRemaining == 0,
                "Truthful changed file and byte progress");
            await ContentUpdateStore.VerifyInventoryAsync(Path.Combine(prepared.Attempt, "runtime"), target, CancellationToken.None);
            Check(true, "Reconstructed candidate verifies exact inventory and hashes");
            // The prepared candidate rejects a non-exact BUILD_ID; the record is restored
            // before activation so the fixture still exercises runtime activation and recovery.
            var stagedBuildFile = Path.Combine(prepared.Attempt, "runtime", ".next", "BUILD_ID");
            // Writes each non-exact record into the staged build file, and verification must then
            // throw. The exact bytes are restored afterwards so the same prepared attempt can
            // still be activated below.
            foreach (var record in new[] { Bytes(""), [.. new byte[] { 0xef, 0xbb, 0xbf }, .. Bytes("")] })
            {
                File.WriteAllBytes(stagedBuildFile, record);
                try
                {
                    await ContentUpdateStore.VerifyInventoryAsync(Path.Combine(prepared.Attempt, "runtime"), target, CancellationToken.None);
                    throw new Exception("Accepted non-exact on-disk BUILD_ID");
                }
                catch (InvalidOperationException) { Check(true, "On-disk BUILD_ID newline or BOM rejected"); }
            }
            File.WriteAllBytes(stagedBuildFile, Bytes(""));
            // The candidate must leave out both the runtime cache folder and the file the target
            // deletes.
            Check(!Directory.Exists(Path.Combine(prepared.Attempt, "runtime", ".next", "cache")) &&
                !File.Exists(Path.Combine(prepared.Attempt, "runtime", "public", "removed.txt")), "Cache and removed files excluded from candidate");
            // "bad" and "new" are both 3 bytes long, so the declared size matches and only the
            // hash comparison can reject the stream.
            var stream = new MemoryStream(Bytes("bad"));
            var badFile = Path.Combine(root, "bad-hash-blob");
            try { await ContentUpdateStore.CopyVerifiedAsync(stream, badFile, new ContentFile("public/new.txt", 3, ContentManifest.Digest(Bytes("new"))), CancellationToken.None); throw new Exception("Accepted changed blob hash mismatch"); }
            catch (InvalidOperationException) { checks++; evidence.Add("Same-size changed blob hash mismatch rejected"); }

            // After activation the runtime must report the target build, and the previous runtime
            // must be kept as rollback-runtime inside the attempt.
            ContentUpdateActivation.Activate(config, prepared.Attempt, baseline, target);
            Check(config.ValidateRuntime() == "0.2.0-ai-preview-20261017000202-22222222" && Directory.Exists(Path.Combine(prepared.Attempt, "rollback-runtime")), "Atomic activation retains previous runtime");
            // Passing this attempt's own name counts as an expected reopen, so the target stays
            // active and the journal is kept until readiness is confirmed.
            ContentUpdateActivation.Recover(config, Path.GetFileName(prepared.Attempt), key);
            Check(config.ValidateRuntime() == "0.2.0-ai-preview-20261017000202-22222222" && File.Exists(store.Journal), "Expected reopening retains pending target for readiness");
            // Passing null counts as a failed start. The previous runtime is restored, the journal
            // is removed, and only the recovered-transaction metadata file is kept.
            ContentUpdateActivation.Recover(config, null, key);
            // After the new content process fails to start, the previous runtime and all
            // safety files are restored. Only bounded diagnostic metadata may remain.
            Check(config.ValidateRuntime() == "0.2.0-ai-preview-20261017000101-11111111" && !File.Exists(store.Journal) &&
                !Directory.Exists(Path.Combine(prepared.Attempt, "failed-runtime")) &&
                File.Exists(Path.Combine(prepared.Attempt, "transaction-recovered.json")),
                "Interrupted activation restores verified previous runtime and retains bounded failure metadata");
            // Power loss after the journal is written and the old runtime is renamed.
            var ambiguous = await store.PrepareAsync(target, key, DownloadChanged, new ImmediateProgress(_ => { }), CancellationToken.None);
            // Writes a journal in the prepared phase and moves the live runtime into
            // rollback-runtime by hand. This reproduces a crash after the rename and before the
            // new runtime is moved in. Recovery must restore the baseline build and clear the
            // journal.
            ContentUpdateStore.Json(store.Journal, new { attempt = Path.GetFileName(ambiguous.Attempt), phase = "prepared" });
            Directory.Move(config.RuntimeDirectory, Path.Combine(ambiguous.Attempt, "rollback-runtime"));
            ContentUpdateActivation.Recover(config, null, key);
            Check(config.ValidateRuntime() == "0.2.0-ai-preview-20261017000101-11111111" && !File.Exists(store.Journal),
                "Power loss after old-runtime rename recovers");
            // A full sequence of prepare, activate and complete. Afterwards the store must report
            // revision 2 as current, and no journal may remain.
            var committed = await store.PrepareAsync(target, key, DownloadChanged, new ImmediateProgress(_ => { }), CancellationToken.None);
            ContentUpdateActivation.Activate(config, committed.Attempt, baseline, target);
            ContentUpdateActivation.Complete(store, committed.Attempt, key);
            Check(store.Current(baseline, key, true).Revision == 2 && !File.Exists(store.Journal), "Ready commit retains signed active revision and rollback");

            var skipped = changed.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
            skipped[".next/BUILD_ID"] = Bytes("");
            skipped["server.js"] = Bytes("skipped-target");
            // Revision 5 skips 3 and 4. It is accepted on top of the active revision 2 because its
            // base hash still points to the bundled baseline.
            var future = Manifest(Files(skipped, "0.2.0-ai-preview-20261017000303-33333333", 5, baseline.PayloadSha256));
            future.RequireTarget(baseline, target);
            Check(true, "Skipping revisions remains anchored to bundled baseline");
            // A canary in the store root and the hash of the rollback server script are saved
            // before the failure cases. The check after them compares both.
            var canary = Path.Combine(store.Root, "retained-canary.txt");
            File.WriteAllText(canary, "retain outside partial stage");
            var rollbackFile = Path.Combine(committed.Attempt, "rollback-runtime", "server.js");
            var rollbackDigest = ContentManifest.Digest(File.ReadAllBytes(rollbackFile));
            var attemptsBeforeFailure = Directory.GetDirectories(Path.Combine(store.Root, "attempts")).Length;

            try
            {
                // The delegate writes part of its destination file and then throws. The attempt
                // folder count must return to its earlier value, so only the new unprepared stage
                // is removed.
                await store.PrepareAsync(future, key, (file, destination, token) =>
                {
                    File.WriteAllText(destination, "partial failure"); // a partial attempt child
                    throw new IOException("Synthetic interrupted download");
                }, new ImmediateProgress(_ => { }), CancellationToken.None);
                throw new Exception("Accepted synthetic download failure");
            }
            catch (IOException)
            {
                Check(Directory.GetDirectories(Path.Combine(store.Root, "attempts")).Length == attemptsBeforeFailure,
                    "Failed download removes only its unprepared owned stage");
            }
            using (var canceledStage = new CancellationTokenSource())
            {
                try
                {
                    // Cancels the shared token from inside the delegate after writing partial
                    // output, then throws. Cleanup must remove only this attempt's stage.
                    await store.PrepareAsync(future, key, (file, destination, token) =>
                    {
                        File.WriteAllText(destination, "partial cancellation");
                        canceledStage.Cancel();
                        token.ThrowIfCancellationRequested();
                        return Task.CompletedTask;
                    }, new ImmediateProgress(_ => { }), canceledStage.Token);
                    throw new Exception("Accepted canceled stage");
                }
                catch (OperationCanceledException)
                {
                    Check(Directory.GetDirectories(Path.Combine(store.Root, "attempts")).Length == attemptsBeforeFailure,
                        "Canceled download removes only its unprepared owned stage");
                }
            }
            // DiscardUnprepared must refuse the committed attempt and return false, and the folder
            // must still exist.
            Check(!store.DiscardUnprepared(committed.Attempt, target) && Directory.Exists(committed.Attempt),
                "Prepared and committed attempts are excluded from failure cleanup");
            Check(File.ReadAllText(canary) == "retain outside partial stage" &&
                ContentManifest.Digest(File.ReadAllBytes(rollbackFile)) == rollbackDigest &&
                store.Current(baseline, key, true).PayloadSha256 == target.PayloadSha256,
                "Failure cleanup preserves unrelated canary signed active identity and verified rollback");

            var badFileBytes = Bytes("wrong");
            badFile = Path.Combine(root, "bad-blob");
            // "wrong" is 5 bytes against a declared 3, so the copy must stop at the size limit.
            // The destination is left at 0 bytes rather than holding the oversized data.
            try { await ContentUpdateStore.CopyVerifiedAsync(new MemoryStream(badFileBytes), badFile, new ContentFile("public/new.txt", 3, ContentManifest.Digest(Bytes("new"))), CancellationToken.None); throw new InvalidOperationException("Accepted changed blob tampering"); }
            catch (InvalidOperationException) { Check(new FileInfo(badFile).Length == 0, "Oversized changed blob refused before write"); }
            // Damages an unchanged file in the active runtime. Preparation must throw instead of
            // fetching that file through the download delegate. The correct bytes are put back
            // afterwards.
            var current = Path.Combine(config.RuntimeDirectory, "public", "shared.txt");
            File.WriteAllText(current, "tampered");
            try { await store.PrepareAsync(future, key, DownloadChanged, new ImmediateProgress(_ => { }), CancellationToken.None); throw new Exception("Accepted damaged local file"); }
            catch (InvalidOperationException) { checks++; evidence.Add("Damaged unchanged local content rejects staging without network fallback"); }
            File.WriteAllBytes(current, changed["public/shared.txt"]);
            // The handler answers the feed address with 404, and ReadFeedAsync must turn that into
            // HttpRequestException rather than treat it as "no update".
            using (var missingFeed = new HttpClient(new MissingFeedHandler()))
            {
                try
                {
                    await ContentUpdateStore.ReadFeedAsync(missingFeed, CancellationToken.None);
                    throw new Exception("Missing content feed was treated as current");
                }
                catch (HttpRequestException)
                { checks++; evidence.Add("Missing signed content feed reports unavailable instead of up-to-date"); }
            }
            async Task CopyTarget(ContentFile file, string destination, CancellationToken token)
            {
                using var input = new MemoryStream(skipped[file.Path]);
                await ContentUpdateStore.CopyVerifiedAsync(input, destination, file, token);
            }
            // Prepares, activates and completes revision 5 on top of revision 2, then does the
            // same for revision 6 on top of revision 5. Each step passes the previous manifest as
            // the current one.
            var third = await store.PrepareAsync(future, key, CopyTarget, new ImmediateProgress(_ => { }), CancellationToken.None);
            ContentUpdateActivation.Activate(config, third.Attempt, target, future);
            ContentUpdateActivation.Complete(store, third.Attempt, key);
            var fourthFiles = skipped.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
            fourthFiles[".next/BUILD_ID"] = Bytes("");
            fourthFiles["server.js"] = Bytes("fourth-server");
            var fourthManifest = Manifest(Files(fourthFiles, "0.2.0-ai-preview-20261017000404-44444444", 6, baseline.PayloadSha256));
            async Task CopyFourthTarget(ContentFile file, string destination, CancellationToken token)
            {
                using var input = new MemoryStream(fourthFiles[file.Path]);
                await ContentUpdateStore.CopyVerifiedAsync(input, destination, file, token);
            }
            var fourth = await store.PrepareAsync(fourthManifest, key, CopyFourthTarget, new ImmediateProgress(_ => { }), CancellationToken.None);
            ContentUpdateActivation.Activate(config, fourth.Attempt, future, fourthManifest);
            var afterCompletion = ContentUpdateActivation.Complete(store, fourth.Attempt, key);
            // After the revision 6 completion, only two rollback sets remain: the committed
            // attempt's rollback, which holds the baseline runtime, and the revision 6 attempt's
            // rollback, which holds revision 5. The revision 5 attempt folder itself must be gone.
            Check(config.ValidateRuntime() == "0.2.0-ai-preview-20261017000404-44444444" &&
                Directory.Exists(Path.Combine(committed.Attempt, "rollback-runtime")) &&
                Directory.Exists(Path.Combine(fourth.Attempt, "rollback-runtime")) &&
                !Directory.Exists(third.Attempt), "Three content generations retain original bundled baseline and only immediate verified rollback");
            // Across all attempts exactly two runtime-type folders may remain, and completion must
            // report at least one pruned generation.
            Check(Directory.GetDirectories(Path.Combine(store.Root, "attempts")).Sum(a => Directory.GetDirectories(a)
                .Count(d => Path.GetFileName(d) is "runtime" or "failed-runtime" or "rollback-runtime")) == 2 &&
                afterCompletion.PrunedGenerations >= 1,
                "Completed updates do not accumulate full old runtime generations");
            // Creates an attempt folder with a random name that the store did not make, with a
            // canary file inside it.
            var unknown = Path.Combine(store.Root, "attempts", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(unknown); File.WriteAllText(Path.Combine(unknown, "canary.txt"), "unknown must remain");
            var linkTarget = Path.Combine(root, "junction-canary");
            Directory.CreateDirectory(linkTarget); File.WriteAllText(Path.Combine(linkTarget, "keep.txt"), "outside must remain");
            var link = Path.Combine(store.Root, "attempts", Guid.NewGuid().ToString("N"));
            // Creates a junction in the attempts folder that points to an outside canary folder,
            // using PowerShell. Both paths are passed through environment variables rather than
            // spliced into the command text, and a failed exit reports its standard error.
            var start = new ProcessStartInfo(UpdateSignature.PowerShell) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command", "$ErrorActionPreference='Stop';New-Item -ItemType Junction -Path $env:CALDEVO_TEST_LINK -Target $env:CALDEVO_TEST_TARGET | Out-Null" }) start.ArgumentList.Add(arg);
            start.Environment["CALDEVO_TEST_LINK"] = link; start.Environment["CALDEVO_TEST_TARGET"] = linkTarget;
            using (var linkJunction = Process.Start(start) ?? throw new InvalidOperationException("Junction fixture did not start"))
            {
                await linkJunction.WaitForExitAsync();
                if (linkJunction.ExitCode != 0) throw new InvalidOperationException("Junction fixture failed: " + await linkJunction.StandardError.ReadToEndAsync());
            }
            // Retention must count both foreign entries as blocked and must not delete through the
            // junction. The unknown folder, the outside canary and the link itself must all
            // remain.
            var retention = ContentUpdateRetention.Prune(config, key);
            Check(retention.BlockedAttempts >= 2 && File.ReadAllText(Path.Combine(unknown, "canary.txt")) == "unknown must remain" &&
                File.ReadAllText(Path.Combine(linkTarget, "keep.txt")) == "outside must remain" && Directory.Exists(link),
                "Retention refuses unknown and redirected attempts and preserves outside canaries");
            Check(File.ReadAllText(canary) == "retain outside partial stage" &&
                ContentManifest.Digest(File.ReadAllBytes(Path.Combine(committed.Attempt, "rollback-runtime", "server.js"))) == rollbackDigest,
                "Bounded retention preserves original baseline and unrelated metadata canary");

            // A later activation-start crash must have the same bounded retention result.
            var failedFiles = fourthFiles.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
            // Revision 7 is prepared and activated on top of revision 6, then recovered with null
            // as a failed start. The active runtime must return to revision 6 and the failed
            // runtime must be removed.
            failedFiles[".next/BUILD_ID"] = Bytes("");
            failedFiles["server.js"] = Bytes("failed-fifth-server");
            var failedManifest = Manifest(Files(failedFiles, "0.2.0-ai-preview-20261017000505-55555555", 7, baseline.PayloadSha256));
            async Task CopyFifthTarget(ContentFile file, string destination, CancellationToken token)
            {
                using var input = new MemoryStream(failedFiles[file.Path]);
                await ContentUpdateStore.CopyVerifiedAsync(input, destination, file, token);
            }
            var fifth = await store.PrepareAsync(failedManifest, key, CopyFifthTarget, new ImmediateProgress(_ => { }), CancellationToken.None);
            ContentUpdateActivation.Activate(config, fifth.Attempt, fourthManifest, failedManifest);
            ContentUpdateActivation.Recover(config, null, key);
            // Counts recovered-transaction metadata only in attempt folders that are not reparse
            // points, so the junction added earlier is not counted. At most two such diagnostic
            // folders may remain.
            Check(config.ValidateRuntime() == "0.2.0-ai-preview-20261017000404-44444444" &&
                !Directory.Exists(Path.Combine(fifth.Attempt, "failed-runtime")) &&
                Directory.GetDirectories(Path.Combine(store.Root, "attempts")).Count(a =>
                    (File.GetAttributes(a) & FileAttributes.ReparsePoint) == 0 &&
                    File.Exists(Path.Combine(a, "transaction-recovered.json"))) <= 2,
                "Failed rollback removes its verified failed runtime and bounds diagnostic generations to two");
            // The blocked unknown and redirected attempts must produce a cleanup notice.
            Check(ContentUpdateRetention.Notice(config) is not null,
                "Unknown or redirected history produces visible cleanup feedback");
            // Every configuration in this run points its profile folder inside the fixture root.
            // None of those folders may have been created.
            Check(!Directory.Exists(config.ProfileDirectory), "No user kitchen or profile writes during fixture tests");
            Program.WriteReport(args, new { passed = true, checks, evidence, fixtureRoot = root });
            return 0;
        }
        catch (Exception exception) { Program.WriteReport(args, new { passed = false, checks, evidence, error = exception.ToString(), fixtureRoot = root }); return 20; }
    }
    /// <summary>
    /// UTF-8 bytes without a byte order mark, because GetBytes never adds a preamble.
    /// </summary>
    internal static byte[] Bytes(string value) => Encoding.UTF8.GetBytes(value);
    /// <summary>
    /// Builds a manifest payload with fixed product fields and sorts the files by ordinal path.
    /// Each file record carries its byte length and SHA-256 digest. A null baseline leaves the base
    /// manifest hash null, which is the revision 1 shape; targets pass the baseline's payload hash.
    /// </summary>
    internal static JsonObject Files(Dictionary<string, byte[]> files, string build, int revision, string? baseline = null) => new()
    {
        ["schemaVersion"] = 1,
        ["product"] = "cyremex",
        ["platform"] = "windows-runtime",
        ["channel"] = "development",
        ["nativeVersion"] = "0.2.15",
        ["compatibilityId"] = "ai-native-0.2.15-content-v1",
        ["revision"] = revision,
        ["buildId"] = build,
        ["releaseVersion"] = "0.2.15-development",
        ["builtAt"] = "2026-10-17T00:00:00Z",
        ["baseBuildId"] = "0.2.0-ai-preview-20261017000101-11111111",
        ["baseManifestSha256"] = baseline,
        ["files"] = new JsonArray(files.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => (JsonNode)new JsonObject
        { ["path"] = f.Key, ["bytes"] = f.Value.Length, ["sha256"] = ContentManifest.Digest(f.Value) }).ToArray())
    };
    /// <summary>
    /// Parses a synthetic package description whose download declares 128 bytes and a digest made
    /// of one repeated character. Any real file checked against it fails VerifyAsync.
    /// </summary>
    internal static NativeUpdatePackage NativePackage(string version, string build) => NativeUpdatePackage.Parse(JsonSerializer.Serialize(new
    {
        schemaVersion = 1,
        product = "CyreMex",
        channel = "development",
        customerReady = false,
        nativeVersion = version,
        buildId = build,
        downloads = new { windows = new
        {
            url = "/api/ai-updates/download/windows",
            fileName = "CyreMex-Setup-DEVELOPMENT-UNSIGNED-" + version + "-" + build + ".exe",
            sha256 = new string('a', 64), bytes = 128,
            nativeVersion = version, buildId = build, unsignedDevelopment = true
        } }
    }));
    /// <summary>
    /// Calls the action directly on the reporting thread. Unlike Progress&lt;T&gt;, it does not
    /// post to a captured context, so cancellations, locks and sleeps inside callbacks happen
    /// during the reporting step itself.
    /// </summary>
    private sealed class ImmediateProgress(Action<ContentProgress> action) : IProgress<ContentProgress>
    {
        public void Report(ContentProgress value) => action(value);
    }
    private sealed class MissingFeedHandler : HttpMessageHandler
    {
        /// <summary>
        /// Answers only the store's feed address, and always with 404. Any other address throws,
        /// and that exception escapes the HttpRequestException catch and fails the run.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            if (request.RequestUri != ContentUpdateStore.Feed) throw new InvalidOperationException("Unexpected content endpoint");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
