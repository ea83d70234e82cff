/*
 * Portable checks of the Recipe Saver host: the framed capability exchange, the once-only import through
 * the journal, the Lite installation probe's rules and the extension origin.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace CyreMex.Windows;

internal static partial class PortableTests {
    /// <summary>
    /// Runs a capability probe through in-memory streams to check the browser's framing and a
    /// dispatch that never imports. It then imports one capture through a journal with counting
    /// delegates, probes the Lite installation with injected registry, file, marker and executable
    /// readers, and checks the extension origin. The parts share only the folder and the token.
    /// </summary>
    private static async Task RecipeSaverChecks(string folder) {
        var token = CancellationToken.None;
        // The browser's frame: a 4-byte little-endian length, then the UTF-8 JSON.
        static byte[] Frame(int length, byte[] data) => [(byte)length, (byte)(length >> 8), (byte)(length >> 16), (byte)(length >> 24), .. data];
        var probe = JsonSerializer.SerializeToUtf8Bytes(new { type = "capabilities", protocol = 1 });
        using var reply = new MemoryStream();
        using (var input = new MemoryStream(Frame(probe.Length, probe))) {
            // The import delegate throws, so any import attempt fails the check; the last delegate
            // supplies absent as Lite's installation state.
            await RecipeSaverProtocol.WriteAsync(reply, await RecipeSaverProtocol.DispatchAsync(
                await RecipeSaverProtocol.ReadAsync(input, RecipeSaverProtocol.MaxInput, token),
                (_, _) => throw new InvalidOperationException(), token, () => "absent"), RecipeSaverProtocol.MaxOutput, token);
        }
        var answer = reply.ToArray();
        var capabilities = JsonDocument.Parse(answer.AsMemory(4)).RootElement;
        // The reply header must equal the body length; the oversized case declares MaxInput + 1 in
        // its header with a much shorter body, so the limit is applied to the declared length.
        Check(answer.Take(4).SequenceEqual(Frame(answer.Length - 4, [])) &&
            capabilities.GetProperty("ok").GetBoolean() && capabilities.GetProperty("edition").GetString() == "ai" &&
            capabilities.GetProperty("installations").GetProperty("lite").GetString() == "absent" &&
            capabilities.GetProperty("installations").GetProperty("ai").GetString() == "present" &&
            Throws<InvalidDataException>(() => RecipeSaverProtocol.ReadAsync(new MemoryStream(Frame(RecipeSaverProtocol.MaxInput + 1, probe)),
                RecipeSaverProtocol.MaxInput, token).GetAwaiter().GetResult()),
            "a framed capability probe gets a framed answer without importing; a frame over the maximum is refused");

        var journal = new RecipeSaverJournal(folder);
        var request = RecipeSaverProtocol.Parse(RecipeSaverNativeTests.CapturePayload(Guid.NewGuid().ToString()));
        var receipt = new RecipeSaverReceipt("recipe.1", "/framework/?importRecipeId=recipe.1");
        var posts = 0;
        var reviewed = new List<RecipeSaverReceipt>();
        // Counts posts and records every receipt opened for review.
        Task<object> Accept(RecipeSaverRequest value) => RecipeSaverTransfer.AcceptAsync(value, journal,
            (_, _) => { posts++; return Task.FromResult(receipt); },
            (opened, _) => { reviewed.Add(opened); return Task.FromResult(true); }, token);
        // The first accept posts; the repeat finds the journal entry and reopens its receipt
        // without posting, so posts is 1 and reviewed is 2.
        var first = RecipeSaverNativeTests.Ok(await Accept(request));
        var repeat = RecipeSaverNativeTests.Ok(await Accept(request));
        // A different capture under the same request id is refused, and posts stays 1.
        Check(first && repeat && posts == 1 && reviewed.Count == 2 && reviewed.All(opened => opened == receipt) &&
            Throws<InvalidDataException>(() => Accept(RecipeSaverProtocol.Parse(RecipeSaverNativeTests.CapturePayload(
                request.RequestId, "another capture"))).GetAwaiter().GetResult()) && posts == 1,
            "an import posts once, a repeat reopens its receipt and another payload under its id is refused");

        var location = @"C:\Programs\Caldevo";
        var app = Path.Combine(location, "Caldevo.exe");
        var record = new RecipeSaverLiteRegistration("Caldevo", "Caldevo", location, app);
        var identity = new RecipeSaverLiteExecutable("Caldevo", "Caldevo", "Caldevo.dll");
        // The 64-bit view always throws UnauthorizedAccessException and the other view gives the
        // registration; the defaults make every part consistent with present.
        string Probe(RecipeSaverLiteRegistration? registration, string marker = "Caldevo Windows Setup - 1",
            RecipeSaverLiteExecutable? executable = null, Func<string, bool>? exists = null) =>
            RecipeSaverInstalledEditions.ProbeLite(
                view => view == RegistryView.Registry64 ? throw new UnauthorizedAccessException() : registration,
                exists ?? (_ => true), _ => marker, _ => executable ?? identity);
        // Present is reached even with the 64-bit view unreadable, while absent needs both views
        // to read empty without error.
        Check(Probe(record) == "present" &&
            RecipeSaverInstalledEditions.ProbeLite(_ => null, _ => true, _ => null, _ => null) == "absent",
            "Lite is present by one owned registration and absent when both views read empty");
        // Each case breaks one part: no registration beside the unreadable view, another
        // publisher, a UNC location, an icon outside the location, a missing file other than the
        // app, a marker without its number, or another original file name.
        Check(Probe(null) == "unknown" && Probe(record with { Publisher = "Other" }) == "unknown" &&
            Probe(record with { InstallLocation = @"\\server\Caldevo", DisplayIcon = Path.Combine(@"\\server\Caldevo", "Caldevo.exe") }) == "unknown" &&
            Probe(record with { DisplayIcon = @"C:\Other\Caldevo.exe" }) == "unknown" &&
            Probe(record, exists: file => file == app) == "unknown" &&
            Probe(record, "Caldevo Windows Setup - ") == "unknown" &&
            Probe(record, executable: identity with { OriginalFilename = "Other.dll" }) == "unknown",
            "Lite stays unknown with an unreadable view or any unproven part of its registration");

        // Extra arguments after the origin, such as the parent window, do not stop acceptance.
        Check(RecipeSaverProtocol.ValidOrigin(["chrome-extension://hahoelepdmdndpdbchlajecldfpjjnlb/", "--parent-window=7"]) &&
            !RecipeSaverProtocol.ValidOrigin(["chrome-extension://aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa/"]),
            "ValidOrigin accepts the extension's origin and refuses a foreign one");
    }
}
