/*
 * Stores one timed block of raw audio bytes with its epoch id.
 */
using System;
namespace PrivoTra
{
    using System;
    using NAudio.Wave;

    internal readonly record struct BufferedAudioChunk(
        byte[] Data,
        DateTime StartUtc,
        DateTime EndUtc,
        long EpochId)
    {
        /// <summary>
        /// Null Data gives 0 rather than throwing.
        /// </summary>
        public int Length => Data?.Length ?? 0;
    }
}
