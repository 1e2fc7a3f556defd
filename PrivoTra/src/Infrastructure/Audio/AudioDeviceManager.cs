/*
 * Wraps NAudio's device enumerator to list active render endpoints and to open one by id. It falls
 * back to the default multimedia render endpoint when the id is empty, unknown or not active.
 */
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;

namespace PrivoTra
{
    /// <summary>
    /// 基于 NAudio MMDeviceEnumerator 的音频渲染设备管理器。
    /// </summary>
    public sealed class AudioDeviceManager : IAudioDeviceManager
    {
        public IEnumerable<AudioDeviceInfo> GetRenderDevices()
        {
            var devices = new List<AudioDeviceInfo>();
            using var enumerator = new MMDeviceEnumerator();
            using var endpoints = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            foreach (var device in endpoints)
            {
                using (device)
                {
                    // Only the id and the friendly name are copied out, so each MMDevice can be
                    // disposed at once.
                    devices.Add(new AudioDeviceInfo { Id = device.ID, Name = device.FriendlyName });
                }
            }
            return devices;
        }

        /// <summary>
        /// The returned MMDevice is not disposed here; the caller owns it.
        /// </summary>
        public MMDevice? GetDeviceByIdOrDefault(string? deviceId)
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!string.IsNullOrEmpty(deviceId))
            {
                try
                {
                    var device = enumerator.GetDevice(deviceId);
                    // A device that exists but is not Active is disposed, and the default endpoint
                    // is used instead.
                    if (device.State == DeviceState.Active)
                    {
                        return device;
                    }
                    device.Dispose();
                }
                catch (Exception ex)
                {
                    // An id that makes GetDevice throw is logged, and control falls through to the
                    // default endpoint.
                    LogService.Warning($"[Audio] Device '{deviceId}' unavailable, using default device", ex);
                }
            }

            // Returns null when the system has no default render endpoint for the multimedia role.
            return enumerator.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia, out var fallback)
                ? fallback
                : null;
        }
    }
}
