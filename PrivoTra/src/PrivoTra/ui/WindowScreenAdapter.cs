/*
 * Fits WPF windows to a monitor's work area. Attach defers the work until Loaded, when the owner
 * is known. EnsureFitsWorkArea optionally caps the size to a share of the work area, then either
 * centers the window or keeps its position, and clamps it inside. The work area comes from Win32
 * for the monitor nearest the owner (or the window itself), converted from device pixels to DIPs.
 * When there is no handle or presentation source yet, it falls back to SystemParameters.WorkArea.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PrivoTra
{
    /// <summary>
    /// Keeps a window on the screen of its owner (or its own screen): optionally limits its size to a share
    /// of that screen's work area, centers it there, and moves it back inside the work area.
    /// </summary>
    public static class WindowScreenAdapter
    {
        /// <summary>
        /// With this flag MonitorFromWindow returns the nearest monitor even when the window lies
        /// on none.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;

        /// <summary>
        /// These structs mirror the Win32 RECT and MONITORINFO layouts field for field so
        /// GetMonitorInfo can fill them in. cbSize must hold the struct size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        /// <summary>Applies <see cref="EnsureFitsWorkArea"/> once the window is loaded (its owner is known by then).</summary>
        public static void Attach(Window window, bool sizeToScreen = false, bool centerOnScreen = false,
            double maxWidthRatio = 0.96, double maxHeightRatio = 0.94)
        {
            void OnLoaded(object sender, RoutedEventArgs e)
            {
                // The handler removes itself, so the fitting runs on the first Loaded only.
                window.Loaded -= OnLoaded;
                EnsureFitsWorkArea(window, sizeToScreen, centerOnScreen, maxWidthRatio, maxHeightRatio);
            }

            window.Loaded += OnLoaded;
        }

        public static void EnsureFitsWorkArea(Window window, bool sizeToScreen, bool centerOnScreen,
            double maxWidthRatio, double maxHeightRatio)
        {
            try
            {
                // Maximized and minimized windows are left alone; their Left and Top are not their
                // visible placement.
                if (window.WindowState != WindowState.Normal) return;
                Rect area = GetWorkArea(window.Owner ?? window);

                if (sizeToScreen)
                {
                    // Example: a 1920x1040 DIP work area with the default ratios gives limits of
                    // 1843.2 x 977.6.
                    double maxWidth = area.Width * maxWidthRatio;
                    double maxHeight = area.Height * maxHeightRatio;
                    // Windows sized to their content only get a limit, so SizeToContent stays in force.
                    if (window.SizeToContent != SizeToContent.Manual)
                    {
                        // Taking the minimum with the existing limit keeps any tighter limit
                        // already set. MaxWidth is infinite by default, so a window with no limit
                        // simply gets the new one.
                        window.MaxWidth = Math.Min(window.MaxWidth, maxWidth);
                        window.MaxHeight = Math.Min(window.MaxHeight, maxHeight);
                    }
                    else
                    {
                        // MinWidth wins over the computed limit, so a window can still end up
                        // wider than the share of the screen.
                        if (Size(window).Width > maxWidth) window.Width = Math.Max(window.MinWidth, maxWidth);
                        if (Size(window).Height > maxHeight) window.Height = Math.Max(window.MinHeight, maxHeight);
                    }
                }

                Size size = Size(window);
                // Centering places the window's middle on the area's middle. Example: area 0..1920
                // with an 800-wide window gives left 560.
                double left = centerOnScreen ? area.Left + (area.Width - size.Width) / 2 : window.Left;
                double top = centerOnScreen ? area.Top + (area.Height - size.Height) / 2 : window.Top;
                // Min keeps the right edge inside the area, then Max keeps the left edge inside,
                // so a window wider than the area lines up with its left edge. Example: left 1500,
                // width 800, right edge 1920 gives 1120.
                window.Left = Math.Max(area.Left, Math.Min(left, area.Right - size.Width));
                window.Top = Math.Max(area.Top, Math.Min(top, area.Bottom - size.Height));
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the window keeps whatever size or position it
                // had reached.
                LogService.Warning("[UI] Failed to fit window to screen: " + ex.Message);
            }
        }

        private static Size Size(Window window)
        {
            // A NaN Width means auto-sized, so the rendered ActualWidth is used. The result is
            // capped by MaxWidth, which matches what the window can actually show.
            double width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
            double height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
            return new Size(Math.Min(width, window.MaxWidth), Math.Min(height, window.MaxHeight));
        }

        /// <summary>Work area (DIPs) of the monitor that shows <paramref name="reference"/>.</summary>
        private static Rect GetWorkArea(Window reference)
        {
            IntPtr handle = new WindowInteropHelper(reference).Handle;
            var source = PresentationSource.FromVisual(reference);
            // The handle is zero and there is no source until the window has an HWND, so a window
            // not yet shown falls back to the system work area.
            if (handle != IntPtr.Zero && source?.CompositionTarget != null)
            {
                IntPtr monitor = MonitorFromWindow(handle, MONITOR_DEFAULTTONEAREST);
                var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info))
                {
                    // TransformFromDevice scales device pixels to DIPs. At 150% scaling a
                    // 2880-pixel-wide work area becomes 1920 DIPs.
                    var toDip = source.CompositionTarget.TransformFromDevice;
                    Point topLeft = toDip.Transform(new Point(info.rcWork.Left, info.rcWork.Top));
                    Point bottomRight = toDip.Transform(new Point(info.rcWork.Right, info.rcWork.Bottom));
                    return new Rect(topLeft, bottomRight);
                }
            }

            // SystemParameters.WorkArea describes the primary monitor, so before a handle exists a
            // window on another monitor is fitted against the primary one.
            return SystemParameters.WorkArea;
        }
    }
}
