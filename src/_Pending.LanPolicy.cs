// TEMPORARY compile placeholders: each helper replaces its own part with the real class.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Win32;
namespace CyreMex.Windows;
#pragma warning disable CS0067
internal static class NativeInvitationPolicy {
    internal static bool Ready(bool visible, bool healthy, bool trusted, bool authorizing, bool closed, bool phoneOpen, bool updateOpen) => throw new NotImplementedException();
    internal static bool MayAskFirewall(bool active, bool attempted) => throw new NotImplementedException();
    internal static bool Invitation(JsonElement invitation, LanDescriptor? descriptor, long nowMs) => throw new NotImplementedException();
    internal static bool IdleRefresh(JsonElement invitation, LanDescriptor? descriptor, long nowMs) => throw new NotImplementedException();
    internal static bool Request(JsonElement request, JsonElement invitation, LanDescriptor? descriptor, long nowMs) => throw new NotImplementedException();
    internal static void ReleasePrompts(Dictionary<string, JsonElement> prompts, JsonElement value) => throw new NotImplementedException();
}
internal static class NetworkProfiles {
    internal static HashSet<string> PrivateAdapters() => throw new NotImplementedException();
    internal static string Diagnostic => throw new NotImplementedException();
}
