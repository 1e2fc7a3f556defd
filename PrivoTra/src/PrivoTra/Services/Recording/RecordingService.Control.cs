/*
 * Declares two nested state holders for RecordingService: PendingSplit describes a split awaiting
 * handling, and PendingTransportBoundary records the writer, frame, UTC time and identity at a
 * transport boundary, plus state filled in later.
 */
using System;
using PrivoTra.Core;

namespace PrivoTra;

public partial class RecordingService
{
    private sealed class PendingSplit
    {
        public long Token { get; init; }
        public long SegmentId { get; init; }
        public MediaInfo? Meta { get; init; }
        public BoundarySignalTiming BoundarySignal { get; init; }
        public string WavPath { get; init; } = "";
        public string CorrelationId { get; init; } = "";
        public string ExpectedSourceAppId { get; init; } = "";
        /// <summary>
        /// Attempts is the only settable member, so a PendingSplit can be updated in place while
        /// its other values stay fixed.
        /// </summary>
        public int Attempts { get; set; }
    }

    private sealed partial record PendingTransportBoundary(
        IAudioFileWriter? Writer,
        long Frame,
        DateTime Utc,
        MediaInfo? Identity)
    {
        /// <summary>
        /// Resumed, ContinuesAudio, GuardIdentity and ResolvedCut can change after construction,
        /// and record equality compares them too, so two boundaries that are equal at creation may
        /// later differ.
        /// </summary>
        public bool Resumed { get; set; }
        public bool ContinuesAudio { get; set; }
        /// <summary>
        /// Initializers that omit Source get PauseStop.
        /// </summary>
        public CutTriggerSource Source { get; init; } = CutTriggerSource.PauseStop;
        public MediaInfo? GuardIdentity { get; set; }
        public BoundarySignalTiming Signal { get; init; }
        public bool ArbiterReserved { get; init; }
        public SpytifyBoundaryFinder.Plan? Search { get; init; }
        public SongBoundaryEvidence SongEvidence { get; init; }
        public SpytifyBoundaryFinder.Result? ResolvedCut { get; set; }
    }
}
