using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PrivoTra
{
    /// <summary>
    /// Shows modal dialogs over a live owner and runs background prompts (update check, trial upsell)
    /// one at a time, dropping a prompt whose key is already running or waiting.
    /// </summary>
    public static class DialogCoordinator
    {
        private static readonly SemaphoreSlim PromptGate = new(1, 1);
        private static readonly HashSet<string> ActivePromptKeys = new(StringComparer.Ordinal);
        private static readonly TimeSpan OwnerPollInterval = TimeSpan.FromMilliseconds(250);

        public static bool? ShowModal(Window dialog, Window? owner)
        {
            owner ??= Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                ?? Application.Current?.MainWindow;
            if (owner != null && !ReferenceEquals(owner, dialog) && owner.IsLoaded && owner.IsVisible)
            {
                dialog.Owner = owner;
            }
            else if (dialog.Owner == null)
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            return dialog.ShowDialog();
        }

        public static async Task RunPromptAsync(Window owner, string key, Func<Task> prompt)
        {
            lock (ActivePromptKeys)
            {
                if (!ActivePromptKeys.Add(key))
                {
                    LogService.Info($"[Dialog] Prompt '{key}' already pending; duplicate request dropped");
                    return;
                }
            }

            try
            {
                await PromptGate.WaitAsync();
                try
                {
                    if (await WaitForOwnerAsync(owner))
                        await prompt();
                }
                finally
                {
                    PromptGate.Release();
                }
            }
            finally
            {
                lock (ActivePromptKeys)
                    ActivePromptKeys.Remove(key);
            }
        }

        /// <summary>
        /// Waits until <paramref name="owner"/> can host a dialog (loaded, visible, not minimized);
        /// false once it has been closed.
        /// </summary>
        public static async Task<bool> WaitForOwnerAsync(Window owner)
        {
            while (true)
            {
                bool? ready = ReadOwnerState(owner);
                if (ready == null)
                    return false;
                if (ready == true)
                    return true;
                await Task.Delay(OwnerPollInterval);
            }
        }

        // null: closed (Application.Windows holds each window from creation until it is closed).
        private static bool? ReadOwnerState(Window owner)
        {
            try
            {
                return owner.Dispatcher.Invoke<bool?>(() =>
                    Application.Current?.Windows.OfType<Window>().Contains(owner) != true
                        ? null
                        : owner.IsLoaded && owner.IsVisible && owner.WindowState != WindowState.Minimized);
            }
            catch (Exception ex) when (ex is InvalidOperationException or TaskCanceledException)
            {
                return null;
            }
        }
    }
}
