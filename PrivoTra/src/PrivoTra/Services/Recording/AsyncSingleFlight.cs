using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PrivoTra
{
    /// <summary>
    /// Runs at most one task per key: callers that ask for a key whose task is still running await that same task.
    /// </summary>
    internal sealed class AsyncSingleFlight<T>
    {
        private readonly ConcurrentDictionary<string, Lazy<Task<T>>> _inFlight = new(StringComparer.Ordinal);

        public async Task<T> RunAsync(string key, Func<Task<T>> run)
        {
            // Lazy makes run start only once, even when racing callers each build a value for
            // GetOrAdd.
            var flight = _inFlight.GetOrAdd(key, _ => new Lazy<Task<T>>(run));
            try
            {
                return await flight.Value;
            }
            finally
            {
                // Removes only this flight, never a newer one added under the same key. A fault
                // reaches all waiters, and the next call retries.
                _inFlight.TryRemove(new KeyValuePair<string, Lazy<Task<T>>>(key, flight));
            }
        }
    }
}
