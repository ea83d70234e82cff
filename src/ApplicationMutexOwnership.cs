/*
 * Takes a named mutex without waiting; on success the caller owns it and must release and dispose
 * it on the owning thread.
 */
namespace CyreMex.Windows;

internal static class ApplicationMutexOwnership {
    internal static bool TryAcquire(
        string name,
        out Mutex ownedMutex) {
        var mutex = new Mutex(initiallyOwned: false, name);
        bool owned;
        try {
            try {
                owned = mutex.WaitOne(0);
            } catch (AbandonedMutexException) {
                // After this exception the abandoned mutex is owned by this thread, so it counts
                // as acquired.
                owned = true;
            }
        } catch {
            mutex.Dispose();
            throw;
        }

        if (!owned) {
            mutex.Dispose();
            ownedMutex = null;
            return false;
        }

        ownedMutex = mutex;
        return true;
    }
}
