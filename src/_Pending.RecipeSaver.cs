// TEMPORARY compile placeholders: each helper replaces its own part with the real class.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Win32;
namespace CyreMex.Windows;
#pragma warning disable CS0067
internal sealed record RecipeSaverLiteRegistration(string? DisplayName, string? Publisher, string? InstallLocation, string? DisplayIcon);
internal sealed record RecipeSaverLiteExecutable(string? ProductName, string? CompanyName, string? OriginalFilename);
internal static class RecipeSaverInstalledEditions {
    internal static string LiteStatus() => throw new NotImplementedException();
    internal static string ProbeLite(Func<RegistryView, RecipeSaverLiteRegistration?> registration, Func<string, bool> exists, Func<string, string?> readMarker, Func<string, RecipeSaverLiteExecutable?> executable) => throw new NotImplementedException();
}
