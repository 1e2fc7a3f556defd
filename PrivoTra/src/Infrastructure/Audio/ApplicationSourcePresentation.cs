/*
 * Reads display details from an executable file: a name from its version resource, and its first
 * icon as a frozen WPF image. Both methods first check that the path is non-blank and exists. On
 * any failure, ResolveName returns the given fallback and LoadIcon returns null, so no exception
 * reaches callers such as ApplicationAudioSource's lazy Icon getter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PrivoTra
{
    /// <summary>
    /// Name and icon of an application source, read from its executable.
    /// </summary>
    internal static class ApplicationSourcePresentation
    {
        /// <summary>The executable's file description (or product name); the fallback otherwise.</summary>
        public static string ResolveName(string? executablePath, string fallback)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(executablePath) && File.Exists(executablePath))
                {
                    var info = FileVersionInfo.GetVersionInfo(executablePath);
                    // FileDescription is preferred. A blank description falls back to ProductName,
                    // and if both are blank the fallback argument is returned.
                    var name = string.IsNullOrWhiteSpace(info.FileDescription) ? info.ProductName : info.FileDescription;
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        return name.Trim();
                    }
                }
            }
            catch (Exception)
            {
                // Version resource unreadable: use the fallback.
            }

            return fallback;
        }

        public static ImageSource? LoadIcon(string? executablePath)
        {
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                return null;
            }

            // A one-element buffer: ExtractIconEx is asked only for the first large icon (index 0)
            // and for no small icons.
            var icons = new IntPtr[1];
            try
            {
                // The call returns the number of icons extracted; a result of zero or a null
                // handle means there is no usable icon.
                if (ExtractIconEx(executablePath, 0, icons, null, 1) == 0 || icons[0] == IntPtr.Zero)
                {
                    return null;
                }

                // The bitmap is built from the native icon handle. Freezing it lets threads other
                // than the creating one use it.
                var image = Imaging.CreateBitmapSourceFromHIcon(icons[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // The native handle is released on every path, both after a successful conversion
                // and after a failure.
                if (icons[0] != IntPtr.Zero)
                {
                    DestroyIcon(icons[0]);
                }
            }
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint ExtractIconEx(string file, int iconIndex, IntPtr[]? largeIcons, IntPtr[]? smallIcons, uint icons);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);
    }
}
