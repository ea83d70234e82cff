/*
 * Decides which requests from other websites must not reach the kitchen's private API: household
 * sync and the Recipe Saver import endpoints answer only pages of the app's own origin.
 */
namespace CyreMex.Windows;

internal static class PrivateApiPolicy {
    /// <summary>
    /// True when the address is not on the trusted app origin and its percent-decoded path is
    /// /api/household-sync or below it, /api/import/recipe-source or
    /// /api/import/recipe-timing-refresh; the query is ignored. Addresses that do not parse, such
    /// as some data: or blob: addresses, give false rather than an exception.
    /// </summary>
    internal static bool BlockExternal(string address) {
        if (NavigationPolicy.IsTrusted(address) || !Uri.TryCreate(address, UriKind.Absolute, out var uri)) {
            return false;
        }
        var path = Uri.UnescapeDataString(uri.AbsolutePath);
        return path == "/api/household-sync" || path.StartsWith("/api/household-sync/", StringComparison.Ordinal) ||
            path is "/api/import/recipe-source" or "/api/import/recipe-timing-refresh";
    }
}
