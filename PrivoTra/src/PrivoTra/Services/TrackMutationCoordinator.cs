/*
 * Serializes edits per track id. Each track in use has a one-slot SemaphoreSlim and a count of
 * callers that are waiting for it or holding it. The gate is created on first entry and removed
 * from the dictionary when the last caller leaves, so the dictionary holds only tracks in use. All
 * dictionary changes happen under a lock on Gates, but waiting happens outside it.
 */
namespace PrivoTra;

/// <summary>
/// Serializes changes to one library track (file, tags, database row) across the services
/// and windows that edit it. Dispose the lease to let the next caller in.
/// </summary>
internal static class TrackMutationCoordinator
{
    private static readonly Dictionary<int, (SemaphoreSlim Gate, int Users)> Gates = new();

    public static async Task<IDisposable> EnterAsync(int trackId, CancellationToken cancellationToken = default)
    {
        SemaphoreSlim gate;
        lock (Gates)
        {
            Gates.TryGetValue(trackId, out var entry);
            gate = entry.Gate ?? new SemaphoreSlim(1, 1);
            // The count goes up before the wait, so a concurrent Leave cannot remove the gate this
            // caller is about to wait on.
            Gates[trackId] = (gate, entry.Users + 1);
        }

        try
        {
            await gate.WaitAsync(cancellationToken);
        }
        catch
        {
            // A cancelled or failed wait gives back the count but does not release the semaphore,
            // since this caller never entered it.
            Leave(trackId, gate, entered: false);
            throw;
        }
        return new Lease(trackId, gate);
    }

    private static void Leave(int trackId, SemaphoreSlim gate, bool entered)
    {
        lock (Gates)
        {
            var entry = Gates[trackId];
            if (entry.Users <= 1)
                Gates.Remove(trackId);
            else
                Gates[trackId] = (entry.Gate, entry.Users - 1);
        }
        if (entered)
            gate.Release();
    }

    private sealed class Lease(int trackId, SemaphoreSlim gate) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // The Interlocked flag makes a second Dispose a no-op, so each lease releases the
            // semaphore once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Leave(trackId, gate, entered: true);
        }
    }
}
