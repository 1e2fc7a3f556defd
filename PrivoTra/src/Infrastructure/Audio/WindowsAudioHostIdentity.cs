/*
 * Decides whether a process is the Windows audio host by requiring both the name audiodg and a
 * full path equal to audiodg.exe inside the given system directory.
 */
using System;
using System.IO;

namespace PrivoTra
{
    internal static class WindowsAudioHostIdentity
    {
        public static bool IsAudioHost(string? processName, string? processPath, string? systemDirectory)
        {
            if (!string.Equals(processName, "audiodg", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(processPath) ||
                string.IsNullOrWhiteSpace(systemDirectory))
            {
                return false;
            }

            try
            {
                var expected = Path.GetFullPath(Path.Combine(systemDirectory, "audiodg.exe"));
                return string.Equals(Path.GetFullPath(processPath), expected, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any error while normalizing the paths, such as invalid characters, counts as not
                // the host.
                return false;
            }
        }
    }
}
