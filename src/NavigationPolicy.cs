/*
 * Classifies addresses the shell may load or hand off: trusted app pages, outside HTTPS links, and
 * in-app photo sources.
 */
namespace CyreMex.Windows;

internal static class NavigationPolicy {
    internal static bool IsTrusted(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttp &&
        uri.Host == "127.0.0.1" && uri.Port == AppConfiguration.Port &&
        uri.UserInfo.Length == 0;

    internal static bool IsSafeExternal(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
        uri.UserInfo.Length == 0 && uri.Host.Length > 0 &&
        uri.Scheme == Uri.UriSchemeHttps && !uri.IsLoopback;

    internal static bool CanOpenPhoto(string address) =>
        address?.StartsWith("data:image/",
            StringComparison.OrdinalIgnoreCase) == true ||
        address?.StartsWith("blob:" +
            AppConfiguration.AppOrigin.GetLeftPart(UriPartial.Authority) +
            "/", StringComparison.OrdinalIgnoreCase) == true;
}
