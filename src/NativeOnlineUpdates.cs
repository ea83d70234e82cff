/*
 * The online side of the Windows installer update check. The manifest and installers live on the
 * same update host as the changes-only content feed (ContentUpdateStore.Feed), under
 * /updates/native/v1/windows/. CheckAsync reads the online manifest first and falls back to the
 * app's local endpoint when there is no online package or the online check could not be made.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace CyreMex.Windows;

internal static class NativeOnlineUpdates
{
    /// <summary>
    /// Manifest for this native version; the host follows ContentUpdateStore.Feed.
    /// </summary>
    internal static Uri Manifest => new(ContentUpdateStore.Feed, "/updates/native/v1/windows/" + AppConfiguration.NativeVersion + "/latest.json");

    /// <summary>
    /// Only the exact address is requested: no redirects, cookies, credentials or proxy.
    /// </summary>
    internal static HttpClientHandler Handler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseDefaultCredentials = false,
        Credentials = null,
        UseProxy = false
    };

    /// <summary>
    /// The same long timeout as the local client, because whole installer downloads use it.
    /// </summary>
    internal static HttpClient Client() => new(Handler()) { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// An online package is returned marked Online. Without one (404) the local package is
    /// returned as it is. When the online check fails, the local package is returned marked
    /// OnlineCheckFailed, and with no local package the failure is thrown, so no caller reads a
    /// failed check as up to date. Cancellation by the caller always propagates.
    /// </summary>
    internal static async Task<NativeUpdatePackage?> CheckAsync(HttpClient client, Func<CancellationToken, Task<NativeUpdatePackage?>> local, CancellationToken token, bool quiet)
    {
        NativeUpdatePackage? online;
        try { online = await ReadOnlineAsync(client, token, quiet); }
        catch (Exception ex) when (!token.IsCancellationRequested &&
            ex is HttpRequestException or OperationCanceledException or InvalidOperationException or IOException or JsonException)
        {
            return await local(token) is { } fallback
                ? fallback with { OnlineCheckFailed = true }
                : throw new HttpRequestException("The Windows installer check is unavailable. Your current app and kitchen are kept.", ex);
        }
        return online ?? await local(token);
    }

    /// <summary>
    /// Quiet checks get the same four-second deadline as the quiet content check; others get the
    /// content feed's header limit for the whole small manifest. The body is capped at 64 KiB.
    /// </summary>
    private static async Task<NativeUpdatePackage?> ReadOnlineAsync(HttpClient client, CancellationToken token, bool quiet)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(quiet ? TimeSpan.FromSeconds(4) : ContentFeedReader.HeaderLimit);
        using HttpResponseMessage response = await client.GetAsync(Manifest, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException("The Windows installer check is unavailable. Your current app and kitchen are kept.");
        byte[] bytes = await NativeUpdateInstaller.ReadLimitedAsync(response, 64 * 1024, deadline.Token);
        return NativeUpdatePackage.Parse(Encoding.UTF8.GetString(bytes)) with { Online = true };
    }

    /// <summary>
    /// The installer of an online package, by its version and verified file name.
    /// </summary>
    internal static Uri Download(NativeUpdatePackage package) =>
        new(ContentUpdateStore.Feed, "/updates/native/v1/windows/" + package.NativeVersion + "/" + Uri.EscapeDataString(package.FileName));

    /// <summary>
    /// Runs the provision and then the check exactly once, whatever the provision returned.
    /// </summary>
    internal static async Task<NativeUpdatePackage?> ProvisionAndCheckAsync(Func<CancellationToken, Task<bool>> provision, Func<CancellationToken, Task<NativeUpdatePackage?>> check, CancellationToken token)
    {
        await provision(token);
        return await check(token);
    }
}
