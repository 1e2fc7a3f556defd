/*
 * Holds one process's audio peak at a UTC moment as get-only properties fixed by the constructor.
 * A null process name is stored as an empty string, and UsedFallback is false unless passed.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace PrivoTra
{
    public sealed class AudibleSourceSnapshot
    {
        public int ProcessId { get; }
        public string ProcessName { get; }
        public float PeakValue { get; }
        public DateTime UtcTimestamp { get; }
        public bool UsedFallback { get; }

        public AudibleSourceSnapshot(int processId, string processName, float peakValue, DateTime utcTimestamp, bool usedFallback = false)
        {
            ProcessId = processId;
            ProcessName = processName ?? string.Empty;
            PeakValue = peakValue;
            UtcTimestamp = utcTimestamp;
            UsedFallback = usedFallback;
        }
    }
}
