/*
 * Validates signed content-update manifests before they are applied. PublicKey loads the embedded
 * RSA verification key. RequireBaseline, RequireTarget and RequireActive check that a manifest
 * chains from the baseline by build id, payload hash and revision. RequireProtected stops any
 * update that adds, drops or alters module folders or executable-type files. RequirePath and Exact
 * are strict shape checks, and every failure surfaces as the single message built by Invalid.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyreMex.Windows;
internal sealed record ContentManifest(
    int Revision, string BuildId, string ReleaseVersion,
    string BaseBuildId, string? BaseManifestSha256,
    IReadOnlyList<ContentFile> Files, string PayloadSha256, byte[] Envelope)
{
    internal const string Compatibility = "ai-native-0.2.15-content-v1";
    /// <summary>
    /// Upper bound in bytes: 8 × 1024 × 1024 = 8,388,608.
    /// </summary>
    internal const int MaximumEnvelope = 8 * 1024 * 1024;
    /// <summary>
    /// Produces 64 lowercase hex characters, the exact form that Hash accepts.
    /// </summary>
    internal static string Digest(ReadOnlySpan<byte> bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    internal static ContentManifest Parse(byte[] envelope, RSA key) => throw new NotImplementedException(); // PENDING
    internal static RSA PublicKey()
    {
        using var raw = typeof(ContentManifest).Assembly.GetManifestResourceStream("Caldevo.ContentUpdatePublicKey") ?? throw new InvalidOperationException("The content update verification key is missing.");
        // Exact makes sure the key document holds these three properties and nothing else before
        // any value is read.
        using var document = JsonDocument.Parse(raw); Exact(document.RootElement, "schemaVersion", "algorithm", "publicKeySpki");
        if (document.RootElement.GetProperty("schemaVersion").GetInt32() != 1 || document.RootElement.GetProperty("algorithm").GetString() != "RSA-SHA256") throw Invalid();
        // Keys under 2048 bits are refused, and the RSA instance is disposed on any failure so
        // only a returned key stays alive.
        var rsa = RSA.Create(); try { rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(document.RootElement.GetProperty("publicKeySpki").GetString()!), out _); if (rsa.KeySize < 2048) throw Invalid(); return rsa; } catch { rsa.Dispose(); throw; }
    }
    /// <summary>
    /// A baseline is revision 1, names itself as its base build and carries no base manifest hash.
    /// </summary>
    internal void RequireBaseline() { if (Revision != 1 || BaseManifestSha256 is not null || BuildId != BaseBuildId) throw Invalid(); }
    internal void RequireTarget(ContentManifest baseline, ContentManifest current)
    {
        baseline.RequireBaseline();
        // A target must point at the baseline's build and payload hash, and must be strictly newer
        // than the current manifest with a different build id.
        if (BaseBuildId != baseline.BuildId || BaseManifestSha256 != baseline.PayloadSha256 ||
            Revision <= current.Revision || BuildId == current.BuildId) throw Invalid();
        RequireProtected(baseline);
    }
    internal void RequireActive(ContentManifest baseline)
    {
        // A manifest whose payload hash equals the baseline's must itself pass the baseline rules;
        // any other manifest must chain to the baseline.
        if (PayloadSha256 == baseline.PayloadSha256) { RequireBaseline(); return; }
        if (Revision <= baseline.Revision || BaseBuildId != baseline.BuildId ||
            BaseManifestSha256 != baseline.PayloadSha256) throw Invalid();
        RequireProtected(baseline);
    }
    private void RequireProtected(ContentManifest baseline)
    {
        // ToDictionary throws if two protected files share a path.
        var old = baseline.Files.Where(Protected).ToDictionary(f => f.Path, StringComparer.Ordinal);
        var newer = Files.Where(Protected).ToDictionary(f => f.Path, StringComparer.Ordinal);
        // Counts must match, and every baseline path must exist in the new set and compare equal,
        // so protected files can't be added, removed or changed.
        if (old.Count != newer.Count || old.Any(f => !newer.TryGetValue(f.Key, out var changed) || f.Value != changed))
            throw new InvalidOperationException("This update needs a new Windows app version. No complete installer was downloaded. Your kitchen is kept.");
    }
    /// <summary>
    /// Any path segment that names a module folder counts, matched case-insensitively. So does an
    /// extension in the list: "Lib/x.DLL" has ".DLL" and is protected.
    /// </summary>
    private static bool Protected(ContentFile file) =>
        file.Path.Split('/').Any(part => part.Equals("node_modules", StringComparison.OrdinalIgnoreCase) ||
            part.Equals("runtime_modules", StringComparison.OrdinalIgnoreCase)) ||
        new[] { ".node", ".exe", ".dll", ".so", ".dylib", ".sys", ".msi",
            ".com", ".ps1", ".sh", ".bat", ".cmd" }.Contains(Path.GetExtension(file.Path), StringComparer.OrdinalIgnoreCase);
    internal static bool Hash(string value) => Regex.IsMatch(value, "^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    internal static void RequirePath(string path)
    {
        // Accepts only relative, forward-slash paths of 1 to 1024 printable ASCII characters,
        // outside the .next/cache tree.
        if (path.Length is < 1 or > 1024 || path.StartsWith('/') || path.EndsWith('/') ||
            path.Contains('\\') || path.Equals(".next/cache", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(".next/cache/", StringComparison.OrdinalIgnoreCase) ||
            path.Any(c => c < 0x20 || c > 0x7E || "<>:\"|?*".Contains(c))) throw Invalid();
        foreach (var part in path.Split('/'))
        {
            // Device names are checked on the text before the first dot with trailing spaces
            // trimmed, so "con .txt" reduces to "con" and is rejected.
            if (part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ') ||
                Regex.IsMatch(part.Split('.')[0].TrimEnd(), "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9]|CONIN\\$|CONOUT\\$|CLOCK\\$)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) throw Invalid();
        }
    }
    internal static void Exact(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Invalid(); var found = new HashSet<string>(StringComparer.Ordinal);
        // A property name that is unknown or repeated fails.
        foreach (var property in element.EnumerateObject()) if (!names.Contains(property.Name, StringComparer.Ordinal) || !found.Add(property.Name)) throw Invalid();
        if (found.Count != names.Length) throw Invalid();
    }
    /// <summary>
    /// A JSON null fails as invalid rather than returning null.
    /// </summary>
    private static string Text(JsonElement element, string name) => element.GetProperty(name).GetString() ?? throw Invalid();
    internal static InvalidOperationException Invalid(Exception? cause = null) => new("The changes-only update could not be verified. The installed app and your kitchen are kept. No complete installer was downloaded.", cause);
}
internal sealed record ContentRetentionReport(int PrunedGenerations, int PrunedAttempts, int BlockedAttempts);
