/*
 * Picks the application whose audio session is currently loudest on a render device, for Audible
 * mode source selection. TryGetTopAudibleSessionWithFallback resolves the cached device through
 * GetOrRefreshDevice and probes it up to twice with TryGetTopAudibleSessionFromDevice. If that
 * finds nothing and a specific device was asked for, it probes the default device once. The probe
 * reads and clears the last-winner fields used for hysteresis, and the outer method sets them on
 * success. Misses go through a throttled logger that shares _lastMissReason with the success path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NAudio.CoreAudioApi;

namespace PrivoTra
{
    /// <summary>
    /// Probes Windows audio sessions to determine the top audible application.
    /// Used for Audible mode source selection.
    /// </summary>
    public sealed class AudioSessionProbe : IDisposable
    {
        /// <summary>
        /// Longest a cached device is reused before GetOrRefreshDevice releases it and fetches it
        /// again, even when the requested ID has not changed.
        /// </summary>
        private static readonly TimeSpan DeviceRefreshInterval = TimeSpan.FromSeconds(3.0);
        /// <summary>
        /// Number of probe attempts made on the preferred device within one call before the
        /// default-device fallback is considered.
        /// </summary>
        private const int InTickRetryCount = 2;
        /// <summary>
        /// Largest peak lead a new leader may have over the previous winner while the previous
        /// winner is still kept, which stops the choice flipping between sources of similar
        /// loudness.
        /// </summary>
        private const float PeakHysteresisDelta = 0.015f;
        private const bool EnableCrossDeviceFallbackForDiagnostics = false;

        private readonly IAudioDeviceManager _deviceManager;
        /// <summary>
        /// Guards _device, _deviceId and _lastDeviceRefreshUtc between GetOrRefreshDevice and
        /// Dispose; the hysteresis and logging fields are not covered by it.
        /// </summary>
        private readonly object _deviceLock = new();

        private MMDevice? _device;
        private string? _deviceId;
        private DateTime _lastDeviceRefreshUtc = DateTime.MinValue;

        /// <summary>
        /// Process ID of the last returned winner, with 0 meaning none;
        /// TryGetTopAudibleSessionFromDevice reads it for hysteresis and resets it when that
        /// process turns out to be an audio host.
        /// </summary>
        private int _lastTopProcessId;
        private string? _lastTopProcessName;
        /// <summary>
        /// Last miss reason that was logged; success sets it to null so that the next miss logs at
        /// once.
        /// </summary>
        private string? _lastMissReason;
        private DateTime _lastMissLogUtc = DateTime.MinValue;
        private DateTime _lastHostExclusionLogUtc = DateTime.MinValue;

        public AudioSessionProbe(IAudioDeviceManager deviceManager)
        {
            _deviceManager = deviceManager;
        }

        /// <summary>
        /// Tries to get the top audible session for the specified device.
        /// Returns null if no audible session is found.
        /// </summary>
        /// <param name="deviceId">Device ID to probe, or null for default render device.</param>
        /// <param name="minPeak">Minimum peak threshold to consider a session as "active".</param>
        /// <param name="sessionCount">Total count of sessions enumerated (for debugging).</param>
        /// <returns>Top audible session snapshot, or null if none found.</returns>
        public AudibleSourceSnapshot? TryGetTopAudibleSession(
            string? deviceId,
            float minPeak,
            out int sessionCount)
        {
            // The fallback flag is discarded, but fallback still runs when deviceId is non-blank.
            return TryGetTopAudibleSessionWithFallback(deviceId, minPeak, out sessionCount, out _);
        }

        /// <summary>
        /// Tries to get the top audible session with fallback to default device.
        /// </summary>
        /// <param name="preferredDeviceId">Preferred device ID to probe first.</param>
        /// <param name="minPeak">Minimum peak threshold.</param>
        /// <param name="sessionCount">Total count of sessions enumerated.</param>
        /// <param name="usedFallback">True if fallback device was used.</param>
        /// <returns>Top audible session snapshot, or null if none found.</returns>
        public AudibleSourceSnapshot? TryGetTopAudibleSessionWithFallback(
            string? preferredDeviceId,
            float minPeak,
            out int sessionCount,
            out bool usedFallback)
        {
            sessionCount = 0;
            usedFallback = false;
            // A null or blank ID means the default render device, as resolved by the device
            // manager.
            var preferredDevice = GetOrRefreshDevice(preferredDeviceId);

            if (preferredDevice == null)
            {
                LogProbeMissThrottled("device_unavailable", preferredDeviceId, 0);
                return null;
            }

            AudibleSourceSnapshot? snapshot = null;
            var missReason = "no_candidate";
            int localSessionCount = 0;

            // Each attempt re-enumerates sessions, so a session that could not be read on the
            // first pass can still be picked up on the second.
            for (int tryIndex = 0; tryIndex < InTickRetryCount; tryIndex++)
            {
                snapshot = TryGetTopAudibleSessionFromDevice(
                    preferredDevice,
                    minPeak,
                    out localSessionCount,
                    out missReason,
                    usedFallback: false);
                sessionCount = localSessionCount;

                if (snapshot != null)
                {
                    _lastTopProcessId = snapshot.ProcessId;
                    _lastTopProcessName = snapshot.ProcessName;
                    _lastMissReason = null;
                    return snapshot;
                }
            }

            // Fallback applies only when a specific device was requested; with a null ID the
            // preferred device already is the default.
            if (!string.IsNullOrWhiteSpace(preferredDeviceId))
            {
                MMDevice? defaultDevice = null;
                try
                {
                    // Fetched directly rather than through GetOrRefreshDevice, so it does not
                    // replace the cached preferred device.
                    defaultDevice = _deviceManager.GetDeviceByIdOrDefault(null);
                }
                catch
                {
                    defaultDevice = null;
                }

                // Skips the fallback when the default device is the preferred one, which would
                // only repeat the failed probe.
                if (defaultDevice != null && defaultDevice.ID != preferredDevice.ID)
                {
                    usedFallback = true;

                    snapshot = TryGetTopAudibleSessionFromDevice(
                        defaultDevice,
                        minPeak,
                        out localSessionCount,
                        out _,
                        usedFallback: true);
                    sessionCount = localSessionCount;

                    if (snapshot != null)
                    {
                        _lastTopProcessId = snapshot.ProcessId;
                        _lastTopProcessName = snapshot.ProcessName;
                        _lastMissReason = null;
                        LogService.Info($"[Audible][Probe] Fallback device success. preferred='{preferredDeviceId}', fallback='{defaultDevice.ID}', process='{snapshot.ProcessName}', peak={snapshot.PeakValue:F4}");
                        return snapshot;
                    }
                }
            }

            // After a failed fallback, the reason logged is still the preferred device's last miss
            // reason, but the session count is the fallback device's.
            LogProbeMissThrottled(missReason, preferredDeviceId, localSessionCount);
            return null;
        }

        /// <summary>
        /// Probes a specific device for the top audible session.
        /// </summary>
        private AudibleSourceSnapshot? TryGetTopAudibleSessionFromDevice(
            MMDevice device,
            float minPeak,
            out int sessionCount,
            out string missReason,
            bool usedFallback = false)
        {
            // Each failure step below returns early with its own reason, so the caller's log shows
            // which stage failed.
            sessionCount = 0;
            missReason = "no_candidate";

            AudioSessionManager? sessionManager;
            try
            {
                sessionManager = device.AudioSessionManager;
            }
            catch
            {
                missReason = "session_manager_error";
                return null;
            }

            if (sessionManager == null)
            {
                missReason = "session_manager_null";
                return null;
            }

            SessionCollection? sessions;
            try
            {
                sessions = sessionManager.Sessions;
            }
            catch
            {
                missReason = "sessions_error";
                return null;
            }

            if (sessions == null)
            {
                missReason = "sessions_null";
                return null;
            }

            // Captured before enumeration and stamped on the snapshot, so it marks the start of
            // the probe.
            var now = DateTime.UtcNow;
            var candidates = new List<ProbeCandidate>();
            // Per-call cache, so several sessions owned by one process cost a single process
            // lookup.
            var processIdentityCache = new Dictionary<int, ProcessIdentity>();
            var foundAudioHostOnly = false;
            int currentProcessId = 0;

            try
            {
                // If this lookup fails the ID stays 0, and since pid 0 is already rejected below,
                // the probe's own sessions are then not excluded.
                currentProcessId = Process.GetCurrentProcess().Id;
            }
            catch (Exception)
            {
                // ignore - fallback to no exclusion
            }

            for (int i = 0; i < sessions.Count; i++)
            {
                AudioSessionControl? session = null;
                try
                {
                    session = sessions[i];
                }
                catch
                {
                    continue;
                }

                if (session == null) continue;

                // Counts every session that could be read, including quiet and excluded ones; only
                // a zero count produces the "no_sessions" reason.
                sessionCount++;

                float peak;
                try
                {
                    peak = session.AudioMeterInformation?.MasterPeakValue ?? 0f;
                }
                catch
                {
                    continue;
                }

                // The test is strict: with minPeak 0.01, a session peaking at exactly 0.01 is
                // skipped.
                if (peak <= minPeak) continue;

                // If reading the ID fails it stays 0, which the next check treats as an excluded
                // session.
                uint pid = 0;
                bool isSystemSoundsSession = false;
                try
                {
                    pid = session.GetProcessID;
                    isSystemSoundsSession = session.IsSystemSoundsSession;
                }
                catch
                {
                    // Ignore errors
                }

                // Exclude system sounds sessions and the current process
                if (isSystemSoundsSession || pid <= 0 || (int)pid == currentProcessId)
                {
                    continue;
                }

                ProcessIdentity? identity;
                if (!processIdentityCache.TryGetValue((int)pid, out identity))
                {
                    var processName = string.Empty;
                    string? processPath = null;

                    try
                    {
                        using (var proc = Process.GetProcessById((int)pid))
                        {
                            processName = proc.ProcessName ?? string.Empty;

                            try
                            {
                                processPath = proc.MainModule?.FileName;
                            }
                            catch
                            {
                                // MainModule can be inaccessible for some processes.
                            }
                        }
                    }
                    catch
                    {
                        // Process may have exited
                    }

                    identity = new ProcessIdentity
                    {
                        Name = processName,
                        Path = processPath
                    };
                    processIdentityCache[(int)pid] = identity;
                }

                // An empty name means the process could not be opened, for example because it
                // exited, so the session is dropped.
                if (string.IsNullOrWhiteSpace(identity.Name))
                {
                    continue;
                }

                if (WindowsAudioHostIdentity.IsAudioHost(identity.Name, identity.Path, Environment.SystemDirectory))
                {
                    // Despite the name, this becomes true when at least one host session was
                    // excluded, and it then sets the miss reason whenever no candidate remains.
                    foundAudioHostOnly = true;

                    // Clear stale hysteresis state so Audible recorders cannot keep
                    // rotating into this Windows host after RDP/device reset.
                    if (_lastTopProcessId == (int)pid)
                    {
                        _lastTopProcessId = 0;
                        _lastTopProcessName = null;
                    }

                    // Shares its timestamp with the message below, so the two messages together
                    // log at most once every two seconds.
                    var nowUtc = DateTime.UtcNow;
                    if (nowUtc - _lastHostExclusionLogUtc >= TimeSpan.FromSeconds(2d))
                    {
                        _lastHostExclusionLogUtc = nowUtc;
                        LogService.Info($"[Audible][Probe] Excluded Windows audio host from application-source candidates. process='{identity.Name}', pid={pid}");
                    }

                    continue;
                }

                // A process named "audiodg" whose image path could not be read is only logged
                // here, then still added as a candidate.
                if (string.Equals(identity.Name, "audiodg", StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrWhiteSpace(identity.Path))
                {
                    var nowUtc = DateTime.UtcNow;
                    if (nowUtc - _lastHostExclusionLogUtc >= TimeSpan.FromSeconds(2d))
                    {
                        _lastHostExclusionLogUtc = nowUtc;
                        LogService.Info($"[Audible][Probe] Windows audio host name observed but not excluded because its image path is unavailable. pid={pid}");
                    }
                }

                candidates.Add(new ProbeCandidate
                {
                    ProcessId = (int)pid,
                    ProcessName = identity.Name,
                    PeakValue = peak
                });
            }

            if (candidates.Count == 0)
            {
                // Reasons are chosen in order: no readable sessions, then "system_audio_host_only"
                // if any host was excluded, otherwise nothing above the threshold.
                missReason = sessionCount <= 0
                    ? "no_sessions"
                    : (foundAudioHostOnly ? "system_audio_host_only" : "no_peak_above_threshold");
                return null;
            }

            // Louder first; equal peaks are ordered by case-insensitive name, so ties resolve to
            // the same process on every call.
            var ranked = candidates
                .OrderByDescending(c => c.PeakValue)
                .ThenBy(c => c.ProcessName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var selected = ranked[0];
            missReason = "peak_best";

            if (_lastTopProcessId > 0)
            {
                var lastMatch = ranked.FirstOrDefault(c => c.ProcessId == _lastTopProcessId);
                // Example: leader at 0.30 and previous winner at 0.29 gives a gap of 0.01, which
                // is within 0.015, so the previous winner is kept; at 0.28 the gap of 0.02 hands
                // the choice to the leader.
                if (lastMatch != null && selected.PeakValue - lastMatch.PeakValue <= PeakHysteresisDelta)
                {
                    selected = lastMatch;
                    missReason = "hysteresis_keep_last";
                }
            }

            return new AudibleSourceSnapshot(selected.ProcessId, selected.ProcessName, selected.PeakValue, now, usedFallback);
        }

        private void LogProbeMissThrottled(string reason, string? deviceId, int sessionCount)
        {
            var now = DateTime.UtcNow;
            // Logs when the reason differs from the last one logged or when two seconds have
            // passed, so a steady stream of one reason appears about every two seconds.
            var shouldLog = !string.Equals(_lastMissReason, reason, StringComparison.OrdinalIgnoreCase)
                             || now - _lastMissLogUtc >= TimeSpan.FromSeconds(2.0);

            if (!shouldLog) return;

            _lastMissReason = reason;
            _lastMissLogUtc = now;

            var dev = string.IsNullOrWhiteSpace(deviceId) ? "(default)" : deviceId;
            var lastTop = string.IsNullOrWhiteSpace(_lastTopProcessName) ? "(none)" : _lastTopProcessName;

            LogService.Info($"[Audible][Probe] miss reason='{reason}', device='{dev}', sessions={sessionCount}, lastTop='{lastTop}'");
        }

        /// <summary>
        /// Gets the device to probe, refreshing cache if needed.
        /// </summary>
        private MMDevice? GetOrRefreshDevice(string? deviceId)
        {
            var now = DateTime.UtcNow;

            lock (_deviceLock)
            {
                // IDs are compared ignoring case, and null matches null, so repeated
                // default-device requests reuse the cache until the interval runs out.
                bool needsRefresh = _device == null
                                    || !string.Equals(_deviceId, deviceId, StringComparison.OrdinalIgnoreCase)
                                    || now - _lastDeviceRefreshUtc >= DeviceRefreshInterval;

                if (!needsRefresh)
                {
                    return _device;
                }

                _deviceId = deviceId;
                // Stamped before the fetch; if the fetch fails, _device stays null, so the next
                // call retries at once.
                _lastDeviceRefreshUtc = now;

                try
                {
                    // The previous device is released before a new one is fetched, so _device
                    // never holds a released instance.
                    _device?.Dispose();
                }
                catch
                {
                }

                _device = null;

                try
                {
                    _device = _deviceManager.GetDeviceByIdOrDefault(deviceId);
                }
                catch
                {
                    _device = null;
                }

                return _device;
            }
        }

        public void Dispose()
        {
            // Only the cached device is released; a later probe call would fetch a new one through
            // GetOrRefreshDevice.
            lock (_deviceLock)
            {
                try
                {
                    _device?.Dispose();
                }
                catch
                {
                }
                _device = null;
            }
        }

        /// <summary>
        /// One audible session that passed the filters, ranked by peak and then by name.
        /// </summary>
        private sealed class ProbeCandidate
        {
            public int ProcessId { get; init; }
            public string ProcessName { get; init; } = string.Empty;
            public float PeakValue { get; init; }
        }

        /// <summary>
        /// Process name and image path looked up once per pid within a probe call; Path stays null
        /// when the main module cannot be read.
        /// </summary>
        private sealed class ProcessIdentity
        {
            public string Name { get; init; } = string.Empty;
            public string? Path { get; init; }
        }
    }
}
