/*
 * Tracks one pending sign-in with openrouter.ai. TryBegin accepts a sign-in request only when it
 * starts on a trusted app page and carries a well-formed callback; it stores the callback's state
 * and a 15-minute deadline. IsMatchingCallback later accepts only a return to the app callback
 * carrying that state, and Cancel clears it. Permission decides WebView2 permission requests from
 * the same trust rules.
 */
using Microsoft.Web.WebView2.Core;
using System.Net;
using System.Text.RegularExpressions;

namespace CyreMex.Windows;

internal sealed class AuthorizationSession {
    /// <summary>
    /// Non-null while a sign-in is pending; Active and IsExpired both derive from it.
    /// </summary>
    private string expectedState;
    private DateTimeOffset deadline;

    internal bool Active => expectedState != null;

    internal bool IsExpired(DateTimeOffset now) =>
        Active && now >= deadline;

    internal bool TryBegin(
        string address,
        string source,
        DateTimeOffset now) {
        if (!NavigationPolicy.IsTrusted(source) ||
            !Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            uri.Host != "openrouter.ai" || !uri.IsDefaultPort ||
            uri.UserInfo.Length != 0 ||
            uri.AbsolutePath != "/auth" ||
            uri.Fragment.Length != 0) {
            return false;
        }

        var parameters = ParseQuery(uri.Query);
        // Exactly three parameters are required, so extra or duplicate ones fail; 43 base64url
        // characters is the unpadded length of a SHA-256 digest, as S256 uses.
        if (
            parameters is not { Count: 3 } ||
            !parameters.TryGetValue("callback_url", out var callback) ||
            !parameters.TryGetValue("code_challenge_method", out var method) ||
            method != "S256" ||
            !parameters.TryGetValue("code_challenge", out var challenge) ||
            !Regex.IsMatch(challenge, "^[A-Za-z0-9_-]{43}$")) {
            return false;
        }

        if (!NavigationPolicy.IsTrusted(callback) ||
            !Uri.TryCreate(callback, UriKind.Absolute, out var callbackUri) ||
            callbackUri.AbsolutePath != "/openrouter/callback" ||
            callbackUri.Fragment.Length != 0) {
            return false;
        }
        var callbackParameters = ParseQuery(callbackUri.Query);
        // The callback may carry only state, made of 32 URL-safe characters.
        if (
            callbackParameters is not { Count: 1 } ||
            !callbackParameters.TryGetValue("state", out var state) ||
            !Regex.IsMatch(state, "^[A-Za-z0-9_-]{32}$")) {
            return false;
        }

        expectedState = state;
        deadline = now.AddMinutes(15);
        return true;
    }

    internal bool IsMatchingCallback(
        string address,
        DateTimeOffset now) {
        if (!Active || IsExpired(now) ||
            !NavigationPolicy.IsTrusted(address) ||
            !Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            uri.AbsolutePath != "/openrouter/callback" ||
            uri.Fragment.Length != 0) {
            return false;
        }
        var parameters = ParseQuery(uri.Query);
        // Unlike TryBegin, extra parameters are allowed here, but state must match exactly and
        // code or error must be present; the session is left as it is.
        return parameters != null &&
            parameters.TryGetValue("state", out var state) &&
            state == expectedState &&
            (parameters.ContainsKey("code") ||
                parameters.ContainsKey("error"));
    }

    /// <summary>
    /// Accepts any public HTTPS host on the default port, not only the sign-in host.
    /// </summary>
    internal static bool IsProviderNavigation(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort &&
        uri.UserInfo.Length == 0 && !uri.IsLoopback &&
        uri.Host.Length > 0;

    internal void Cancel() {
        expectedState = null;
        deadline = default;
    }

    internal static CoreWebView2PermissionState Permission(
        string source,
        string request,
        bool healthyRuntime,
        bool authorizing,
        CoreWebView2PermissionKind kind) {
        var allowed = !authorizing && healthyRuntime &&
            NavigationPolicy.IsTrusted(source) &&
            NavigationPolicy.IsTrusted(request);
        // Camera is granted outright only from trusted pages while the runtime is healthy and no
        // sign-in is running; other kinds then get Default, letting WebView2 decide, and anything
        // else is denied. Example: a camera request during sign-in gives Deny.
        return kind == CoreWebView2PermissionKind.Camera && allowed
            ? CoreWebView2PermissionState.Allow
            : allowed
                ? CoreWebView2PermissionState.Default
                : CoreWebView2PermissionState.Deny;
    }

    private static Dictionary<string, string> ParseQuery(string text) {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Returns null when an entry lacks '=' or a decoded name repeats, as in ?state=a&state=b;
        // an empty query gives an empty dictionary.
        foreach (var entry in text.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            var pair = entry.Split('=', 2);
            if (pair.Length != 2 ||
                !result.TryAdd(
                    WebUtility.UrlDecode(pair[0]),
                    WebUtility.UrlDecode(pair[1]))) {
                return null;
            }
        }
        return result;
    }
}
