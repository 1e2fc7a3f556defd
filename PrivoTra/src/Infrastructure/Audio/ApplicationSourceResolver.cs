using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoTra
{
    /// <summary>
    /// Finds the chosen application among the listed sources: the same process instance first,
    /// otherwise a running instance of the same executable (e.g. after the application restarted).
    /// </summary>
    internal static class ApplicationSourceResolver
    {
        /// <summary>
        /// A blank path returns null. The exact instance (id and start time) is preferred;
        /// otherwise the first source with the same path, in input order. Null if no source has
        /// that path.
        /// </summary>
        public static ApplicationAudioSource? Resolve(
            IEnumerable<ApplicationAudioSource> sources,
            string? executablePath,
            int processId,
            long startTicks)
        {
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return null;
            }

            // Paths are compared ignoring case.
            var samePath = sources
                .Where(source => string.Equals(source.ExecutablePath, executablePath, StringComparison.OrdinalIgnoreCase))
                .ToList();
            return samePath.FirstOrDefault(source => source.ProcessId == processId && source.StartTicks == startTicks)
                ?? samePath.FirstOrDefault();
        }
    }
}
