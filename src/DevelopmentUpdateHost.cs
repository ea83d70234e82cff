/*
 * The gate that both update paths pass before any update request: the development update host
 * named by the content feed must be reachable from this PC. One direct TCP connection to the
 * feed's host and port, the way the update transport connects without a proxy, is opened and
 * closed within a short limit.
 */
using System.Net.Sockets;

namespace CyreMex.Windows;

internal static class DevelopmentUpdateHost
{
    internal static readonly TimeSpan Limit = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Returns once the host accepted a connection. The caller's cancellation leaves as
    /// OperationCanceledException; a failed lookup, a refused connection or the time limit leaves
    /// as an InvalidOperationException whose message is shown to the user.
    /// </summary>
    internal static async Task RequireAsync(CancellationToken token)
    {
        var feed = ContentUpdateStore.Feed;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(Limit);
        using var client = new TcpClient();
        try { await client.ConnectAsync(feed.Host, feed.Port, deadline.Token); }
        catch (Exception cause) when (!token.IsCancellationRequested)
        {
            throw new InvalidOperationException("The development update server " + feed.Host + " cannot be reached from this PC. Check your connection and choose Check again. Your installed app and kitchen are kept.", cause);
        }
    }
}
