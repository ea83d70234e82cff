/*
 * Tries to connect, starts the app once after the first failed attempt, and retries every 150 ms
 * until it connects or cancellation ends it.
 */
namespace CyreMex.Windows;

internal static class RecipeSaverStartup
{
    internal static async Task ConnectAsync(Func<CancellationToken, Task<bool>> connect, Action launchOwnApp, CancellationToken cancellation)
    {
        using var startup = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked source ends on either the caller's token or 60 seconds, and either surfaces
        // as OperationCanceledException from the check or the delay.
        startup.CancelAfter(TimeSpan.FromSeconds(60));
        var launched = false;
        while (true)
        {
            startup.Token.ThrowIfCancellationRequested();
            if (await connect(startup.Token)) return;
            if (!launched) { launched = true; launchOwnApp(); }
            await Task.Delay(150, startup.Token);
        }
    }
}
