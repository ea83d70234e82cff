/*
 * The fixed D-drive layout: the program in D:\CyreMex\Program, its kitchen profile in
 * D:\CyreMex\Data and every temporary file in D:\CyreMex\Temp. Paths are compared as plain
 * strings (letter case ignored, '/' read as '\', one trailing separator allowed), so the rules
 * read the same on any machine.
 */
using System.Diagnostics;

namespace CyreMex.Windows;

/// <summary>
/// Selects the D-drive installation only for its exact program folder, and fails closed for any
/// other folder under D:\CyreMex.
/// </summary>
internal static class DDriveInstallation
{
    private const string Root = @"D:\CyreMex";
    private const string ProgramDirectory = Root + @"\Program";
    private const string DataDirectory = Root + @"\Data";
    private const string TemporaryDirectory = Root + @"\Temp";

    internal static bool IsProgramDirectory(string path) => Same(path, ProgramDirectory);

    /// <summary>
    /// The D-drive configuration for its program folder, null for a folder outside D:\CyreMex,
    /// and an InvalidOperationException for D:\CyreMex itself or any other folder below it.
    /// </summary>
    internal static AppConfiguration? Resolve(string baseDirectory)
    {
        if (IsProgramDirectory(baseDirectory)) return new(ProgramDirectory, DataDirectory);
        if (Same(baseDirectory, Root) || Normal(baseDirectory).StartsWith(Root + @"\", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("CyreMex on drive D must run from " + ProgramDirectory + ". Install it there again.");
        return null;
    }

    /// <summary>
    /// Throws unless the configuration is the D-drive program with its own D-drive profile, so
    /// the D launcher never opens another kitchen profile.
    /// </summary>
    internal static void Require(AppConfiguration configuration)
    {
        if (!IsProgramDirectory(configuration.BaseDirectory) || !Same(configuration.ProfileDirectory, DataDirectory))
            throw new InvalidOperationException("CyreMex on drive D keeps its kitchen in " + DataDirectory + " only.");
    }

    /// <summary>Points a child process's temporary folders at D:\CyreMex\Temp.</summary>
    internal static void ConfigureChild(ProcessStartInfo start) =>
        SetTemporaryPaths((name, path) => start.Environment[name] = path);

    /// <summary>
    /// Calls set for TEMP, TMP, TMPDIR and DOTNET_BUNDLE_EXTRACT_BASE_DIR with D:\CyreMex\Temp.
    /// </summary>
    internal static void SetTemporaryPaths(Action<string, string> set)
    {
        foreach (var name in new[] { "TEMP", "TMP", "TMPDIR", "DOTNET_BUNDLE_EXTRACT_BASE_DIR" })
            set(name, TemporaryDirectory);
    }

    /// <summary>
    /// Throws unless this process is D:\CyreMex\Program\CyreMex.exe itself, reached through no
    /// junction or link on its path, so an elevated request acts only for the D-drive launcher.
    /// </summary>
    internal static void RequireLauncher()
    {
        var launcher = Environment.ProcessPath;
        if (launcher is null || !Path.GetFullPath(launcher).Equals(ProgramDirectory + @"\CyreMex.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Only CyreMex in " + ProgramDirectory + " can change this setting.");
        try
        {
            ContentUpdateStore.Safe(launcher);
        }
        catch (InvalidOperationException)
        {
            throw new InvalidOperationException("CyreMex's program folder on drive D is redirected.");
        }
    }

    private static string Normal(string path)
    {
        var value = path.Replace('/', '\\');
        return value.EndsWith(@"\", StringComparison.Ordinal) ? value.Substring(0, value.Length - 1) : value;
    }

    private static bool Same(string path, string expected) =>
        Normal(path).Equals(expected, StringComparison.OrdinalIgnoreCase);
}
