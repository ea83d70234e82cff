/*
 * Portable checks of the Recipe Saver host: the capability reply, the once-only import through
 * the journal, the Lite installation probe's rules and the extension origin.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace CyreMex.Windows;

internal static partial class PortableTests {
    private static async Task RecipeSaverChecks(string folder) {
        var token = CancellationToken.None;
        var capabilities = JsonSerializer.SerializeToElement(await RecipeSaverProtocol.DispatchAsync(
            JsonSerializer.SerializeToElement(new { type = "capabilities", protocol = 1 }),
            (_, _) => throw new InvalidOperationException(), token, () => "absent"));
        Check(capabilities.GetProperty("ok").GetBoolean() && capabilities.GetProperty("edition").GetString() == "ai" &&
            capabilities.GetProperty("installations").GetProperty("lite").GetString() == "absent" &&
            capabilities.GetProperty("installations").GetProperty("ai").GetString() == "present",
            "a capability probe answers with the edition and installations without importing");

        var journal = new RecipeSaverJournal(folder);
        var request = RecipeSaverProtocol.Parse(RecipeSaverNativeTests.CapturePayload(Guid.NewGuid().ToString()));
        var receipt = new RecipeSaverReceipt("recipe.1", "/framework/?importRecipeId=recipe.1");
        var posts = 0;
        var reviewed = new List<RecipeSaverReceipt>();
        Task<object> Accept(RecipeSaverRequest value) => RecipeSaverTransfer.AcceptAsync(value, journal,
            (_, _) => { posts++; return Task.FromResult(receipt); },
            (opened, _) => { reviewed.Add(opened); return Task.FromResult(true); }, token);
        var first = RecipeSaverNativeTests.Ok(await Accept(request));
        var repeat = RecipeSaverNativeTests.Ok(await Accept(request));
        Check(first && repeat && posts == 1 && reviewed.Count == 2 && reviewed.All(opened => opened == receipt) &&
            Throws<InvalidDataException>(() => Accept(RecipeSaverProtocol.Parse(RecipeSaverNativeTests.CapturePayload(
                request.RequestId, "another capture"))).GetAwaiter().GetResult()) && posts == 1,
            "an import posts once, a repeat reopens its receipt and another payload under its id is refused");

        var location = @"C:\Programs\Caldevo";
        var app = Path.Combine(location, "Caldevo.exe");
        var record = new RecipeSaverLiteRegistration("Caldevo", "Caldevo", location, app);
        var identity = new RecipeSaverLiteExecutable("Caldevo", "Caldevo", "Caldevo.dll");
        string Probe(RecipeSaverLiteRegistration? registration, string marker = "Caldevo Windows Setup - 1",
            RecipeSaverLiteExecutable? executable = null, Func<string, bool>? exists = null) =>
            RecipeSaverInstalledEditions.ProbeLite(
                view => view == RegistryView.Registry64 ? throw new UnauthorizedAccessException() : registration,
                exists ?? (_ => true), _ => marker, _ => executable ?? identity);
        Check(Probe(record) == "present" &&
            RecipeSaverInstalledEditions.ProbeLite(_ => null, _ => true, _ => null, _ => null) == "absent",
            "Lite is present by one owned registration and absent when both views read empty");
        Check(Probe(null) == "unknown" && Probe(record with { Publisher = "Other" }) == "unknown" &&
            Probe(record with { InstallLocation = @"\\server\Caldevo", DisplayIcon = Path.Combine(@"\\server\Caldevo", "Caldevo.exe") }) == "unknown" &&
            Probe(record with { DisplayIcon = @"C:\Other\Caldevo.exe" }) == "unknown" &&
            Probe(record, exists: file => file == app) == "unknown" &&
            Probe(record, "Caldevo Windows Setup - ") == "unknown" &&
            Probe(record, executable: identity with { OriginalFilename = "Other.dll" }) == "unknown",
            "Lite stays unknown with an unreadable view or any unproven part of its registration");

        Check(RecipeSaverProtocol.ValidOrigin(["chrome-extension://hahoelepdmdndpdbchlajecldfpjjnlb/", "--parent-window=7"]) &&
            !RecipeSaverProtocol.ValidOrigin(["chrome-extension://aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa/"]),
            "ValidOrigin accepts the extension's origin and refuses a foreign one");
    }
}
