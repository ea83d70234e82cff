/*
 * Runs an end-to-end self-test of the native messaging helper and reports the outcome through an
 * exit code and a `result.json` file in an isolated test folder. `Run` goes through the checks in
 * a fixed order: origin and argument checks, the capability reply and installation probe, request
 * parsing, length-prefixed framing, receipt and review-URL validation, app startup, the import
 * journal, test-folder limits, and a real current-user pipe. Every check adds its name to one
 * shared list. The first failed check throws, which skips the rest and sends control to a single
 * catch that writes the failure result. `CapturePayload` and `Ok` build a request and read a reply
 * for many of these steps.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyreMex.Windows;

internal static class RecipeSaverNativeTests
{
    /// <summary>
    /// Returns 0 when every check passes. Returns 10 when any check fails or throws, after writing
    /// the failure result. Returns 90 when the test folder cannot be set up; no result file is
    /// written then, because there is no folder to write it to.
    /// </summary>
    internal static async Task<int> Run(string[] args)
    {
        // Names of passed checks, in order. The count is also added to repeated check names so
        // that each entry stays unique.
        var checks = new List<string>();
        // Records a passing check. On failure it throws with the check name, so the outer catch
        // reports which check stopped the run.
        void Assert(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        // Expects the action to throw one of the listed validation or cancellation exception
        // types. Any other exception goes to the outer catch. If the action completes normally, it
        // throws to mark the input as wrongly accepted.
        async Task Rejected(Func<Task> action, string name)
        {
            try { await action(); }
            catch (Exception exception) when (exception is InvalidDataException or JsonException or EndOfStreamException or OperationCanceledException or ArgumentException or InvalidOperationException)
            { checks.Add(name); return; }
            throw new InvalidOperationException(name + " accepted invalid input");
        }
        string testRoot;
        try
        {
            // Any exception from resolving or creating the folder returns 90 from the catch below,
            // because `testRoot` is still unassigned at that point.
            var dataRoot = Program.Argument(args, "--test-data-root") ?? "";
            testRoot = RecipeSaverPaths.TestRoot(dataRoot);
            Directory.CreateDirectory(testRoot);
        }
        catch { return 90; }
        // One 30-second budget shared by every awaited step, so a stalled pipe or loop cannot hang
        // the run.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            CancellationToken token = deadline.Token;
            Assert(RecipeSaverProtocol.ValidOrigin(["chrome-extension://hahoelepdmdndpdbchlajecldfpjjnlb/"]), "published origin accepted");
            Assert(RecipeSaverProtocol.ValidOrigin(["chrome-extension://hahoelepdmdndpdbchlajecldfpjjnlb/", "--parent-window=0"]), "Chrome parent window accepted");
            // Each of these arrays must fail origin validation but still count as a native
            // invocation: a foreign ID, an extra path, upper-case letters, an injected
            // parent-window value, an extra URL argument, and a web origin.
            foreach (var invalid in new[] { new[]{"chrome-extension://aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa/"}, new[]{"chrome-extension://hahoelepdmdndpdbchlajecldfpjjnlb/evil"}, new[]{"chrome-extension://hahoelepdmdndpdbchlajecldfpjjnlb/".ToUpperInvariant()}, new[]{"chrome-extension://hahoelepdmdndpdbchlajecldfpjjnlb/","--parent-window=1;cmd"}, new[]{"chrome-extension://hahoelepdmdndpdbchlajecldfpjjnlb/","http://evil.test/"}, new[]{"https://evil.test/"} })
                Assert(!RecipeSaverProtocol.ValidOrigin(invalid) && RecipeSaverProtocol.IsNativeInvocation(invalid), "malformed origin or native arguments rejected " + checks.Count);
            // An empty argument list and a self-test switch must not be taken for a native
            // invocation.
            Assert(!RecipeSaverProtocol.IsNativeInvocation([]) && !RecipeSaverProtocol.IsNativeInvocation(["--self-test"]), "normal startup and existing selftests remain separate");

            int imports = 0;
            var capabilitiesRequest = JsonSerializer.SerializeToElement(new { type = "capabilities", protocol = 1 });
            // The import callback counts calls and throws, so any import attempt during a
            // capability request would fail this check. The lambda supplies the Lite installation
            // status.
            object capabilities = await RecipeSaverProtocol.DispatchAsync(capabilitiesRequest, (_, _) => { imports++; throw new InvalidOperationException(); }, token, () => "absent");
            Assert(RecipeSaverNativeTests.Ok(capabilities) && imports == 0 && JsonSerializer.SerializeToElement(capabilities).GetProperty("installed").GetBoolean(), "capability never launches UI runtime or transfer");
            var capabilityDocument = JsonSerializer.SerializeToElement(capabilities);
            Assert(capabilityDocument.GetProperty("installations").GetProperty("lite").GetString() == "absent" && capabilityDocument.GetProperty("installations").GetProperty("ai").GetString() == "present", "capability reports verified native installation statuses");
            int probes = 0;
            // `probes` proves the status delegate runs exactly once per capability request and
            // that its value is passed through as the Lite status.
            var withInstallationStatus = await RecipeSaverProtocol.DispatchAsync(capabilitiesRequest, (_, _) => { imports++; throw new InvalidOperationException(); }, token, () => { probes++; return "present"; });
            var withInstallationStatusDocument = JsonSerializer.SerializeToElement(withInstallationStatus);
            Assert(withInstallationStatusDocument.GetProperty("installations").GetProperty("lite").GetString() == "present" && probes == 1 && imports == 0, "both editions capability uses read-only installation probe without import or launch");
            var unknown = await RecipeSaverProtocol.DispatchAsync(capabilitiesRequest, (_, _) => throw new InvalidOperationException(), token, () => "unknown");
            Assert(JsonSerializer.SerializeToElement(unknown).GetProperty("installations").GetProperty("lite").GetString() == "unknown", "unknown installation evidence remains explicit in capability response");
            var liteDirectory = Path.Combine(testRoot, "fake-installation", "Caldevo");
            var liteExe = Path.Combine(liteDirectory, "Caldevo.exe");
            var liteMarker = Path.Combine(liteDirectory, ".caldevo-install");
            var liteRecord = new RecipeSaverLiteRegistration("Caldevo", "Caldevo", liteDirectory, liteExe);
            var liteIdentity = new RecipeSaverLiteExecutable("Caldevo", "Caldevo", "Caldevo.dll");
            // Wraps `ProbeLite` with a default fake world. It returns the given record for every
            // registry view. Only the executable and the marker file exist. Reading the marker
            // returns `marker`, and the executable reports `identity`. Each case below changes one
            // input to show that a single missing or wrong item gives "unknown" instead of
            // "present".
            string Probe(RecipeSaverLiteRegistration? record, Func<string, bool>? exists = null, string marker = "Caldevo Windows Setup - test-build", RecipeSaverLiteExecutable? identity = null) =>
                RecipeSaverInstalledEditions.ProbeLite(_ => record, exists ?? (file => file == liteExe || file == liteMarker), file => file == liteMarker ? marker : null, file => file == liteExe ? identity ?? liteIdentity : null);
            Assert(Probe(liteRecord) == "present", "exact known native Lite registration files marker and executable identity establish presence");
            // A null record in every view means no registration was found, which is the only case
            // here that yields "absent".
            Assert(Probe(null) == "absent", "readable empty registration views establish native absence despite reachable website or loose files");
            Assert(Probe(liteRecord with { DisplayName = "CyreMex" }) == "unknown", "AI record under Lite key remains unknown");
            Assert(Probe(liteRecord with { Publisher = "Other publisher" }) == "unknown", "unrecognized publisher remains unknown");
            Assert(Probe(liteRecord with { InstallLocation = liteDirectory + "-other" }) == "unknown", "inconsistent installation and executable paths remain unknown");
            Assert(Probe(liteRecord with { InstallLocation = "relative" }) == "unknown", "relative installation path remains unknown");
            Assert(Probe(liteRecord with { DisplayIcon = Path.Combine(testRoot, "arbitrary.exe") }) == "unknown", "arbitrary executable registration remains unknown");
            Assert(Probe(liteRecord, file => file == liteMarker) == "unknown", "stale registration without executable remains unknown");
            Assert(Probe(liteRecord, file => file == liteExe) == "unknown", "missing ownership marker remains unknown");
            Assert(Probe(liteRecord, marker: "CyreMex Windows Setup - test-build") == "unknown", "AI ownership marker cannot establish native Lite absence");
            Assert(Probe(liteRecord, marker: "Caldevo Windows Setup - ") == "unknown", "empty ownership build remains unknown");
            Assert(Probe(liteRecord, identity: liteIdentity with { ProductName = "CyreMex" }) == "unknown", "wrong executable product remains unknown");
            Assert(Probe(liteRecord, identity: liteIdentity with { CompanyName = "Other" }) == "unknown", "wrong executable company remains unknown");
            Assert(Probe(liteRecord, identity: liteIdentity with { OriginalFilename = "Other.dll" }) == "unknown", "wrong executable original filename remains unknown");
            // Only the 32-bit view has the record. Every file exists and reads as valid, so a
            // match found in either view is enough for "present".
            Assert(RecipeSaverInstalledEditions.ProbeLite(view => view == Microsoft.Win32.RegistryView.Registry32 ? liteRecord : null, _ => true, _ => "Caldevo Windows Setup - test-build", _ => liteIdentity) == "present", "known 32-bit registry-view installation is supported");
            // Every delegate throws. The result must still be "unknown", which shows that a
            // registry read failure stops the probe instead of propagating.
            Assert(RecipeSaverInstalledEditions.ProbeLite(_ => throw new UnauthorizedAccessException(), _ => throw new InvalidOperationException(), _ => throw new InvalidOperationException(), _ => throw new InvalidOperationException()) == "unknown", "unreadable registration stays unknown without app launch or profile reads");
            var customDirectory = Path.Combine(testRoot, "custom-D-install", "My Lite Kitchen");
            var customRecord = liteRecord with { InstallLocation = customDirectory, DisplayIcon = Path.Combine(customDirectory, "Caldevo.exe") };
            // The folder name contains spaces and the build text differs. Both are still accepted
            // when the registration, marker and identity agree.
            Assert(RecipeSaverInstalledEditions.ProbeLite(_ => customRecord, _ => true, _ => "Caldevo Windows Setup - custom-build", _ => liteIdentity) == "present", "genuine custom installation path accepted with complete ownership proof");
            // One view throws while the other holds a complete valid record: a positive match
            // decides the result even with the read failure.
            Assert(RecipeSaverInstalledEditions.ProbeLite(view => view == Microsoft.Win32.RegistryView.Registry64 ? throw new UnauthorizedAccessException() : liteRecord, _ => true, _ => "Caldevo Windows Setup - test-build", _ => liteIdentity) == "present", "positive ownership proof wins over unreadable other registry view");
            // Absence needs every view to be readable and empty. An empty view plus an unreadable
            // view gives "unknown".
            Assert(RecipeSaverInstalledEditions.ProbeLite(view => view == Microsoft.Win32.RegistryView.Registry64 ? throw new UnauthorizedAccessException() : (RecipeSaverLiteRegistration?)null, _ => true, _ => null, _ => null) == "unknown", "one empty and one unreadable registry view cannot establish absence");
            Assert(Probe(liteRecord with { InstallLocation = @"\\server\programs\Caldevo" }) == "unknown", "network installation metadata is not probed and remains unknown");
            // Runs the main-review checks with the same `Assert` and deadline, so their failures
            // stop this run the same way.
            await RecipeSaverMainReviewTests.Run(Assert, token);
            var request = RecipeSaverProtocol.Parse(CapturePayload(Guid.NewGuid().ToString(), "captured ingredient"));
            Assert(request.Payload.GetProperty("selectedText").GetString() == "captured ingredient", "capture payload retained");

            // A video capture carries both a source URL and a video URL for the same watch page.
            var youtube = JsonSerializer.SerializeToElement(new { type = "importRecipe", protocol = 1, requestId = Guid.NewGuid().ToString(), payload = new { sourceType = "youtube", sourceUrl = "https://www.youtube.com/watch?v=abcdefghijk", videoUrl = "https://www.youtube.com/watch?v=abcdefghijk" } });
            Assert(RecipeSaverProtocol.Parse(youtube).Payload.GetProperty("sourceType").GetString() == "youtube", "YouTube capture accepted");

            // Each object differs from a valid request in one way: an unknown message type,
            // protocol 2, a request ID that is not a UUID, an unsupported source type, a `file`
            // URL, a loopback HTTP URL, or an extra top-level property.
            object[] invalids =
            [
                new { type = "openUrl", protocol = 1, requestId = request.RequestId, payload = request.Payload },
                new { type = "importRecipe", protocol = 2, requestId = request.RequestId, payload = request.Payload },
                new { type = "importRecipe", protocol = 1, requestId = "not-a-uuid", payload = request.Payload },
                new { type = "importRecipe", protocol = 1, requestId = request.RequestId, payload = new { sourceType = "document", sourceUrl = "https://example.com/" } },
                new { type = "importRecipe", protocol = 1, requestId = request.RequestId, payload = new { sourceType = "website", sourceUrl = "file:///D:/capture.txt" } },
                new { type = "importRecipe", protocol = 1, requestId = request.RequestId, payload = new { sourceType = "website", sourceUrl = "http://127.0.0.1:3093/" } },
                new { type = "importRecipe", protocol = 1, requestId = request.RequestId, payload = request.Payload, command = "cmd.exe" }
            ];
            foreach (var invalid in invalids)
                await Rejected(() => { RecipeSaverProtocol.Parse(JsonSerializer.SerializeToElement(invalid)); return Task.CompletedTask; }, "invalid command protocol path or payload rejected " + checks.Count);

            // Length-prefixed
            using (var frame = new MemoryStream())
            {
                // The limit is 12,582,912 bytes, which is 12 × 1024 × 1024. Writing and reading
                // with the same limit checks the 4-byte prefix and the UTF-8 body end to end.
                await RecipeSaverProtocol.WriteAsync(frame, CapturePayload(request.RequestId, "captured ingredient"), RecipeSaverProtocol.MaxInput, token);
                frame.Position = 0;
                Assert(RecipeSaverProtocol.Parse(await RecipeSaverProtocol.ReadAsync(frame, RecipeSaverProtocol.MaxInput, token)).RequestId == request.RequestId, "framed UTF8 roundtrip");
            }
            // A zero length, one byte over the limit, and the largest `uint` must all be rejected
            // from the header alone. The stream holds nothing after the prefix.
            foreach (uint length in new[] { 0u, 12582913u, uint.MaxValue })
            {
                var prefix = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(prefix, length);
                await Rejected(async () => { using var invalid = new MemoryStream(prefix); await RecipeSaverProtocol.ReadAsync(invalid, RecipeSaverProtocol.MaxInput, token); }, "invalid or oversized frame rejected " + length);
            }
            // Only 2 of the 4 header bytes are present.
            await Rejected(async () => { using var invalid = new MemoryStream(new byte[] { 1, 0 }); await RecipeSaverProtocol.ReadAsync(invalid, RecipeSaverProtocol.MaxInput, token); }, "truncated frame header rejected");
            // The header declares 10 body bytes, but only one follows.
            await Rejected(async () => { using var invalid = new MemoryStream(new byte[] { 10, 0, 0, 0, (byte)'{' }); await RecipeSaverProtocol.ReadAsync(invalid, RecipeSaverProtocol.MaxInput, token); }, "truncated frame body rejected");
            // The frame is complete but its single-byte body "{" is not valid JSON.
            await Rejected(async () => { using var invalid = new MemoryStream(new byte[] { 1, 0, 0, 0, (byte)'{' }); await RecipeSaverProtocol.ReadAsync(invalid, RecipeSaverProtocol.MaxInput, token); }, "malformed JSON rejected");
            // The string alone is 1,048,576 characters, and the JSON wrapper pushes the encoded
            // frame past the 1,048,576-byte write limit.
            await Rejected(async () => { using var invalid = new MemoryStream(); await RecipeSaverProtocol.WriteAsync(invalid, new { message = new string('x', RecipeSaverProtocol.MaxOutput) }, RecipeSaverProtocol.MaxOutput, token); }, "oversized response rejected");
            var receipt = new RecipeSaverReceipt("recipe.test-1", "/framework/?importRecipeId=recipe.test-1");
            Assert(RecipeSaverProtocol.Receipt(JsonSerializer.SerializeToElement(new { ok = true, recipeId = receipt.RecipeId, frameworkEditUrl = receipt.FrameworkEditUrl })) == receipt, "exact relative framework receipt accepted");
            // The absolute URL is built by resolving the relative edit URL against the app origin,
            // which is how a review page would appear after navigation.
            Assert(RecipeSaverProtocol.ReviewDocument(new Uri(AppConfiguration.AppOrigin, receipt.FrameworkEditUrl).AbsoluteUri, receipt), "initial exact review document accepted");
            // The bare framework page with no query is also accepted for this receipt.
            Assert(RecipeSaverProtocol.ReviewDocument(new Uri(AppConfiguration.AppOrigin, "framework/").AbsoluteUri, receipt), "app history cleanup accepted only with matching draft marker");
            // Rejected: a foreign host, another recipe ID, an extra query key, an added fragment,
            // and a different app page.
            foreach (string arbitrary in new[] { "https://evil.test/framework/", new Uri(AppConfiguration.AppOrigin, "framework/?importRecipeId=other").AbsoluteUri, new Uri(AppConfiguration.AppOrigin, "framework/?command=evil").AbsoluteUri, new Uri(AppConfiguration.AppOrigin, "framework/#other").AbsoluteUri, new Uri(AppConfiguration.AppOrigin, "settings/").AbsoluteUri })
                Assert(!RecipeSaverProtocol.ReviewDocument(arbitrary, receipt), "unrelated current document rejected " + checks.Count);
            // Receipt URLs must be exactly the relative edit path. Rejected: absolute and
            // protocol-relative foreign URLs, another ID, an extra parameter, a dot-segment path,
            // a script scheme, and a local file path.
            foreach (string address in new[] { "https://evil.test/framework/?importRecipeId=recipe.test-1", "//evil.test/framework/?importRecipeId=recipe.test-1", "/framework/?importRecipeId=other", "/framework/?importRecipeId=recipe.test-1&next=https://evil.test", "/framework/../?importRecipeId=recipe.test-1", "javascript:alert(1)", @"D:\recipe.txt" })
                await Rejected(() => { RecipeSaverProtocol.Receipt(JsonSerializer.SerializeToElement(new { ok = true, recipeId = receipt.RecipeId, frameworkEditUrl = address })); return Task.CompletedTask; }, "arbitrary or changed review navigation rejected " + checks.Count);

            int starts = 0, connects = 0;
            // The connect delegate succeeds only on its third call, so the expected sequence is
            // one failed attempt, one start, then retries until the pipe answers.
            await RecipeSaverStartup.ConnectAsync(_ => Task.FromResult(++connects >= 3), () => starts++, token);
            Assert(starts == 1 && connects == 3, "startup launches own app once then waits for pipe");
            starts = 0; connects = 0;
            // The first connect succeeds, so the app must not be started.
            await RecipeSaverStartup.ConnectAsync(_ => Task.FromResult(++connects == 1), () => starts++, token);
            Assert(starts == 0 && connects == 1, "open app reused without startup");
            // The connect delegate never succeeds, and the 50 ms token must end the wait with a
            // cancellation exception.
            using (var cancelled = new CancellationTokenSource(TimeSpan.FromMilliseconds(50)))
                await Rejected(() => RecipeSaverStartup.ConnectAsync(_ => Task.FromResult(false), () => { }, cancelled.Token), "startup wait is cancellable and bounded");
            var receiptDirectory = Path.Combine(testRoot, "receipts");
            var journal = new RecipeSaverJournal(receiptDirectory);
            int posts = 0, reviews = 0;
            // The `posts` and `reviews` counters show how many network posts and review openings
            // each replay causes. The review delegate succeeds only for the exact receipt.
            Assert(RecipeSaverNativeTests.Ok(await RecipeSaverTransfer.AcceptAsync(request, journal, (_, _) => { posts++; return Task.FromResult(receipt); }, (value, _) => { reviews++; return Task.FromResult(value == receipt); }, token)) && posts == 1 && reviews == 1, "success follows actual review acceptance");
            Assert(RecipeSaverNativeTests.Ok(await RecipeSaverTransfer.AcceptAsync(request, journal, (_, _) => { posts++; return Task.FromResult(receipt); }, (value, _) => { reviews++; return Task.FromResult(value == receipt); }, token)) && posts == 1 && reviews == 2, "duplicate request reuses same draft and review");
            // A fresh journal on the same folder simulates a restart, so the receipt must come
            // from disk.
            journal = new RecipeSaverJournal(receiptDirectory);
            Assert(RecipeSaverNativeTests.Ok(await RecipeSaverTransfer.AcceptAsync(request, journal, (_, _) => { posts++; return Task.FromResult(receipt); }, (value, _) => { reviews++; return Task.FromResult(value == receipt); }, token)) && posts == 1, "restart replay loads persisted receipt without another POST");
            // The reused request ID with different selected text must be rejected, not answered
            // with the stored receipt.
            await Rejected(async () => { await RecipeSaverTransfer.AcceptAsync(RecipeSaverProtocol.Parse(CapturePayload(request.RequestId, "changed payload")), journal, (_, _) => { posts++; return Task.FromResult(receipt); }, (value, _) => { reviews++; return Task.FromResult(value == receipt); }, token); }, "same UUID changed payload rejected");
            var cancelledRequest = RecipeSaverProtocol.Parse(CapturePayload(Guid.NewGuid().ToString(), "captured ingredient"));
            // Review returns false after a post, so the result must not be ok. The draft's receipt
            // is still kept for the retry below.
            Assert(!RecipeSaverNativeTests.Ok(await RecipeSaverTransfer.AcceptAsync(cancelledRequest, journal, (_, _) => { posts++; return Task.FromResult(receipt); }, (_, _) => Task.FromResult(false), token)), "review timeout never reports success");
            var postsBeforeRetry = posts;
            Assert(RecipeSaverNativeTests.Ok(await RecipeSaverTransfer.AcceptAsync(cancelledRequest, journal, (_, _) => { posts++; return Task.FromResult(receipt); }, (value, _) => { reviews++; return Task.FromResult(value == receipt); }, token)) && posts == postsBeforeRetry, "review retry opens retained draft without duplicate POST");
            var interruptedRequest = RecipeSaverProtocol.Parse(CapturePayload(Guid.NewGuid().ToString(), "captured ingredient"));
            // `Begin` records a transfer as started with no receipt. A new journal on the same
            // folder must refuse to post again, because the first post's outcome is unknown.
            journal.Begin(interruptedRequest);
            Assert(!RecipeSaverNativeTests.Ok(await RecipeSaverTransfer.AcceptAsync(interruptedRequest, new RecipeSaverJournal(receiptDirectory), (_, _) => { posts++; return Task.FromResult(receipt); }, (value, _) => { reviews++; return Task.FromResult(value == receipt); }, token)) && posts == postsBeforeRetry, "interrupted POST is fenced across restart");
            var persisted = File.ReadAllText(Path.Combine(receiptDirectory, "recipe-saver-receipts.v1.json"));
            // The journal should hold only identifiers and receipts; the selected text and the
            // source host must not appear in it.
            Assert(!persisted.Contains("captured ingredient", StringComparison.Ordinal) && !persisted.Contains("example.com", StringComparison.Ordinal), "receipt journal contains no capture text or source URL");
            // Rejected: a user folder, the parent of the tests folder, a sibling folder that only
            // starts with the same name, a path that escapes with "..", and a relative path.
            foreach (var invalid in new[] { @"C:\Users\Test", @"D:\Caldevo Packaging\Recipe-Saver-Choice", @"D:\Caldevo Packaging\Recipe-Saver-Choice-evil\tests\" + Guid.NewGuid().ToString("N"), @"D:\Caldevo Packaging\Recipe-Saver-Choice\tests\..\escaped", "relative" })
                await Rejected(() => { RecipeSaverPaths.TestRoot(invalid); return Task.CompletedTask; }, "test folder boundary rejected " + checks.Count);
            // Passing an already resolved root must return it unchanged.
            Assert(RecipeSaverPaths.TestRoot(testRoot) == testRoot, "exact D-drive isolated test root accepted");

            // The GUID in "N" form makes the pipe name unique for each run, so it cannot collide
            // with a running app or another test.
            var pipeName = "CyreMex.RecipeSaver.Test." + Guid.NewGuid().ToString("N");
            // The server allows the current user only and a single instance; each end checks its peer below.
            using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, RecipeSaverPipe.CurrentUserOnly()))
            using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                // The server wait starts before the client connects, and both are awaited, so each
                // side is connected before peer checks run.
                var accept = server.WaitForConnectionAsync(token);
                await client.ConnectAsync(1000, token); await accept;
                Assert(RecipeSaverPipe.TrustedPeer(server, false) && RecipeSaverPipe.TrustedPeer(client, true), "isolated pipe authenticates exact executable current user and session both ways");
                // The read starts before the write so the server can take in the frame while the
                // client writes, instead of the write filling the pipe buffer first.
                var serverRead = RecipeSaverProtocol.ReadAsync(server, RecipeSaverProtocol.MaxInput, token);
                await RecipeSaverProtocol.WriteAsync(client, CapturePayload(request.RequestId, "captured ingredient"), RecipeSaverProtocol.MaxInput, token);
                Assert(RecipeSaverProtocol.Parse(await serverRead).RequestId == request.RequestId, "bounded frames work over actual isolated current-user-only pipe");
            }
            // Writes the success result with every check name. It also records the receipt query
            // produced for a sample main-review receipt, plus fixed flags.
            File.WriteAllText(Path.Combine(testRoot, "result.json"), JsonSerializer.Serialize(new { passed = true, checks = checks.Count, details = checks, mainReviewReceiptQuery = RecipeSaverMainReview.ReceiptQuery(new RecipeSaverReceipt("recipe.test-main-1", "/framework/?importRecipeId=recipe.test-main-1")), actualAppStarted = false, runtimeStarted = false, userProfilesTouched = false, registryTouched = false, realProviderRequests = false }, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception exception)
        {
            // Records the exception type and message of the first failure, next to the checks that
            // passed before it.
            File.WriteAllText(Path.Combine(testRoot, "result.json"), JsonSerializer.Serialize(new { passed = false, checks = checks.Count, details = checks, error = exception.GetType().Name + ": " + exception.Message, actualAppStarted = false, runtimeStarted = false, userProfilesTouched = false, registryTouched = false }));
            return 10;
        }
    }

    /// <summary>
    /// Builds a valid protocol-1 website import request. Callers change the ID or the text to
    /// produce a replay, a new request, or a same-ID request with a changed payload.
    /// </summary>
    internal static JsonElement CapturePayload(string id, string text = "captured ingredient") =>
        JsonSerializer.SerializeToElement(new { type = "importRecipe", protocol = 1, requestId = id, payload = new { sourceType = "website", sourceUrl = "https://example.com/recipe", selectedText = text } });

    /// <summary>
    /// Serializes any reply object and reads its `ok` member. A missing `ok` property or a
    /// non-boolean value throws, which also ends the run as a failure.
    /// </summary>
    internal static bool Ok(object result) =>
        JsonSerializer.SerializeToElement(result).GetProperty("ok").GetBoolean();
}
