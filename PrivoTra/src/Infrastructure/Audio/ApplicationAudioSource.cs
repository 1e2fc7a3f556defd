using System.Windows.Media;

namespace PrivoTra
{
    /// <summary>
    /// An application that plays audio and can be recorded on its own (process loopback).
    /// The process is identified by its id, its start time and its executable path.
    /// </summary>
    public sealed class ApplicationAudioSource
    {
        /// <summary>
        /// The separate flag lets a null icon count as loaded. Without it, an executable without an
        /// icon would be re-read on every access.
        /// </summary>
        private ImageSource? _icon;
        private bool _iconLoaded;

        public ApplicationAudioSource(int processId, long startTicks, string executablePath, string name,
            string windowTitle = "")
        {
            ProcessId = processId;
            StartTicks = startTicks;
            // Null arguments become empty strings, so these properties are never null.
            ExecutablePath = executablePath ?? string.Empty;
            Name = name ?? string.Empty;
            WindowTitle = windowTitle ?? string.Empty;
        }

        public int ProcessId { get; }

        /// <summary>Process start time (UTC ticks); tells a reused process id apart.</summary>
        public long StartTicks { get; }

        public string ExecutablePath { get; }

        public string Name { get; }

        public string DisplayName => Name;

        public string WindowTitle { get; }

        public string Details => WindowTitle;

        /// <summary>The executable's icon, loaded on first use.</summary>
        public ImageSource? Icon
        {
            get
            {
                if (!_iconLoaded)
                {
                    _icon = ApplicationSourcePresentation.LoadIcon(ExecutablePath);
                    _iconLoaded = true;
                }
                return _icon;
            }
        }
    }
}
