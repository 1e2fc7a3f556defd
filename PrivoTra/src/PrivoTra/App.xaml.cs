/*
 * Starts the WPF application and handles concerns for the whole process: it allows only one
 * running instance, installs the core service adapters and the global exception handlers, deletes
 * old temporary audio files, resolves and loads the UI language, and then opens the main window. A
 * second launch finds the named mutex already held, signals the first process through a named
 * event and exits. The first process then brings its window forward on the UI thread. Language
 * dictionaries are swapped in the application's merged resources and checked against the en-US
 * dictionary, and the results are only written to the log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using PrivoTra.Core;
using PrivoTra.Core.Services;
using PrivoTra.Core.Interfaces;
using PrivoTra.Core.Data;
using PrivoTra.Services;

namespace PrivoTra;

public partial class App : Application
{
    /// <summary>
    /// Raised after the new language dictionary has been merged into Resources, with the code that
    /// was loaded; when a failed load falls back, the event is raised with "en-US".
    /// </summary>
    public event EventHandler<string>? LanguageChanged;
    /// <summary>
    /// Both names use the Local\ prefix, so the single-instance rule applies within the current
    /// user session only.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\PrivoTra.SingleInstance";
    private const string SingleInstanceActivateEventName = @"Local\PrivoTra.ActivateExisting";
    /// <summary>
    /// Held from startup until ReleaseSingleInstance; stays null when this process did not become
    /// the owning instance.
    /// </summary>
    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// Named auto-reset event that later launches set; the registration below keeps a thread-pool
    /// wait on it for the life of the process.
    /// </summary>
    private EventWaitHandle? _activateExistingInstanceEvent;
    private RegisteredWaitHandle? _activateExistingInstanceRegistration;
    /// <summary>
    /// Matches bare numbered format items such as {0} or {12}; an item with a format or alignment,
    /// like {0:N2}, is not counted.
    /// </summary>
    private static readonly Regex PlaceholderRegex = new(@"\{\d+\}", RegexOptions.Compiled);
    /// <summary>
    /// Substrings whose presence marks a resource value as suspicious; they are compared ordinally,
    /// and a single occurrence of any one flags the entry.
    /// </summary>
    private static readonly string[] SuspiciousLocalizationMarkers =
    {
        "\uFFFD", "\u00C3", "\u00E2\u20AC", "\u00E5", "\u00E9", "鈥", "馃", "鉁"
    };
    /// <summary>
    /// Symbols that also flag an entry when they appear literally in a resource value; both lists
    /// are checked in FindSuspiciousLocalizationEntries.
    /// </summary>
    private static readonly string[] RawRiskyLocalizationSymbols =
    {
        "\u2192", "\u201C", "\u201D", "\u2018", "\u2019", "\u2014", "\u2013", "\u2713", "\u2714", "\u2705", "\u2139", "\U0001F389", "\u2699", "\u2715"
    };

    protected override void OnStartup(StartupEventArgs e)
    {
        // The single-instance check runs first, so a second launch exits without touching logging,
        // settings, the database or temp files.
        if (!TryAcquireSingleInstance())
        {
            // No window exists yet, so Shutdown ends the process; the return skips the rest of
            // startup.
            Shutdown();
            return;
        }

        // Registered before the main window exists; a signal that arrives in that gap finds
        // MainWindow null and is ignored.
        RegisterActivateExistingInstanceSignal();
        base.OnStartup(e);
        
        // Initialize Core Logging
        CoreLog.Current = new PrivoTra.Services.LogServiceAdapter();
        
        // Initialize Core Platform Services
        CorePlatform.MachineFingerprint = new PrivoTra.Services.WindowsMachineFingerprintAdapter();
        CorePlatform.EncryptionService = new PrivoTra.Services.WindowsEncryptionService();
        
        // The database context logs through the adapter assigned above, so this line must come
        // after CoreLog.Current is set.
        MusicDbContext.Logger = CoreLog.Current;

        // 首先注册全局异常处理器，确保所有启动错误都被捕获
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

        LogService.Info($"Application starting up.");
        LogService.Info($"[App] Global exception handlers registered");

        // Runs synchronously on the UI thread before the window opens, so startup waits for the
        // database read and the file scan.
        CleanupTempFiles();

        // 在创建 MainWindow 之前设置语言，确保启动时显示正确的语言
        var settingsService = new SettingsService();
        var settings = settingsService.LoadSettings();
        // Resolution may update the settings object; the file is rewritten only when
        // SettingsChanged reports that it did.
        var resolution = AppLanguageService.ResolveStartupLanguage(settings);
        LogLanguageResolution(resolution);

        if (resolution.SettingsChanged)
        {
            settingsService.SaveSettings(settings);
        }

        // The language is switched before validation, and validation only logs, so a language with
        // missing keys or placeholder mismatches is still used.
        SwitchLanguage(resolution.ResolvedLanguage);
        ValidateLanguageResources(resolution.ResolvedLanguage);
        // Writes one validation result line to the log for each supported language, whichever one
        // is active.
        ValidateSupportedLanguageResources();
        
        // 显式注册退出处理器（确保 OnExit 方法被调用）
        Exit += OnApplicationExit;
        
        // MainWindow is assigned before Show, so the activation handler and the exception dialogs
        // can find it as owner.
        var mainWindow = new MainWindow();
        MainWindow = mainWindow;
        mainWindow.Show();
    }

    /// <summary>
    /// Returns true when this process should run. Creating the mutex with initial ownership makes
    /// the first process its owner. A later process sees createdNew as false, wakes the first one
    /// and returns false. Any other failure to create the mutex is logged, and the app then runs
    /// without the single-instance rule.
    /// </summary>
    private bool TryAcquireSingleInstance()
    {
        try
        {
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool createdNew);
            if (createdNew)
            {
                return true;
            }

            // The running instance is signalled before this handle is dropped; this process never
            // owned the handle, so it is only disposed and not released.
            SignalExistingInstance();
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            return false;
        }
        catch (AbandonedMutexException)
        {
            // Previous process terminated unexpectedly; we can continue.
            return true;
        }
        catch (Exception ex)
        {
            LogService.Warning($"[App] Single-instance mutex initialization failed, continuing without enforcement: {ex.Message}");
            // In both catch branches the constructor threw before the field was assigned, so
            // _singleInstanceMutex stays null and ReleaseSingleInstance skips the mutex.
            return true;
        }
    }

    /// <summary>
    /// Waits on a thread-pool thread so the UI is not blocked. Because executeOnlyOnce is false,
    /// the callback runs on every signal until ReleaseSingleInstance removes the registration.
    /// Since the event is auto-reset, each Set from another launch wakes the wait once.
    /// </summary>
    private void RegisterActivateExistingInstanceSignal()
    {
        try
        {
            _activateExistingInstanceEvent = new EventWaitHandle(
                false,
                EventResetMode.AutoReset,
                SingleInstanceActivateEventName);
            _activateExistingInstanceRegistration = ThreadPool.RegisterWaitForSingleObject(
                _activateExistingInstanceEvent,
                (state, _) => ((App)state!).HandleActivateExistingInstanceSignal(),
                this,
                Timeout.Infinite,
                false);
        }
        catch (Exception ex)
        {
            LogService.Warning($"[App] Failed to register single-instance activation signal: {ex.Message}");
        }
    }

    /// <summary>
    /// Opening by name fails when the running instance never registered the event, for example
    /// because its registration threw; the new launch then exits without activating anything.
    /// </summary>
    private void SignalExistingInstance()
    {
        try
        {
            using var activateEvent = EventWaitHandle.OpenExisting(SingleInstanceActivateEventName);
            activateEvent.Set();
        }
        catch
        {
            // Ignore when the existing instance has not registered the signal.
        }
    }

    /// <summary>
    /// The callback arrives on a thread-pool thread, so all window changes are sent to the UI
    /// dispatcher.
    /// </summary>
    private void HandleActivateExistingInstanceSignal()
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (MainWindow == null)
            {
                return;
            }

            if (!MainWindow.IsVisible)
            {
                MainWindow.Show();
            }

            if (MainWindow.WindowState == WindowState.Minimized)
            {
                MainWindow.WindowState = WindowState.Normal;
            }

            // Setting Topmost to true and then back to false lifts the window above other
            // applications' windows for Activate, then returns it to normal stacking.
            MainWindow.Topmost = true;
            MainWindow.Activate();
            MainWindow.Topmost = false;
            MainWindow.Focus();
        });
    }

    /// <summary>
    /// Order matters here: the wait registration is removed before the event it waits on is
    /// disposed, and the mutex is handled last. ReleaseMutex succeeds only on the owning thread;
    /// Exit is raised on the UI thread that ran OnStartup.
    /// </summary>
    private void ReleaseSingleInstance()
    {
        try
        {
            _activateExistingInstanceRegistration?.Unregister(null);
        }
        catch
        {
            // Ignore unregister failures during shutdown.
        }
        _activateExistingInstanceRegistration = null;
        _activateExistingInstanceEvent?.Dispose();
        _activateExistingInstanceEvent = null;

        if (_singleInstanceMutex != null)
        {
            try
            {
                _singleInstanceMutex.ReleaseMutex();
            }
            catch
            {
                // Ignore release failures during shutdown.
            }

            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
        }
    }

    /// <summary>
    /// Compares one language dictionary with en-US, which serves as the reference. It counts base
    /// keys that are absent from the target, keys whose number of {n} items differs, and target
    /// values flagged as suspicious. Keys present only in the target are not counted. Every
    /// outcome, including a failure to load a file, ends in a single log line, and the method
    /// changes no state.
    /// </summary>
    private void ValidateLanguageResources(string langCode)
    {
        try
        {
            // A blank or whitespace code is validated as en-US, which matches the fallback that
            // SwitchLanguage applies to empty codes.
            var targetLang = string.IsNullOrWhiteSpace(langCode) ? "en-US" : langCode;

            var baseDict = new ResourceDictionary
            {
                Source = new Uri("Languages/en-US.xaml", UriKind.Relative)
            };
            var targetDict = new ResourceDictionary
            {
                Source = new Uri($"Languages/{targetLang}.xaml", UriKind.Relative)
            };

            // Both maps include nested merged dictionaries, so keys defined in included files are
            // compared too.
            var baseMap = BuildResourceStringMap(baseDict);
            var targetMap = BuildResourceStringMap(targetDict);

            int missingKeys = 0;
            int placeholderMismatch = 0;
            var suspiciousEntries = FindSuspiciousLocalizationEntries(targetMap);
            foreach (var baseEntry in baseMap)
            {
                if (!targetMap.TryGetValue(baseEntry.Key, out var targetValue))
                {
                    missingKeys++;
                    continue;
                }

                // Only counts are compared: "{0} {0}" against "{0} {1}" passes, while "Saved {0}
                // of {1}" against a value with only {0} adds one mismatch.
                var baseCount = PlaceholderRegex.Matches(baseEntry.Value ?? string.Empty).Count;
                var targetCount = PlaceholderRegex.Matches(targetValue ?? string.Empty).Count;
                if (baseCount != targetCount)
                {
                    placeholderMismatch++;
                }
            }

            if (missingKeys == 0 && placeholderMismatch == 0 && suspiciousEntries.Count == 0)
            {
                LogService.Info($"[I18N] Language '{targetLang}' validated: keys={baseMap.Count}, placeholders OK");
            }
            else
            {
                // Only the first five flagged keys are named; suspiciousText still reports the
                // full count.
                var suspiciousKeys = suspiciousEntries.Count == 0
                    ? "None"
                    : string.Join(", ", suspiciousEntries.Take(5).Select(entry => entry.Key));
                LogService.Warning(
                    $"[I18N] Language '{targetLang}' validation warnings: missing={missingKeys}, " +
                    $"placeholderMismatch={placeholderMismatch}, suspiciousText={suspiciousEntries.Count}, " +
                    $"suspiciousKeys={suspiciousKeys}");
            }
        }
        catch (Exception ex)
        {
            LogService.Warning($"[I18N] Failed to validate language resources: {ex.Message}");
        }
    }

    /// <summary>
    /// A failure for one language is caught inside ValidateLanguageResources, so the loop still
    /// reaches the rest.
    /// </summary>
    private void ValidateSupportedLanguageResources()
    {
        foreach (var langCode in AppLanguageService.GetSupportedLanguages())
        {
            ValidateLanguageResources(langCode);
        }
    }

    private static void LogLanguageResolution(LanguageResolutionResult resolution)
    {
        LogService.Info(
            $"[I18N] SystemCulture={resolution.SystemCulture}, ResolvedLanguage={resolution.ResolvedLanguage}, " +
            $"LanguageMode={resolution.LanguageMode}, SelectedLanguage={resolution.SelectedLanguage ?? "null"}, " +
            $"UsedManualSelection={resolution.UsedManualSelection}, FallbackReason={resolution.FallbackReason ?? "None"}");
    }

    /// <summary>
    /// Merges the dictionary and, recursively, its merged dictionaries into one map with ordinal
    /// keys. Its own entries are written first and merged ones after, so when a key is defined in
    /// both, the merged value is kept. Keys that are not strings, such as type-keyed styles, are
    /// skipped. Values are stored as their ToString text, and a null value is stored as an empty
    /// string.
    /// </summary>
    private static Dictionary<string, string> BuildResourceStringMap(ResourceDictionary dict)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);

        void Collect(ResourceDictionary current)
        {
            foreach (DictionaryEntry entry in current)
            {
                if (entry.Key is not string key)
                {
                    continue;
                }

                result[key] = entry.Value?.ToString() ?? string.Empty;
            }

            foreach (var merged in current.MergedDictionaries)
            {
                Collect(merged);
            }
        }

        Collect(dict);
        return result;
    }

    /// <summary>
    /// Null or empty values are skipped. An entry is flagged when its value contains any string
    /// from either list, and the results follow the map's order of enumeration.
    /// </summary>
    private static List<KeyValuePair<string, string>> FindSuspiciousLocalizationEntries(Dictionary<string, string> resources)
    {
        var suspicious = new List<KeyValuePair<string, string>>();

        foreach (var entry in resources)
        {
            if (string.IsNullOrEmpty(entry.Value))
            {
                continue;
            }

            bool hasMojibake = SuspiciousLocalizationMarkers.Any(marker => entry.Value.Contains(marker, StringComparison.Ordinal));
            bool hasRawRiskySymbol = RawRiskyLocalizationSymbols.Any(symbol => entry.Value.Contains(symbol, StringComparison.Ordinal));
            if (hasMojibake || hasRawRiskySymbol)
            {
                suspicious.Add(entry);
            }
        }

        return suspicious;
    }

    /// <summary>
    /// 应用程序退出事件处理
    /// </summary>
    private void OnApplicationExit(object? sender, ExitEventArgs e)
    {
        // The finally block releases the single-instance objects even if logging throws, so a
        // later launch can take the mutex.
        try
        {
            LogService.Info("[App] Application exiting, final cleanup...");
            
            LogService.Info("[App] Application exit complete");
        }
        catch (Exception ex)
        {
            LogService.Error("[App] Error during application exit", ex);
        }
        finally
        {
            ReleaseSingleInstance();
        }
    }

    /// <summary>
    /// Deletes old temporary audio files from the PrivoTra folder in the user temp directory, but
    /// keeps any file whose path a track row still uses.
    /// </summary>
    private void CleanupTempFiles()
    {
        try
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "PrivoTra");
            if (!Directory.Exists(tempDir)) return;

            // 1. Get all active file paths from database to avoid deleting needed files
            var activeFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If the track table cannot be read, nothing is deleted, because no file could be
            // confirmed as unreferenced.
            try
            {
                using (var db = new MusicDbContext())
                {
                    foreach (var track in db.Tracks.ToList())
                    {
                        if (!string.IsNullOrEmpty(track.FilePath))
                        {
                            activeFiles.Add(track.FilePath);
                        }
                    }
                }
                LogService.Info($"[Cleanup] Found {activeFiles.Count} tracks in database");
            }
            catch (Exception dbEx)
            {
                LogService.Warning($"[Cleanup] Cannot access database, skipping cleanup for safety: {dbEx.Message}");
                return; // If we can't check DB, abort cleanup to be safe
            }

            // 2. Scan directories
            int deletedCount = 0;
            int skippedCount = 0;
            // The cutoff is seven days back in local time: a file last written eight days ago is
            // deleted, and one written six days ago is kept.
            DateTime cutoff = DateTime.Now.AddDays(-7);
            var files = new List<string>();
            string wavDir = Path.Combine(tempDir, "WAV");
            if (Directory.Exists(wavDir))
            {
                // Only the WAV subfolder and the top level are scanned; GetFiles without a search
                // option does not recurse, so other subfolders are left alone.
                files.AddRange(Directory.GetFiles(wavDir, "*.wav"));
            }
            files.AddRange(Directory.GetFiles(tempDir, "*.wav"));
            files.AddRange(Directory.GetFiles(tempDir, "*.mp3"));

            foreach (var file in files)
            {
                try
                {
                    // Skip if file is still referenced in database
                    if (activeFiles.Contains(file))
                    {
                        // The lookup is a case-insensitive match on the full path exactly as
                        // GetFiles returns it.
                        skippedCount++;
                        LogService.Info($"[Cleanup] SKIP (referenced in DB): {Path.GetFileName(file)}");
                        continue;
                    }

                    var fileInfo = new FileInfo(file);
                    
                    if (fileInfo.LastWriteTime < cutoff)
                    {
                        // A file that cannot be deleted throws here and is counted in neither
                        // total.
                        File.Delete(file);
                        deletedCount++;
                    }
                }
                catch { /* Ignore locked files */ }
            }
            
            // Nothing is logged when every file was kept because of its age alone.
            if (deletedCount > 0 || skippedCount > 0)
            {
                LogService.Info($"[Cleanup] Deleted {deletedCount} orphan files (>7 days), Skipped {skippedCount} referenced files");
            }
        }
        catch (Exception ex)
        {
            LogService.Warning($"[Cleanup] Failed to cleanup temp files: {ex.Message}");
        }
    }

    /// <summary>
    /// Setting Source loads the file at once, so a bad code throws before anything is removed, and
    /// the current language stays in place until the fallback. Every merged dictionary with
    /// "Languages/" in its path is removed, so only one language stays loaded. On failure the
    /// method retries once with en-US; if en-US also fails, the error is only logged.
    /// </summary>
    public void SwitchLanguage(string langCode)
    {
        if (string.IsNullOrEmpty(langCode))
            langCode = "en-US";

        try
        {
            var langDict = new ResourceDictionary
            {
                Source = new Uri($"Languages/{langCode}.xaml", UriKind.Relative)
            };

            var toRemove = Resources.MergedDictionaries
                .Where(d => d.Source != null && d.Source.OriginalString.Contains("Languages/"))
                .ToList();
            
            foreach (var d in toRemove)
            {
                Resources.MergedDictionaries.Remove(d);
            }

            Resources.MergedDictionaries.Add(langDict);
            // Listeners are called after the add, so they read the new strings from Resources.
            LanguageChanged?.Invoke(this, langCode);
            LogService.Info($"[App] Language switched to {langCode} (URI method)");
        }
        catch (Exception ex)
        {
            LogService.Error($"[App] Failed to switch language to {langCode}", ex);
            if (langCode != "en-US")
            {
                SwitchLanguage("en-US");
            }
        }
    }

    /// <summary>
    /// 获取本地化字符串
    /// </summary>
    private string? GetLocalizedString(string key)
    {
        try
        {
            // The indexer also searches merged dictionaries, which include the active language. A
            // missing key or a value that is not a string gives null, and callers then use their
            // English fallback text.
            return Resources[key] as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 处理未捕获的 UI 线程异常
    /// </summary>
    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            LogService.Error("[FATAL] Unhandled UI thread exception", e.Exception);
            
            // 获取本地化消息
            string messageTemplate = GetLocalizedString("MsgUnhandledErrorFmt") ?? "The application encountered an unhandled error:\n\n{0}\n\nDo you want to continue running?\n\n(Click 'No' to close the application and save logs)";
            string title = GetLocalizedString("DlgCriticalError") ?? "Critical Error";
            
            // Defaults to No, so if the dialog cannot be shown, the exception stays unhandled and
            // the application ends.
            var result = MessageBoxResult.No;
            try 
            {
                // string.Format runs inside this try, so a localized template with braces that are
                // not valid format items also ends with result No.
                result = MessageDialog.Show(
                    string.Format(messageTemplate, e.Exception.Message),
                    title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Error,
                    Application.Current?.MainWindow);
            }
            catch (Exception)
            {
                // 如果显示对话框失败，默认关闭
            }
            
            // With Handled set to true the dispatcher keeps running; with false, WPF's default
            // handling takes over and the process ends.
            if (result == MessageBoxResult.Yes)
            {
                e.Handled = true;
                LogService.Info("[FATAL] User chose to continue after error");
            }
            else
            {
                LogService.Info("[FATAL] User chose to exit after error");
                e.Handled = false;
            }
        }
        catch
        {
            // Any failure inside the handler itself leaves the exception unhandled.
            e.Handled = false;
        }
    }

    /// <summary>
    /// 处理未捕获的后台线程异常
    /// </summary>
    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            // ExceptionObject may be an object that is not an Exception, so ex can be null; in
            // that case the message formats as empty.
            var ex = e.ExceptionObject as Exception;
            LogService.Error("[FATAL] Unhandled background thread exception", ex);
            
            // When IsTerminating is false, nothing happens beyond the log entry.
            if (e.IsTerminating)
            {
                LogService.Error("[FATAL] Application is terminating", null);
                try
                {
                    string msgTemplate = GetLocalizedString("MsgFatalErrorFmt") ?? "The application encountered a fatal error and will close:\n\n{0}\n\nDetails have been saved to the log file.";
                    string title = GetLocalizedString("DlgFatalError") ?? "Fatal Error";
                    
                    var app = Application.Current;
                    if (app?.Dispatcher != null)
                    {
                        // The dialog is only queued on the UI dispatcher; this handler returns
                        // without waiting for it to appear.
                        app.Dispatcher.BeginInvoke(() =>
                        {
                            MessageDialog.Show(
                                string.Format(msgTemplate, ex?.Message),
                                title,
                                MessageBoxButton.OK,
                                MessageBoxImage.Error,
                                app.MainWindow);
                        });
                    }
                }
                catch { }
            }
        }
        catch
        {
            // 忽略异常处理器中发生的异常
        }
    }

    /// <summary>
    /// 处理未观察到的任务异常
    /// </summary>
    private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            // The exception is only logged here; no dialog is shown.
            LogService.Error("[FATAL] Unobserved task exception", e.Exception);
            e.SetObserved(); // 标记为已观察，防止终止进程
        }
        catch
        {
            // 忽略异常处理器中发生的异常
        }
    }
}
