/*
 * One Windows installer package as a manifest describes it: native version, web build, installer
 * file name, SHA-256 and size. Parse accepts only values that the PowerShell install helper would
 * also accept, VerifyAsync checks a file on disk against the package, and NewerThan applies the
 * helper's rule for what counts as newer than the installed app.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyreMex.Windows;

/// <summary>
/// The constructor takes values as given, so copies made with <c>with</c> are not re-checked; only
/// Parse validates. Online marks a package read from the online manifest, and OnlineCheckFailed a
/// local package returned because the online check could not be made.
/// </summary>
internal sealed record NativeUpdatePackage(string NativeVersion, string BuildId, string FileName, string Sha256, long Bytes)
{
    /// <summary>
    /// The helper's patterns, anchored with \z so a trailing newline is refused too. The stamp
    /// group is the 14-digit build time that NewerThan compares.
    /// </summary>
    private static readonly Regex VersionPattern = new("^[0-9]{1,5}\\.[0-9]{1,5}\\.[0-9]{1,5}\\z");
    private static readonly Regex BuildPattern = new("^0\\.2\\.0-ai-preview-([0-9]{14})-[a-f0-9]{8}\\z");
    private static readonly Regex InstallerPattern = new("^CyreMex-[A-Za-z0-9._-]{1,180}\\.exe\\z");
    private static readonly Regex HashPattern = new("^[A-Fa-f0-9]{64}\\z");
    /// <summary>
    /// The fixed ceiling NativeUpdateInstaller.CopyAsync enforces on any installer transfer.
    /// </summary>
    internal const long MaximumBytes = 805306368L;

    internal bool Online { get; init; }
    internal bool OnlineCheckFailed { get; init; }

    /// <summary>
    /// Reads the top-level nativeVersion and buildId and the downloads.windows entry, whose own
    /// version and build must repeat them. The hash is kept in uppercase, the form the helper and
    /// NativeAutomaticRelease compare it in. Any missing, mistyped or refused value throws
    /// InvalidOperationException.
    /// </summary>
    internal static NativeUpdatePackage Parse(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            JsonElement windows = root.GetProperty("downloads").GetProperty("windows");
            string version = root.GetProperty("nativeVersion").GetString() ?? "";
            string build = root.GetProperty("buildId").GetString() ?? "";
            string file = windows.GetProperty("fileName").GetString() ?? "";
            string hash = windows.GetProperty("sha256").GetString() ?? "";
            long bytes = windows.GetProperty("bytes").GetInt64();
            if (!VersionPattern.IsMatch(version) || !BuildPattern.IsMatch(build) || !InstallerPattern.IsMatch(file) || !HashPattern.IsMatch(hash) ||
                bytes is < 1 or > MaximumBytes ||
                windows.GetProperty("nativeVersion").GetString() != version || windows.GetProperty("buildId").GetString() != build)
                throw new InvalidOperationException("The Windows update information could not be verified. Your installed app and kitchen are kept.");
            return new(version, build, file, hash.ToUpperInvariant(), bytes);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or FormatException)
        {
            throw new InvalidOperationException("The Windows update information could not be read. Your installed app and kitchen are kept.", ex);
        }
    }

    /// <summary>
    /// Holds the file open for reading while it checks the exact length, the SHA-256 and the
    /// setup's version resource (product, description, file and product version), the identity the
    /// helper checks again before it runs the installer.
    /// </summary>
    internal async Task VerifyAsync(string path, CancellationToken cancellationToken)
    {
        UpdatePaths.RequireRealAncestors(path);
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, true);
        if (stream.Length != Bytes || !Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).Equals(Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The Windows update file failed its integrity check. Check for updates again.");
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        if (info.ProductName != "CyreMex" || info.FileDescription != "CyreMex Windows Setup" || info.FileVersion != NativeVersion || info.ProductVersion != NativeVersion)
            throw new InvalidOperationException("The Windows update file is not the expected CyreMex Setup. Check for updates again.");
    }

    /// <summary>
    /// A higher native version is newer. An equal version is newer only when both builds carry a
    /// build stamp and this one sorts ordinally after the current one; anything unreadable is not
    /// newer.
    /// </summary>
    internal bool NewerThan(string currentVersion, string currentBuild)
    {
        if (!Version.TryParse(NativeVersion, out Version? available) || !Version.TryParse(currentVersion, out Version? current)) return false;
        if (available != current) return available > current;
        Match next = BuildPattern.Match(BuildId), installed = BuildPattern.Match(currentBuild);
        return next.Success && installed.Success && string.CompareOrdinal(next.Groups[1].Value, installed.Groups[1].Value) > 0;
    }

    /// <summary>
    /// Throws unless the package is newer than the running native version and the installed web
    /// build.
    /// </summary>
    internal void RequireNewer(AppConfiguration configuration)
    {
        if (!NewerThan(AppConfiguration.NativeVersion, configuration.ValidateRuntime()))
            throw new InvalidOperationException("This Windows update is not newer than the installed app. Check for updates again.");
    }
}
