/*
 * Builds the list of applications that currently own an audio session on any active render
 * endpoint, and later checks whether a chosen process instance is still running. List walks every
 * active render device and its sessions, skips the system-sounds session, expired sessions and
 * this process, and turns each remaining process id into an ApplicationAudioSource through
 * TryCreate, keeping one entry per executable path. StartTicksOf gives the UTC start time that,
 * together with the process id and the path, marks one program instance. IsCurrent and TryCreate
 * both rely on it, so a reused process id with a different start time does not count as the chosen
 * program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace PrivoTra
{
    /// <summary>
    /// Lists the applications that have an audio session on an active render device.
    /// </summary>
    internal static class ApplicationAudioSources
    {
        public static IReadOnlyList<ApplicationAudioSource> List()
        {
            // One entry per executable; an active session wins over an inactive one.
            var sources = new Dictionary<string, (ApplicationAudioSource Source, bool Active)>(StringComparer.OrdinalIgnoreCase);
            // Sessions owned by this process are skipped, so the program never offers its own
            // output as a source.
            int currentProcessId = Environment.ProcessId;
            using var enumerator = new MMDeviceEnumerator();
            using var endpoints = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            foreach (var device in endpoints)
            {
                // Each MMDevice yielded by the collection is disposed once its sessions have been
                // read.
                using (device)
                {
                    // A failure on one device is logged and the loop moves on, so sources already
                    // collected from other endpoints are kept.
                    try
                    {
                        var sessions = device.AudioSessionManager.Sessions;
                        for (int i = 0; i < sessions.Count; i++)
                        {
                            // The session control is disposed at the end of each iteration,
                            // including the iterations left by continue.
                            using var session = sessions[i];
                            if (session.IsSystemSoundsSession || session.State == AudioSessionState.AudioSessionStateExpired)
                            {
                                continue;
                            }

                            int processId = (int)session.GetProcessID;
                            if (processId <= 0 || processId == currentProcessId)
                            {
                                continue;
                            }

                            // Only the Active state counts as active; inactive sessions still
                            // qualify but give way to an active one for the same path.
                            bool active = session.State == AudioSessionState.AudioSessionStateActive;
                            var source = TryCreate(processId);
                            // Example: two sessions from the same executable, the first inactive
                            // and the second active. The first is stored, then replaced because
                            // active && !known.Active. If the first had been active, no later
                            // session would replace it. Paths compare ignoring case.
                            if (source != null &&
                                (!sources.TryGetValue(source.ExecutablePath, out var known) || (active && !known.Active)))
                            {
                                sources[source.ExecutablePath] = (source, active);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Warning($"[Audio] Cannot enumerate sessions of '{device.FriendlyName}'", ex);
                    }
                }
            }

            // The result follows dictionary enumeration order; no sort is applied here.
            var result = new List<ApplicationAudioSource>(sources.Count);
            foreach (var entry in sources.Values)
            {
                result.Add(entry.Source);
            }
            return result;
        }

        /// <summary>True while the process with this id is the same program instance that was chosen.</summary>
        public static bool IsCurrent(int processId, long startTicks, string? executablePath)
        {
            // Without a path there is nothing to compare the running module against, so the
            // instance is reported as not current.
            if (processId <= 0 || string.IsNullOrWhiteSpace(executablePath))
            {
                return false;
            }

            try
            {
                // GetProcessById throws when no process has the id, and reading StartTime or
                // MainModule can throw for processes that cannot be inspected. Every such failure
                // ends in false.
                using var process = Process.GetProcessById(processId);
                return StartTicksOf(process) == startTicks &&
                    string.Equals(process.MainModule?.FileName, executablePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Converted to UTC ticks so this value matches the one stored by TryCreate and the check
        /// made in ProcessLoopbackBackend.
        /// </summary>
        internal static long StartTicksOf(Process process) => process.StartTime.ToUniversalTime().Ticks;

        private static ApplicationAudioSource? TryCreate(int processId)
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                var path = process.MainModule?.FileName;
                // A blank module path, or a process that WindowsAudioHostIdentity classifies as an
                // audio host, yields no source.
                if (string.IsNullOrWhiteSpace(path) ||
                    WindowsAudioHostIdentity.IsAudioHost(process.ProcessName, path, Environment.SystemDirectory))
                {
                    return null;
                }

                return new ApplicationAudioSource(
                    processId,
                    StartTicksOf(process),
                    path,
                    ApplicationSourcePresentation.ResolveName(path, process.ProcessName),
                    process.MainWindowTitle);
            }
            catch (Exception)
            {
                // Process exited or is not accessible.
                return null;
            }
        }
    }
}
