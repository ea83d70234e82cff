/*
 * The single background update check the page may ask for. Each check is an Operation tied to the
 * document generation it started in, with its own cancellation linked to the window's lifetime.
 * A page navigation, a new check for another generation, Cancel and Dispose end the running one.
 */
namespace CyreMex.Windows;

/// <summary>
/// Used from the UI thread only. Complete disposes an operation's token source, so every Begin
/// must be paired with one Complete.
/// </summary>
internal sealed class NativeQuietUpdateRequests : IDisposable
{
    internal sealed class Operation
    {
        internal Operation(long generation, CancellationTokenSource cancellation)
        {
            Generation = generation;
            Cancellation = cancellation;
        }
        internal long Generation { get; }
        internal CancellationTokenSource Cancellation { get; }
    }

    private Operation? current;
    private bool disposed;

    /// <summary>
    /// Null after disposal or while an uncancelled operation for the same generation runs.
    /// Otherwise any older operation is cancelled and a new one, linked to lifetime, becomes
    /// current.
    /// </summary>
    internal Operation? Begin(long generation, CancellationToken lifetime)
    {
        if (disposed || current is { } running && running.Generation == generation && !running.Cancellation.IsCancellationRequested) return null;
        current?.Cancellation.Cancel();
        return current = new Operation(generation, CancellationTokenSource.CreateLinkedTokenSource(lifetime));
    }

    /// <summary>
    /// True only for the current, uncancelled operation of the given generation.
    /// </summary>
    internal bool Current(Operation operation, long generation) =>
        !disposed && ReferenceEquals(current, operation) && operation.Generation == generation && !operation.Cancellation.IsCancellationRequested;

    /// <summary>
    /// A navigation that changed the page cancels the running operation; one that did not leaves
    /// it current.
    /// </summary>
    internal void Navigation(bool changed)
    {
        if (changed) Cancel();
    }

    /// <summary>
    /// Clears the current slot only when it holds this operation, so a stale completion never
    /// ends a newer check; the operation's token source is disposed either way.
    /// </summary>
    internal void Complete(Operation operation)
    {
        if (ReferenceEquals(current, operation)) current = null;
        operation.Cancellation.Dispose();
    }

    internal void Cancel()
    {
        current?.Cancellation.Cancel();
        current = null;
    }

    public void Dispose()
    {
        disposed = true;
        Cancel();
    }
}
