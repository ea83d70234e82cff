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
    /// <summary>
    /// Reads an envelope of exactly payload and signature, both base64. The RSA PKCS#1 v1.5
    /// SHA-256 signature over the decoded payload is verified before the payload is read; the
    /// payload must then hold exactly the record's fields with this channel's constants. Every
    /// failure, whatever its cause, surfaces as Invalid.
    /// </summary>
    internal static ContentManifest Parse(byte[] envelope, RSA key)
    {
        try
        {
            if (envelope.Length is < 1 or > MaximumEnvelope) throw Invalid();
            using var outer = JsonDocument.Parse(envelope);
            Exact(outer.RootElement, "payload", "signature");
            var payload = Convert.FromBase64String(Text(outer.RootElement, "payload"));
            if (!key.VerifyData(payload, Convert.FromBase64String(Text(outer.RootElement, "signature")), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw Invalid();
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            Exact(root, "schemaVersion", "product", "platform", "channel", "nativeVersion", "compatibilityId", "revision",
                "buildId", "releaseVersion", "builtAt", "baseBuildId", "baseManifestSha256", "files");
            var revision = root.GetProperty("revision").GetInt32();
            var buildId = Text(root, "buildId");
            var baseHash = root.GetProperty("baseManifestSha256").ValueKind == JsonValueKind.Null ? null : Text(root, "baseManifestSha256");
            // The build id follows the rule ValidateRuntime applies to the BUILD_ID it is compared
            // with, the release is a version such as 0.2.15-development, builtAt is UTC to the
            // second, and only a revision 1 baseline has no base hash.
            if (root.GetProperty("schemaVersion").GetInt32() != 1 || Text(root, "product") != "cyremex" ||
                Text(root, "platform") != "windows-runtime" || Text(root, "channel") != "development" ||
                Text(root, "nativeVersion") != AppConfiguration.NativeVersion || Text(root, "compatibilityId") != Compatibility ||
                revision < 1 || buildId.Length is < 1 or > 240 || buildId.Trim() != buildId || buildId.Any(char.IsControl) ||
                !Regex.IsMatch(Text(root, "releaseVersion"), "^[0-9]{1,9}\\.[0-9]{1,9}\\.[0-9]{1,9}(-[0-9A-Za-z.-]{1,64})?$", RegexOptions.CultureInvariant) ||
                !DateTime.TryParseExact(Text(root, "builtAt"), "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out _) ||
                (revision == 1) != (baseHash is null) || (baseHash is not null && !Hash(baseHash))) throw Invalid();
            var files = new List<ContentFile>();
            // Each file path and every folder above it hold one spelling, compared without case; a
            // repeated file, a file named like a folder or another spelling of a name is refused.
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in root.GetProperty("files").EnumerateArray())
            {
                Exact(item, "path", "bytes", "sha256");
                var file = new ContentFile(Text(item, "path"), item.GetProperty("bytes").GetInt64(), Text(item, "sha256"));
                RequirePath(file.Path);
                if (file.Bytes < 0 || !Hash(file.Sha256)) throw Invalid();
                var parts = file.Path.Split('/');
                for (var depth = 1; depth <= parts.Length; depth++)
                {
                    var name = string.Join("/", parts, 0, depth);
                    var claim = depth < parts.Length ? name + "/" : name;
                    if (names.TryGetValue(name, out var held) && (held != claim || depth == parts.Length)) throw Invalid();
                    names[name] = claim;
                }
                files.Add(file);
            }
            // .next/BUILD_ID must hold exactly the UTF-8 build id: no newline, no byte order mark.
            var identity = Encoding.UTF8.GetBytes(buildId);
            if (files.SingleOrDefault(f => f.Path == ".next/BUILD_ID") is not { } buildFile ||
                buildFile.Bytes != identity.Length || buildFile.Sha256 != Digest(identity)) throw Invalid();
            return new(revision, buildId, Text(root, "releaseVersion"), Text(root, "baseBuildId"), baseHash, files, Digest(payload), envelope);
        }
        catch (Exception cause) { throw Invalid(cause); }
    }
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
