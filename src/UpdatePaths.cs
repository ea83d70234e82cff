/*
 * Path rules shared by the installer update code: no existing reparse point anywhere from a path up
 * to its root, and attempt folders under Profile\Updates\Attempts that carry the owner marker the
 * PowerShell helper and progress scripts check before they trust or write anything there.
 */
namespace CyreMex.Windows;

internal static class UpdatePaths
{
    /// <summary>
    /// Marker file name and its exact text; the helper scripts compare the text case-sensitively
    /// with no trailing newline.
    /// </summary>
    internal const string AttemptMarker = ".cyremex-update-attempt";
    internal const string AttemptMarkerText = "CyreMex update attempt v1";

    /// <summary>
    /// ContentUpdateStore.Safe's walk from the full path up to its root (any existing reparse
    /// point throws; parts that do not exist yet are skipped), with the installer update's message.
    /// </summary>
    internal static void RequireRealAncestors(string path)
    {
        try
        {
            ContentUpdateStore.Safe(path);
        }
        catch (InvalidOperationException)
        {
            throw new InvalidOperationException("A redirected update folder was refused. Your installed app and kitchen are kept.");
        }
    }

    /// <summary>
    /// Creates a new attempt folder named by 32 lowercase hex digits and writes the owner marker
    /// with CreateNew, so an existing folder that already holds a marker is never taken over.
    /// </summary>
    internal static string CreateAttempt(AppConfiguration configuration)
    {
        string attempts = Attempts(configuration);
        RequireRealAncestors(attempts);
        Directory.CreateDirectory(attempts);
        string attempt = Path.Combine(attempts, Guid.NewGuid().ToString("N"));
        RequireRealAncestors(attempt);
        Directory.CreateDirectory(attempt);
        string marker = Path.Combine(attempt, AttemptMarker);
        RequireRealAncestors(marker);
        using (FileStream output = new(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            byte[] text = System.Text.Encoding.ASCII.GetBytes(AttemptMarkerText);
            output.Write(text, 0, text.Length);
        }
        return attempt;
    }

    /// <summary>
    /// Throws unless the folder sits directly in this profile's Attempts folder, has a 32-hex name,
    /// has no redirected ancestor and holds the marker with exactly the marker text.
    /// </summary>
    internal static void RequireOwnedAttempt(AppConfiguration configuration, string attempt)
    {
        string folder = Path.GetFullPath(attempt).TrimEnd(Path.DirectorySeparatorChar);
        string marker = Path.Combine(folder, AttemptMarker);
        RequireRealAncestors(marker);
        if (!string.Equals(Path.GetDirectoryName(folder), Attempts(configuration), StringComparison.OrdinalIgnoreCase) ||
            !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(folder), "^[a-f0-9]{32}\\z") ||
            !File.Exists(marker) || File.ReadAllText(marker) != AttemptMarkerText)
            throw new InvalidOperationException("The update attempt folder ownership could not be verified. Nothing was installed.");
    }

    private static string Attempts(AppConfiguration configuration) =>
        Path.GetFullPath(Path.Combine(configuration.ProfileDirectory, "Updates", "Attempts")).TrimEnd(Path.DirectorySeparatorChar);
}
