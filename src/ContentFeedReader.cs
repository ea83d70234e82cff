/*
 * Downloads a feed into memory under three time limits and a size cap. One linked token joins the
 * caller's token with the 300-second total limit; the header wait adds 15 seconds, and the body
 * read adds a 30-second inactivity timer that restarts after each chunk. Only caller cancellation
 * leaves as OperationCanceledException; the internal limits become TimeoutException with
 * user-facing messages, and a bad status or size raises its own error.
 */
using System.Net;

namespace CyreMex.Windows;

internal static class ContentFeedReader {
    internal static readonly TimeSpan HeaderLimit =
        TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan TotalLimit =
        TimeSpan.FromSeconds(300);
    internal static readonly TimeSpan InactivityLimit =
        TimeSpan.FromSeconds(30);

    internal static async Task<byte[]> ReadAsync(
        HttpClient client,
        Uri feed,
        int maximum,
        CancellationToken token,
        TimeProvider clock = null) {
        // The optional TimeProvider drives all the timers, so a supplied clock controls when they
        // fire.
        clock ??= TimeProvider.System;
        using var total = clock.CreateCancellationTokenSource(
            TotalLimit);
        using var operation = CancellationTokenSource
            .CreateLinkedTokenSource(token, total.Token);
        using var headers = clock.CreateCancellationTokenSource(
            HeaderLimit);
        using var headerOperation = CancellationTokenSource
            .CreateLinkedTokenSource(operation.Token, headers.Token);
        HttpResponseMessage response;
        try {
            response = await client.GetAsync(feed,
                HttpCompletionOption.ResponseHeadersRead,
                headerOperation.Token);
        } catch (OperationCanceledException) when (
            !token.IsCancellationRequested) {
            throw new TimeoutException(
                "Checking for updates timed out while waiting for the " +
                "server. Check your connection and choose Check again. " +
                "Your installed app and kitchen are kept.");
        }
        // Disarms the header timer once headers arrive so it can no longer fire.
        headers.CancelAfter(Timeout.InfiniteTimeSpan);
        using var responseScope = response;
        // A 404 gets its own message apart from other statuses; any status but 200 fails,
        // including other 2xx codes.
        if (response.StatusCode == HttpStatusCode.NotFound) {
            throw new HttpRequestException(
                "The changes-only update feed is unavailable. Your " +
                "current app and kitchen are kept.");
        }
        if (response.StatusCode != HttpStatusCode.OK) {
            throw new HttpRequestException(
                "Changes-only updates could not be checked. Your kitchen " +
                "is kept.");
        }
        // A missing Content-Length compares false, leaving the size check to the read loop.
        if (response.Content.Headers.ContentLength > maximum) {
            throw new InvalidOperationException(
                "The update information is too large.");
        }

        using var inactivity = clock.CreateCancellationTokenSource(
            InactivityLimit);
        using var readOperation = CancellationTokenSource
            .CreateLinkedTokenSource(
                operation.Token, inactivity.Token);
        try {
            Stream stream = await response.Content.ReadAsStreamAsync(
                readOperation.Token);
            using (stream) {
                using var output = new MemoryStream();
                var buffer = new byte[8192];
                int count;
                while ((count = await stream.ReadAsync(
                            buffer.AsMemory(), readOperation.Token)) > 0) {
                    readOperation.Token.ThrowIfCancellationRequested();
                    // Checked before writing: with maximum 10000, the second 8192-byte chunk makes
                    // 16384 and throws.
                    if (output.Length + count > maximum) {
                        throw new InvalidOperationException(
                            "The update information is too large.");
                    }
                    output.Write(buffer, 0, count);
                    // Restarts the 30-second window, so a slow but steady download continues until
                    // the total limit.
                    inactivity.CancelAfter(InactivityLimit);
                }
                readOperation.Token.ThrowIfCancellationRequested();
                return output.ToArray();
            }
        } catch (OperationCanceledException) when (
            !token.IsCancellationRequested) {
            // If the total timer fired, the overall limit was hit; otherwise the inactivity timer
            // stopped the read.
            throw new TimeoutException(total.IsCancellationRequested
                ? "Checking for updates took too long. Check your " +
                    "connection and choose Check again. Your installed " +
                    "app and kitchen are kept."
                : "The update information stopped arriving. Check your " +
                    "connection and choose Check again. Your installed " +
                    "app and kitchen are kept.");
        }
    }
}
