/*
 * Read-only probe for the other desktop edition (Lite) that the Recipe Saver capability reply
 * reports. It reads the edition's uninstall registration in both registry views and trusts it only
 * when the install folder, its executable, the install marker and the executable's version
 * identity all agree; it never starts, opens or changes anything.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace CyreMex.Windows;

/// <summary>The values of the Lite edition's uninstall registration.</summary>
internal sealed record RecipeSaverLiteRegistration(string? DisplayName, string? Publisher, string? InstallLocation, string? DisplayIcon);

/// <summary>The version resource fields of the Lite edition's executable.</summary>
internal sealed record RecipeSaverLiteExecutable(string? ProductName, string? CompanyName, string? OriginalFilename);

internal static class RecipeSaverInstalledEditions
{
    private const string Name = "Caldevo";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Name;
    private const string MarkerPrefix = Name + " Windows Setup - ";

    /// <summary>
    /// ProbeLite with the real readers: the uninstall key in the current user's hive, then the
    /// machine's, File.Exists, a marker read of at most 4096 characters and FileVersionInfo. Any
    /// failure gives "unknown".
    /// </summary>
    internal static string LiteStatus()
    {
        try
        {
            return ProbeLite(Registration, File.Exists, ReadMarker, path =>
            {
                var info = FileVersionInfo.GetVersionInfo(path);
                return new RecipeSaverLiteExecutable(info.ProductName, info.CompanyName, info.OriginalFilename);
            });
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// "present" when either registry view holds a registration that passes Owned; "absent" only
    /// when both views are read and hold none; otherwise "unknown". A reader that throws makes its
    /// view unknown without stopping the other.
    /// </summary>
    internal static string ProbeLite(Func<RegistryView, RecipeSaverLiteRegistration?> registration, Func<string, bool> exists, Func<string, string?> readMarker, Func<string, RecipeSaverLiteExecutable?> executable)
    {
        var absent = true;
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                var record = registration(view);
                if (record is null) continue;
                absent = false;
                if (Owned(record, exists, readMarker, executable)) return "present";
            }
            catch
            {
                absent = false;
            }
        }
        return absent ? "absent" : "unknown";
    }

    /// <summary>
    /// The names and publisher are exact; the install folder is a drive path (not relative, UNC or
    /// device); the icon is Caldevo.exe in that folder; the executable and the .caldevo-install
    /// marker exist; the marker names a non-empty setup build; and the executable's version
    /// resource carries the edition's product, company and original file name.
    /// </summary>
    private static bool Owned(RecipeSaverLiteRegistration record, Func<string, bool> exists, Func<string, string?> readMarker, Func<string, RecipeSaverLiteExecutable?> executable)
    {
        var folder = record.InstallLocation;
        if (record.DisplayName != Name || record.Publisher != Name
            || folder is null || !Path.IsPathFullyQualified(folder) || folder[0] is '\\' or '/')
        {
            return false;
        }
        var app = Path.Combine(folder, Name + ".exe");
        var marker = Path.Combine(folder, ".caldevo-install");
        if (!string.Equals(record.DisplayIcon, app, StringComparison.OrdinalIgnoreCase) || !exists(app) || !exists(marker))
        {
            return false;
        }
        var text = readMarker(marker);
        return text is not null
            && text.StartsWith(MarkerPrefix, StringComparison.Ordinal)
            && text.Substring(MarkerPrefix.Length).Trim().Length > 0
            && executable(app) is { ProductName: Name, CompanyName: Name, OriginalFilename: Name + ".dll" };
    }

    /// <summary>
    /// The registration in one view: the current user's key when it exists, otherwise the
    /// machine's; null when neither exists.
    /// </summary>
    private static RecipeSaverLiteRegistration? Registration(RegistryView view)
    {
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var key = root.OpenSubKey(UninstallKey);
            if (key is not null)
            {
                return new RecipeSaverLiteRegistration(
                    key.GetValue("DisplayName") as string,
                    key.GetValue("Publisher") as string,
                    key.GetValue("InstallLocation") as string,
                    key.GetValue("DisplayIcon") as string);
            }
        }
        return null;
    }

    /// <summary>The marker's text, or null when it is longer than 4096 characters.</summary>
    private static string? ReadMarker(string path)
    {
        using var reader = new StreamReader(path);
        var buffer = new char[4096];
        var count = reader.ReadBlock(buffer, 0, buffer.Length);
        return reader.Peek() < 0 ? new string(buffer, 0, count) : null;
    }
}
