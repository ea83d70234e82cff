// TEMPORARY compile placeholders: each helper replaces its own part with the real class.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Win32;
namespace CyreMex.Windows;
#pragma warning disable CS0067
internal enum ContentProgressPhase { CheckCurrentFiles, CopyUnchangedFiles, DownloadChangedFiles, CheckUpdatedFiles }
internal static class DevelopmentUpdateHost { internal static Task RequireAsync(CancellationToken token) => throw new NotImplementedException(); }
