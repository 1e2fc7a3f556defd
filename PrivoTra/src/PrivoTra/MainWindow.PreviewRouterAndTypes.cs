/*
 * Routes recognition previews (title, artist, album, cover) that arrive as
 * ConvertingMetadataEventArgs to the owning window's recording card, its converting card, or a
 * track already saved to the library, and provides a clipboard of track metadata for copying to
 * other tracks. Handle matches each event first by correlation ID and then by normalized WAV path
 * against the binding the router keeps for each card. An event that matches nothing becomes a
 * per-card pending preview, which the TryApplyPending methods hand over once the card is unbound
 * or bound to the same recording. HandleTrackPersisted fills two lookup tables from correlation ID
 * and WAV path to saved track ID, so later previews also reach the saved list item.
 * MetadataClipboard copies a track's fields with opt-in Apply and Clear flags, validates the
 * selection and classifies cover paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using PrivoTra.Core.Data;
using PrivoTra.Core.Services;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using PrivoTra.Services;
using PrivoTra.ViewModels;
using PrivoTra.Controls;
using PrivoTra;

namespace PrivoTra
{
    public partial class MainWindow : Window
    {
     
            private sealed partial class ConvertingMetadataPreviewRouter
            {
                /// <summary>
                /// The owning window: the router reads its placeholders, track caches and resources
                /// through this reference.
                /// </summary>
                private readonly MainWindow _mw;
                // 关联 WAV 路径 / 关联 ID -> 已入库轨道 ID
                private readonly Dictionary<string, int> _correlationTrackLinks = new(StringComparer.OrdinalIgnoreCase);
                /// <summary>
                /// Keys here are trimmed correlation IDs, while the path map above uses
                /// NormalizeCorrelationPath keys. Both maps compare case-insensitively and only
                /// ever hold positive track IDs.
                /// </summary>
                private readonly Dictionary<string, int> _correlationIdTrackLinks = new(StringComparer.OrdinalIgnoreCase);

                public ConvertingMetadataPreviewRouter(MainWindow mw)
                {
                    _mw = mw;
                }

                /// <summary>
                /// Recording* and Converting* hold the WAV path and correlation ID that a card is
                /// currently bound to. When both are empty the card is unbound and adopts the next
                /// preview aimed at it.
                /// </summary>
                public string RecordingWavPath { get; set; } = "";
                public string ConvertingWavPath { get; set; } = "";
                /// <summary>
                /// Pending* hold a preview for a card that is bound to another recording or does
                /// not exist yet. The preview waits here until a TryApplyPending method accepts it.
                /// </summary>
                public string PendingRecordingWavPath { get; set; } = "";
                public string PendingConvertingWavPath { get; set; } = "";
                public string RecordingCorrelationId { get; set; } = "";
                public string ConvertingCorrelationId { get; set; } = "";
                public string PendingRecordingCorrelationId { get; set; } = "";
                public string PendingConvertingCorrelationId { get; set; } = "";
                /// <summary>
                /// Only one pending preview is kept per card. A new preview for a different path
                /// replaces it, and one for the same path is merged into it.
                /// </summary>
                public ConvertingMetadataEventArgs? PendingRecordingMetadata { get; set; }
                public ConvertingMetadataEventArgs? PendingConvertingMetadata { get; set; }

                // 新录音卡片开始时丢弃上一段的录音关联（待定预览保留给新卡片）
                public void ResetRecordingContext(bool reset)
                {
                    // A false argument leaves the bindings untouched, so callers can pass their
                    // own reset condition straight through.
                    if (!reset) return;
                    RecordingWavPath = "";
                    RecordingCorrelationId = "";
                }

                public void RegisterCorrelationTrackLink(string correlationWavPath, int trackId)
                {
                    // A link is stored only for a non-empty normalized key and a positive track
                    // ID. A later call for the same key overwrites the earlier track.
                    var key = NormalizeCorrelationPath(correlationWavPath);
                    if (key.Length > 0 && trackId > 0) _correlationTrackLinks[key] = trackId;
                }

                public void RegisterCorrelationIdTrackLink(string correlationId, int trackId)
                {
                    // Correlation IDs are only trimmed; case is ignored through the dictionary's
                    // comparer.
                    var key = (correlationId ?? string.Empty).Trim();
                    if (key.Length > 0 && trackId > 0) _correlationIdTrackLinks[key] = trackId;
                }

                public bool TryGetTrackIdByCorrelation(string correlationWavPath, out int trackId)
                {
                    // trackId is 0 whenever false is returned, including for an empty key, where
                    // the lookup is never tried.
                    trackId = 0;
                    var key = NormalizeCorrelationPath(correlationWavPath);
                    return key.Length > 0 && _correlationTrackLinks.TryGetValue(key, out trackId);
                }

                public bool TryGetTrackIdByCorrelationId(string correlationId, out int trackId)
                {
                    trackId = 0;
                    var key = (correlationId ?? string.Empty).Trim();
                    return key.Length > 0 && _correlationIdTrackLinks.TryGetValue(key, out trackId);
                }

                /// <summary>
                /// Clearing works by track ID, so every path or correlation ID that points at the
                /// track is removed, however many there are.
                /// </summary>
                public void ClearCorrelationTrackLink(int trackId) => RemoveLinks(_correlationTrackLinks, trackId);

                public void ClearCorrelationIdTrackLink(int trackId) => RemoveLinks(_correlationIdTrackLinks, trackId);

                private static void RemoveLinks(Dictionary<string, int> links, int trackId)
                {
                    // The matching keys are first copied with ToList, because removing entries
                    // from a Dictionary while enumerating it throws InvalidOperationException.
                    foreach (var key in links.Where(link => link.Value == trackId).Select(link => link.Key).ToList())
                        links.Remove(key);
                }

                // 轨道入库：记下关联 ID（及同一卡片的 WAV 路径）到轨道 ID 的映射
                public void HandleTrackPersisted(TrackPersistedEventArgs e)
                {
                    // An event without a positive track ID or a non-blank correlation ID links
                    // nothing.
                    var correlationId = (e.CorrelationId ?? string.Empty).Trim();
                    if (e.TrackId <= 0 || correlationId.Length == 0) return;

                    // The ID link is always stored. The WAV path is linked only when a card is
                    // still bound to this ID. The converting card is checked first, so if both
                    // cards share the ID only the converting path is recorded.
                    RegisterCorrelationIdTrackLink(correlationId, e.TrackId);
                    if (string.Equals(ConvertingCorrelationId, correlationId, StringComparison.OrdinalIgnoreCase))
                        RegisterCorrelationTrackLink(ConvertingWavPath, e.TrackId);
                    else if (string.Equals(RecordingCorrelationId, correlationId, StringComparison.OrdinalIgnoreCase))
                        RegisterCorrelationTrackLink(RecordingWavPath, e.TrackId);
                }

                /// <summary>
                /// The recording and converting merges share one implementation; the two names only
                /// keep their call sites apart.
                /// </summary>
                public static ConvertingMetadataEventArgs MergePendingRecordingMetadata(
                    ConvertingMetadataEventArgs? existing, ConvertingMetadataEventArgs incoming, string? corr)
                    => MergePendingMetadata(existing, incoming, corr);

                public static ConvertingMetadataEventArgs MergePendingConvertingMetadata(
                    ConvertingMetadataEventArgs? existing, ConvertingMetadataEventArgs incoming, string? corr)
                    => MergePendingMetadata(existing, incoming, corr);

                // 同一关联路径的待定预览合并：来源更强者的字段优先，空字段由另一方补齐
                private static ConvertingMetadataEventArgs MergePendingMetadata(
                    ConvertingMetadataEventArgs? existing, ConvertingMetadataEventArgs incoming, string? corr)
                {
                    // A pending preview for another path is discarded rather than merged, so
                    // fields from two recordings never mix.
                    if (existing is null || !MainWindow.CorrelationEquals(existing.CorrelationWavPath, corr))
                        existing = new ConvertingMetadataEventArgs();

                    // Ties go to incoming: existing leads only when its source rank is strictly
                    // higher. Example: existing Title 'A' from a higher-ranked source plus
                    // incoming Title '' gives Title 'A', and incoming Album 'B' with an empty
                    // existing Album gives 'B'.
                    var first = GetPreviewSourceRank(existing.Source) > GetPreviewSourceRank(incoming.Source) ? existing : incoming;
                    var second = ReferenceEquals(first, incoming) ? existing : incoming;
                    // Whitespace-only text counts as empty, and a null fallback becomes an empty
                    // string, so merged text fields are never null.
                    static string Pick(string? a, string? b) => !string.IsNullOrWhiteSpace(a) ? a : b ?? "";

                    // Target always comes from the newest event, whatever its rank.
                    // RecognitionStatus and CorrelationId also prefer the incoming values and fall
                    // back to the older ones only when those are null or blank. CorrelationWavPath
                    // takes corr unless corr is null.
                    return new ConvertingMetadataEventArgs
                    {
                        Target = incoming.Target,
                        Title = Pick(first.Title, second.Title),
                        Artist = Pick(first.Artist, second.Artist),
                        Album = Pick(first.Album, second.Album),
                        CoverArtUrl = Pick(first.CoverArtUrl, second.CoverArtUrl),
                        Source = first.Source ?? second.Source,
                        RecognitionStatus = incoming.RecognitionStatus ?? existing.RecognitionStatus,
                        CorrelationId = Pick(incoming.CorrelationId, existing.CorrelationId),
                        CorrelationWavPath = corr ?? incoming.CorrelationWavPath
                    };
                }

                public bool TryApplyPendingRecordingPreview()
                {
                    // Returns false and keeps the pending preview when there is none, when the
                    // recording card is absent, or when the card is bound to a different
                    // recording.
                    var pending = PendingRecordingMetadata;
                    var placeholder = _mw._recordingPlaceholder;
                    if (pending is null || placeholder is null ||
                        !PendingBelongsTo(pending, RecordingWavPath, RecordingCorrelationId))
                        return false;

                    // An unbound card adopts the pending preview's path and correlation ID, so
                    // later events for that recording match the card directly.
                    if (string.IsNullOrWhiteSpace(RecordingWavPath)) RecordingWavPath = NormalizeCorrelationPath(pending.CorrelationWavPath);
                    if (string.IsNullOrWhiteSpace(RecordingCorrelationId)) RecordingCorrelationId = pending.CorrelationId ?? "";
                    // Pending state is cleared before the preview is applied, so each preview is
                    // handed over once. True means the preview was consumed, even if no field
                    // changed.
                    PendingRecordingMetadata = null;
                    PendingRecordingWavPath = "";
                    PendingRecordingCorrelationId = "";
                    TryApplyPreviewToPlaceholder("Recording", placeholder, pending, RecordingWavPath, applyToConvertingCard: false);
                    return true;
                }

                public bool TryApplyPendingConvertingPreview()
                {
                    // This is the same hand-over as the recording variant, but for the converting
                    // card, whose status text is also reset to the converting label.
                    var pending = PendingConvertingMetadata;
                    var placeholder = _mw._convertingPlaceholder;
                    if (pending is null || placeholder is null ||
                        !PendingBelongsTo(pending, ConvertingWavPath, ConvertingCorrelationId))
                        return false;

                    if (string.IsNullOrWhiteSpace(ConvertingWavPath)) ConvertingWavPath = NormalizeCorrelationPath(pending.CorrelationWavPath);
                    if (string.IsNullOrWhiteSpace(ConvertingCorrelationId)) ConvertingCorrelationId = pending.CorrelationId ?? "";
                    PendingConvertingMetadata = null;
                    PendingConvertingWavPath = "";
                    PendingConvertingCorrelationId = "";
                    TryApplyPreviewToPlaceholder("Converting", placeholder, pending, ConvertingWavPath, applyToConvertingCard: true);
                    return true;
                }

                // 待定预览属于该卡片：关联 ID 或 WAV 路径一致，或卡片尚未绑定任何关联
                private static bool PendingBelongsTo(ConvertingMetadataEventArgs pending, string wavPath, string correlationId)
                {
                    if (string.IsNullOrWhiteSpace(wavPath) && string.IsNullOrWhiteSpace(correlationId))
                        return true;

                    // Only the pending ID is trimmed here. An empty card ID never matches by ID,
                    // so in that case the path comparison decides.
                    return (!string.IsNullOrWhiteSpace(correlationId) &&
                            string.Equals(correlationId, pending.CorrelationId?.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                           MainWindow.CorrelationEquals(wavPath, pending.CorrelationWavPath);
                }

                private void TryApplyPreviewToPlaceholder(
                    string label,
                    PrivoTra.ViewModels.RecordedTrackViewModel placeholder,
                    ConvertingMetadataEventArgs e,
                    string eventPath,
                    bool applyToConvertingCard)
                {
                    // UpdatePlaceholder reports whether anything changed. That result only gates
                    // the log line; the converting card's status is refreshed either way.
                    var changed = _mw.UpdatePlaceholder(placeholder, e);
                    if (applyToConvertingCard)
                        RefreshConvertingPlaceholderBaseStatus(placeholder);
                    if (changed)
                        LogService.Info($"[Preview] {label} card updated from {e.Source ?? "unknown"}: '{placeholder.Artist} - {placeholder.Title}', Path={eventPath}");
                }

                private void RefreshConvertingPlaceholderBaseStatus(PrivoTra.ViewModels.RecordedTrackViewModel placeholder)
                {
                    // The localized StatusConverting resource is used, with 'Converting' as the
                    // fallback when the lookup yields null.
                    var statusConverting = _mw.R("StatusConverting") ?? "Converting";
                    // The status is written only when the text differs, so the same value is not
                    // reassigned on every preview.
                    if (!string.IsNullOrWhiteSpace(statusConverting) &&
                        !string.Equals(placeholder.DisplayStatus, statusConverting, StringComparison.Ordinal))
                    {
                        placeholder.DisplayStatus = statusConverting;
                    }
                }

                public void Handle(ConvertingMetadataEventArgs e)
                {
                    // Routing order: a Bind for the recording card rebinds that card and stops. An
                    // event without a path only flushes pending previews. Otherwise the event goes
                    // to every card matching its ID or path; if none matches, it binds an unbound
                    // target card or becomes that card's pending preview. Finally it reaches any
                    // saved track linked to it, and pending previews are retried.
                    var previewApplied = false;
                    var eventPath = NormalizeCorrelationPath(e.CorrelationWavPath);
                    var eventCorrelationId = (e.CorrelationId ?? string.Empty).Trim();

                    // A Bind event starts a new recording on the recording card. The card takes
                    // over the event's path and ID and drops any pending recording preview; the
                    // event's own text is not applied.
                    if (e.Target == PlaceholderTarget.Recording
                        && string.Equals(e.Source, "Bind", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(eventPath)
                        && _mw._recordingPlaceholder is not null)
                    {
                        RecordingWavPath = eventPath;
                        RecordingCorrelationId = eventCorrelationId;
                        PendingRecordingMetadata = null;
                        PendingRecordingWavPath = "";
                        PendingRecordingCorrelationId = "";

                        var placeholder = _mw._recordingPlaceholder;
                        // This placeholder's rank and freeze state is zeroed together with its
                        // text and cover, so state left from the previous recording does not carry
                        // over.
                        var state = _mw.GetPreviewRankState(placeholder);
                        state.TextRank = 0;
                        state.CoverRank = 0;
                        state.FreezeText = false;
                        state.FreezeCover = false;
                        placeholder.Artist = "";
                        placeholder.Album = "";
                        placeholder.CoverArtUrl = "pack://application:,,,/Images/default_cover.jpg";
                        // The title is replaced only when the window's base title is set;
                        // otherwise the previous title stays.
                        if (!string.IsNullOrWhiteSpace(_mw._animBaseTitle))
                        {
                            placeholder.Title = _mw._animBaseTitle;
                        }
                        _mw.UpdateLastTrackLabel();
                        TryApplyPendingRecordingPreview();
                        return;
                    }

                    // Without a path the event cannot be matched to a card or a saved track, so it
                    // is dropped and only the pending previews get another chance.
                    if (string.IsNullOrWhiteSpace(eventPath))
                    {
                        TryApplyPendingRecordingPreview();
                        TryApplyPendingConvertingPreview();
                        return;
                    }

                    // Correlation ID matching comes first and updates both cards if both are bound
                    // to the same ID.
                    if (!string.IsNullOrWhiteSpace(eventCorrelationId))
                    {
                        if (_mw._recordingPlaceholder is not null &&
                            string.Equals(RecordingCorrelationId, eventCorrelationId, StringComparison.OrdinalIgnoreCase))
                        {
                            TryApplyPreviewToPlaceholder("Recording", _mw._recordingPlaceholder, e, eventPath, applyToConvertingCard: false);
                            previewApplied = true;
                        }
                        if (_mw._convertingPlaceholder is not null &&
                            string.Equals(ConvertingCorrelationId, eventCorrelationId, StringComparison.OrdinalIgnoreCase))
                        {
                            TryApplyPreviewToPlaceholder("Converting", _mw._convertingPlaceholder, e, eventPath, applyToConvertingCard: true);
                            previewApplied = true;
                        }
                    }

                    // Path matching runs regardless of the ID checks, so a card bound by both ID
                    // and path receives the same event twice.
                    if (_mw._recordingPlaceholder is not null &&
                        MainWindow.CorrelationEquals(RecordingWavPath, eventPath))
                    {
                        TryApplyPreviewToPlaceholder("Recording", _mw._recordingPlaceholder, e, eventPath, applyToConvertingCard: false);
                        previewApplied = true;
                    }

                    if (_mw._convertingPlaceholder is not null &&
                        MainWindow.CorrelationEquals(ConvertingWavPath, eventPath))
                    {
                        TryApplyPreviewToPlaceholder("Converting", _mw._convertingPlaceholder, e, eventPath, applyToConvertingCard: true);
                        previewApplied = true;
                    }

                    // Nothing matched, so e.Target picks the card; any target other than Recording
                    // is treated as Converting.
                    if (!previewApplied)
                    {
                        if (e.Target == PlaceholderTarget.Recording)
                        {
                            if (_mw._recordingPlaceholder is not null)
                            {
                                // An unbound card is bound to this event and updated directly. A
                                // bound card keeps its recording, and the event is merged into its
                                // pending preview instead. Example: with the card bound to a.wav,
                                // an event for b.wav waits as pending.
                                if (string.IsNullOrWhiteSpace(RecordingWavPath) &&
                                    string.IsNullOrWhiteSpace(RecordingCorrelationId))
                                {
                                    RecordingWavPath = eventPath;
                                    if (!string.IsNullOrWhiteSpace(eventCorrelationId))
                                        RecordingCorrelationId = eventCorrelationId;
                                    TryApplyPreviewToPlaceholder("Recording", _mw._recordingPlaceholder, e, eventPath, applyToConvertingCard: false);
                                    previewApplied = true;
                                }
                                else
                                {
                                    PendingRecordingWavPath = eventPath;
                                    PendingRecordingCorrelationId = eventCorrelationId;
                                    PendingRecordingMetadata = MergePendingRecordingMetadata(PendingRecordingMetadata, e, eventPath);
                                }
                            }
                            else
                            {
                                // With no recording card yet, the preview is held until
                                // TryApplyPendingRecordingPreview finds one.
                                PendingRecordingWavPath = eventPath;
                                PendingRecordingCorrelationId = eventCorrelationId;
                                PendingRecordingMetadata = MergePendingRecordingMetadata(PendingRecordingMetadata, e, eventPath);
                            }
                        }
                        else
                        {
                            if (_mw._convertingPlaceholder is not null)
                            {
                                if (string.IsNullOrWhiteSpace(ConvertingWavPath) &&
                                    string.IsNullOrWhiteSpace(ConvertingCorrelationId))
                                {
                                    ConvertingWavPath = eventPath;
                                    if (!string.IsNullOrWhiteSpace(eventCorrelationId))
                                        ConvertingCorrelationId = eventCorrelationId;
                                    TryApplyPreviewToPlaceholder("Converting", _mw._convertingPlaceholder, e, eventPath, applyToConvertingCard: true);
                                    previewApplied = true;
                                }
                                else
                                {
                                    PendingConvertingWavPath = eventPath;
                                    PendingConvertingCorrelationId = eventCorrelationId;
                                    PendingConvertingMetadata = MergePendingConvertingMetadata(PendingConvertingMetadata, e, eventPath);
                                }
                            }
                            else
                            {
                                PendingConvertingWavPath = eventPath;
                                PendingConvertingCorrelationId = eventCorrelationId;
                                PendingConvertingMetadata = MergePendingConvertingMetadata(PendingConvertingMetadata, e, eventPath);
                            }
                        }
                    }

                    // 按关联 ID 或 WavPath 查找已入库轨道，并将预览应用到列表项
                    if (!string.IsNullOrWhiteSpace(eventCorrelationId)
                        ? TryGetTrackIdByCorrelationId(eventCorrelationId, out var routeTrackId)
                        : TryGetTrackIdByCorrelation(eventPath, out routeTrackId))
                    {
                        // When the event carries a correlation ID, only the ID table is consulted,
                        // with no fallback to paths. The path table serves events that have no ID.
                        RecordedTrackViewModel dbTrackVm = null;
                        // The VM cache is tried first, then a linear search of the visible track
                        // list. If neither holds the track, no list item is updated.
                        if (_mw._trackVmCache.TryGetValue(routeTrackId, out var cachedVm))
                            dbTrackVm = cachedVm;
                        else
                            dbTrackVm = _mw._uiTracks.FirstOrDefault(x => x.Id == routeTrackId);
                        // The placeholders are skipped here because the card checks above already
                        // route previews to them.
                        if (dbTrackVm is not null &&
                            !ReferenceEquals(dbTrackVm, _mw._recordingPlaceholder) &&
                            !ReferenceEquals(dbTrackVm, _mw._convertingPlaceholder))
                        {
                            TryApplyPreviewToPlaceholder("DbTrack", dbTrackVm, e, eventPath, applyToConvertingCard: false);
                            // After the preview is applied, the window recomputes the saved
                            // track's status instead of setting it to the converting label.
                            dbTrackVm.DisplayStatus = _mw.ResolveDisplayStatus(dbTrackVm);
                        }
                    }

                    // Pending previews are retried on every event. A preview stored while its card
                    // was missing or bound elsewhere is therefore delivered once the card appears
                    // or becomes unbound.
                    TryApplyPendingRecordingPreview();
                    TryApplyPendingConvertingPreview();
                }
            }
            private enum ActivationButtonVisualState
            {
                Default = 0,
                Activating = 1,
                Processing = 2,
            }
            /// <summary>
            /// The numbers match the Win32 DWM window corner preference constants, so they must not
            /// be renumbered.
            /// </summary>
            private enum DwmWindowCornerPreference
            {
                Default = 0,
                DoNotRound = 1,
                Round = 2,
            }
            /// <summary>
            /// These values are implicit, starting at 0 in declaration order, so inserting a member
            /// renumbers every member after it.
            /// </summary>
            private enum LibraryRefreshReason
            {
                Startup,
                RecordingServiceRefresh,
                ImportCompleted,
                SearchFallback,
                FileNotFound,
                Cleanup,
                UserAction,
                Silence
            }

            /// <summary>
            /// Sequential layout mirrors the Win32 MINMAXINFO sent with WM_GETMINMAXINFO; field
            /// order and types must match the native struct exactly.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct MINMAXINFO
            {
                public POINT ptReserved;
                public POINT ptMaxSize;
                public POINT ptMaxPosition;
                public POINT ptMinTrackSize;
                public POINT ptMaxTrackSize;
            }

            /// <summary>
            /// This mirrors Win32 MONITORINFO. GetMonitorInfo expects cbSize to hold the struct's
            /// size (4 + 16 + 16 + 4 = 40 bytes) before the call. rcWork is the monitor area minus
            /// taskbars.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct MONITORINFO
            {
                public int cbSize;
                public RECT rcMonitor;
                public RECT rcWork;
                public uint dwFlags;
            }

            /// <summary>
            /// POINT and RECT use 32-bit ints to match the native LONG fields, so they can be
            /// embedded in the structs above.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct POINT
            {
                public int X;
                public int Y;
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct RECT
            {
                public int Left;
                public int Top;
                public int Right;
                public int Bottom;
            }
            private enum SaveButtonVisualState
            {
                Default = 0,
                Dirty = 1,
                Saving = 2,
                Saved = 3,
                Error = 4,
            }
        }
    /// <summary>
    /// Holds a snapshot of one track's tags plus per-field flags. The flags say which fields to
    /// apply and, for year, genre, track number and disc number, whether to clear the field
    /// instead.
    /// </summary>
    public class MetadataClipboard
    {
        /// <summary>
        /// Looks the key up in the running WPF application's resources; with no application, or a
        /// resource that is not a string, the fallback is returned.
        /// </summary>
        private static string R(string key, string fallback)
            => System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;

        private static string RF(string key, string fallbackFormat, params object[] args)
        {
            // A template with bad placeholders makes string.Format throw FormatException; the
            // unformatted template is then returned instead.
            try { return string.Format(R(key, fallbackFormat), args); }
            catch { return R(key, fallbackFormat); }
        }
        public string Artist { get; set; }
        public string[] Artists { get; set; } = System.Array.Empty<string>();
        public string Album { get; set; }
        public string Year { get; set; }
        public string Genre { get; set; }
        public int? TrackNumber { get; set; }
        public int? DiscNumber { get; set; }
        public string CoverArtUrl { get; set; }
        public bool ApplyArtist { get; set; }
        public bool ApplyAlbum { get; set; }
        public bool ApplyYear { get; set; }
        public bool ClearYear { get; set; }
        public bool ApplyGenre { get; set; }
        public bool ClearGenre { get; set; }
        public bool ApplyTrackNumber { get; set; }
        public bool ClearTrackNumber { get; set; }
        public bool ApplyDiscNumber { get; set; }
        public bool ClearDiscNumber { get; set; }
        public bool ApplyCover { get; set; }

        public static MetadataClipboard FromTrack(RecordedTrackViewModel track)
        {
            // A null track gives a null clipboard. Otherwise every Apply flag starts false, so
            // nothing is applied until fields are picked, and the Clear flags keep their false
            // default.
            if (track == null) return null;
            return new MetadataClipboard
            {
                Artist = track.Artist,
                Artists = track.Model.Artists,
                Album = track.Album,
                Year = track.Year,
                Genre = track.Genre,
                TrackNumber = track.TrackNumber,
                DiscNumber = track.DiscNumber,
                CoverArtUrl = track.CoverArtUrl,
                ApplyArtist = false,
                ApplyAlbum = false,
                ApplyYear = false,
                ApplyGenre = false,
                ApplyTrackNumber = false,
                ApplyDiscNumber = false,
                ApplyCover = false,
            };
        }

        public enum CoverPathType { Invalid, LocalFile, NetworkUrl, TempFile }

        public static CoverPathType DetectCoverPathType(string path)
        {
            // Blank input is Invalid; any other input is trimmed before every check below.
            if (string.IsNullOrWhiteSpace(path)) return CoverPathType.Invalid;
            path = path.Trim();

            // http and https addresses count as network URLs without any check that they resolve.
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return CoverPathType.NetworkUrl;
            }

            // Any other string must name an existing file; File.Exists resolves relative paths
            // against the current directory.
            if (!File.Exists(path))
            {
                return CoverPathType.Invalid;
            }

            // Existing files in temporary, cache or download folders are reported as TempFile,
            // separately from other local files.
            if (IsInTempDirectory(path))
            {
                return CoverPathType.TempFile;
            }

            return CoverPathType.LocalFile;
        }

        public static bool IsInTempDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Any exception, for example from illegal path characters in GetFullPath, makes the
            // method return false.
            try
            {
                var fullPath = Path.GetFullPath(path);
                var tempPath = Path.GetTempPath();
                if (fullPath.StartsWith(tempPath, StringComparison.OrdinalIgnoreCase)) return true;

                var userCache = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
                if (!string.IsNullOrEmpty(userCache) && fullPath.StartsWith(userCache, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                var userDownloads = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(userDownloads))
                {
                    var downloadsPath = Path.Combine(userDownloads, "Downloads");
                    if (fullPath.StartsWith(downloadsPath, StringComparison.OrdinalIgnoreCase)) return true;
                }

                var tempEnv = Environment.GetEnvironmentVariable("TEMP");
                if (!string.IsNullOrEmpty(tempEnv) && fullPath.StartsWith(tempEnv, StringComparison.OrdinalIgnoreCase))
                    return true;

                var tmpEnv = Environment.GetEnvironmentVariable("TMP");
                if (!string.IsNullOrEmpty(tmpEnv) && fullPath.StartsWith(tmpEnv, StringComparison.OrdinalIgnoreCase))
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        public static string GetSafeCoverDirectory()
        {
            // Covers lives under the application's base directory; CreateDirectory does nothing
            // when the folder already exists.
            var safeDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Covers");
            Directory.CreateDirectory(safeDir);
            return safeDir;
        }

        public static string CopyToSafeLocation(string sourcePath)
        {
            try
            {
                // Returns null, after logging the error, for a missing source or any failure
                // during the copy, so callers must check for null.
                if (!File.Exists(sourcePath)) return null;

                var safeDir = GetSafeCoverDirectory();
                // Names are batch_, then a 14-digit local timestamp, then the original file name.
                // Because overwrite is on, copying the same file name twice within one second
                // replaces the first copy.
                var fileName = $"batch_{DateTime.Now:yyyyMMddHHmmss}_{Path.GetFileName(sourcePath)}";
                var safePath = Path.Combine(safeDir, fileName);

                File.Copy(sourcePath, safePath, overwrite: true);
                LogService.Info($"[MetadataClipboard] Cover copied to safe location: {safePath}");
                return safePath;
            }
            catch (Exception ex)
            {
                LogService.Error($"[MetadataClipboard] Failed to copy cover to safe location: {ex.Message}", ex);
                return null;
            }
        }

        public bool HasAnyFieldSelected()
        {
            // Clear flags alone do not count; a field is selected only through its Apply flag.
            return ApplyArtist || ApplyAlbum || ApplyYear || ApplyGenre ||
                   ApplyTrackNumber || ApplyDiscNumber || ApplyCover;
        }

        public (bool IsValid, string ErrorMessage) Validate()
        {
            // Checks run in order, and the first failure's localized message is returned. Success
            // returns a null message.
            if (!HasAnyFieldSelected())
            {
                return (false, R("MetadataClipboardSelectField", "Please select at least one field to apply."));
            }

            if (ApplyArtist && string.IsNullOrWhiteSpace(Artist))
            {
                return (false, R("MetadataClipboardArtistEmpty", "Artist field is selected but empty."));
            }

            if (ApplyAlbum && string.IsNullOrWhiteSpace(Album))
            {
                return (false, R("MetadataClipboardAlbumEmpty", "Album field is selected but empty."));
            }

            // A Clear flag lets year, genre, track number and disc number be applied empty.
            // Artist, album and cover have no clear option and must hold a value.
            if (ApplyYear && !ClearYear && string.IsNullOrWhiteSpace(Year))
            {
                return (false, R("MetadataClipboardYearEmpty", "Year field is selected but empty."));
            }

            if (ApplyGenre && !ClearGenre && string.IsNullOrWhiteSpace(Genre))
            {
                return (false, R("MetadataClipboardGenreEmpty", "Genre field is selected but empty."));
            }

            if (ApplyTrackNumber && !ClearTrackNumber)
            {
                if (!TrackNumber.HasValue)
                {
                    return (false, R("MetadataClipboardTrackNumberEmpty", "TrackNumber field is selected but empty."));
                }
            }

            if (ApplyDiscNumber && !ClearDiscNumber)
            {
                if (!DiscNumber.HasValue)
                {
                    return (false, R("MetadataClipboardDiscNumberEmpty", "DiscNumber field is selected but empty."));
                }
            }

            if (ApplyCover && string.IsNullOrWhiteSpace(CoverArtUrl))
            {
                return (false, R("MetadataClipboardCoverEmpty", "Cover field is selected but empty."));
            }

            // The cover is checked twice: first for blank, then with DetectCoverPathType. A
            // missing local file therefore fails, while any http or https URL passes.
            if (ApplyCover && DetectCoverPathType(CoverArtUrl) == CoverPathType.Invalid)
            {
                return (false, RF("MetadataClipboardCoverInvalidFmt", "Cover path is invalid or file does not exist: {0}", CoverArtUrl));
            }

            return (true, null);
        }

        public override string ToString()
        {
            // Only applied fields are listed, and cleared ones appear as <clear>; Artists is never
            // included. With nothing applied the result is MetadataClipboard[].
            var parts = new List<string>();
            if (ApplyArtist) parts.Add($"Artist='{Artist}'");
            if (ApplyAlbum) parts.Add($"Album='{Album}'");
            if (ApplyYear) parts.Add(ClearYear ? "Year=<clear>" : $"Year='{Year}'");
            if (ApplyGenre) parts.Add(ClearGenre ? "Genre=<clear>" : $"Genre='{Genre}'");
            if (ApplyTrackNumber) parts.Add(ClearTrackNumber ? "TrackNumber=<clear>" : $"TrackNumber='{TrackNumber}'");
            if (ApplyDiscNumber) parts.Add(ClearDiscNumber ? "DiscNumber=<clear>" : $"DiscNumber='{DiscNumber}'");
            if (ApplyCover) parts.Add($"Cover='{CoverArtUrl}'");
            return $"MetadataClipboard[{string.Join(", ", parts)}]";
        }
    }
}
