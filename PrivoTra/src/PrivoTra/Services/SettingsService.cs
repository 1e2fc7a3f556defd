/*
 * Loads, migrates, caches and saves the application settings file under the roaming application
 * data folder, and always encrypts it on write. The constructor fixes the paths and copies the
 * legacy-folder file when the canonical one is missing. LoadSettings returns a static cache shared
 * by every instance unless forced; otherwise it reads encrypted or plain text, runs a chain of
 * migrations and normalizations, and saves after steps that changed values. When an existing file
 * cannot be decrypted or parsed, a static flag makes every later save fail until a load runs
 * without error, so defaults never overwrite the stored file.
 */
using PrivoTra.Core.Services;

namespace PrivoTra
{
    using System;
    using System.IO;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class SettingsService
    {
        /// <summary>
        /// The canonical folder holds the live file; the legacy folder is only read as a migration
        /// source.
        /// </summary>
        private const string CanonicalAppDataFolderName = "PrivoTraUltimate";
        private const string LegacyAppDataFolderName = "PrivoTra Ultimate";
        private readonly string _appDataFolderPath;
        private readonly string _settingsFilePath;
        private readonly string _legacySettingsFilePath;
        private readonly string _defaultOutputPath;
        /// <summary>
        /// Static, so all instances share it. It is set by each load and at the start of each
        /// permitted save, before the write is attempted.
        /// </summary>
        private static AppSettings? _cachedSettings;
        /// <summary>
        /// Static. True after an existing file failed to load, which makes TrySaveSettingsCore
        /// refuse to write. It is reset at the start of every non-cached load.
        /// </summary>
        private static bool _settingsLoadFailed;

        public SettingsService()
        {
            var appDataBase = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _appDataFolderPath = Path.Combine(appDataBase, CanonicalAppDataFolderName);
            _legacySettingsFilePath = Path.Combine(appDataBase, LegacyAppDataFolderName, "settings.json");
            
            // The folder must exist before the legacy copy below, because File.Copy does not
            // create the target directory.
            if (!Directory.Exists(_appDataFolderPath))
            {
                Directory.CreateDirectory(_appDataFolderPath);
            }
            
            _settingsFilePath = Path.Combine(_appDataFolderPath, "settings.json");
            // Must run after _settingsFilePath is assigned, since it checks and writes that path.
            MigrateLegacySettingsFileIfNeeded();

            var musicFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            // The default output path for recordings, used for new files, recovery defaults and
            // blank OutputPath values.
            _defaultOutputPath = Path.Combine(musicFolder, "Cinch Recordings");
        }

        /// <summary>
        /// Copies only when the canonical file is absent and the legacy one exists, and never
        /// overwrites. Failures are only logged, so construction still completes and LoadSettings
        /// sees whatever file is present.
        /// </summary>
        private void MigrateLegacySettingsFileIfNeeded()
        {
            try
            {
                if (File.Exists(_settingsFilePath))
                {
                    return;
                }

                if (!File.Exists(_legacySettingsFilePath))
                {
                    return;
                }

                File.Copy(_legacySettingsFilePath, _settingsFilePath, overwrite: false);
                LogService.Info("[Settings] Migrated settings from legacy folder to canonical folder: " + _legacySettingsFilePath + " -> " + _settingsFilePath);
            }
            catch (Exception ex)
            {
                LogService.Warning("[Settings] Failed to migrate legacy settings file: " + ex.Message);
            }
        }

        public AppSettings LoadSettings(bool forceReload = false)
        {
            // Falls back to "0.0.0" when the assembly has no version; the upgrade-default methods
            // receive this string.
            var currentAppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";

            // Return cached settings unless forced to reload
            if (_cachedSettings != null && !forceReload)
            {
                return _cachedSettings;
            }

            // Cleared before each real load, so a forced reload that succeeds lifts a save block
            // left by an earlier failure.
            _settingsLoadFailed = false;
            var settingsFileAlreadyExisted = File.Exists(_settingsFilePath);
            // First run: defaults get upgrade defaults and profile correction, then are saved,
            // which creates the encrypted file, and are cached.
            if (!settingsFileAlreadyExisted)
            {
                var defaultSettings = new AppSettings
                {
                    OutputPath = _defaultOutputPath
                };
                defaultSettings.ApplyLatestDefaultsOnUpgrade(currentAppVersion);
                defaultSettings.ValidateAndCorrectProfiles();
                SaveSettings(defaultSettings);
                _cachedSettings = defaultSettings;
                return defaultSettings;
            }

            try
            {
                var fileContent = File.ReadAllText(_settingsFilePath);
                // Captured once, because later steps use it to decide which saves to make. A
                // plain-text file is always rewritten in encrypted form.
                bool isEncrypted = ConfigurationEncryption.IsEncrypted(fileContent);
                
                string json;
                if (ConfigurationEncryption.IsEncrypted(fileContent))
                {
                    LogService.Info("[Settings] Encrypted configuration detected, decrypting...");
                    try
                    {
                        json = ConfigurationEncryption.Decrypt(fileContent);
                        LogService.Info("[Settings] Configuration decrypted successfully");
                    }
                    catch (Exception decryptEx)
                    {
                        LogService.Error("[Settings] Decryption failed, configuration may be corrupted", decryptEx);
                        _settingsLoadFailed = true;
                        var recoveryDefaults = new AppSettings
                        {
                            OutputPath = _defaultOutputPath
                        };
                        _cachedSettings = recoveryDefaults;
                        return recoveryDefaults;
                    }
                }
                else
                {
                    LogService.Info("[Settings] Plain text configuration detected, will migrate to encrypted format");
                    json = fileContent;
                }

                bool settingsChanged = false;

                try
                {
                    // Voice output defaults under the Documents folder, while the recording
                    // default is under the Music folder.
                    var defaultVoiceOutputPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        "Cinch Recordings");
                    var migration = PrivoTra.Core.Services.SettingsMigrator.Migrate(
                        json,
                        _defaultOutputPath,
                        defaultVoiceOutputPath);
                    if (migration.Changed)
                    {
                        // Migrated JSON replaces the file content only when SettingsMigrator
                        // reports a change. settingsChanged then leads to the save near the end
                        // for encrypted files.
                        json = migration.Json;
                        settingsChanged = true;
                    }
                }
                catch
                {
                    // Migration is best-effort; the unmigrated content is used if it fails.
                }

                // Newtonsoft returns null for content such as the literal "null". The throw routes
                // that case to the outer catch, which treats it as a failed load.
                var settings = JsonConvert.DeserializeObject<AppSettings>(json);
                if (settings == null)
                    throw new JsonSerializationException("Settings did not contain a configuration object.");

                // Ensure output path is valid
                if (string.IsNullOrWhiteSpace(settings.OutputPath))
                {
                    settings.OutputPath = _defaultOutputPath;
                }

                // Normalization of legacy language settings.
                var languageNormalized = PrivoTra.Services.AppLanguageService.NormalizeSettings(settings);
                // The normalization result also feeds the save decisions below.
                if (languageNormalized)
                {
                    LogService.Info(
                        $"[I18N] Normalized language settings during load. " +
                        $"LanguageMode={settings.LanguageMode}, " +
                        $"SelectedLanguage={settings.SelectedLanguage ?? "null"}, " +
                        $"EffectiveLanguage={settings.Language}");
                }

                // Cover strategy is now single-mode: always network-first.
                var coverStrategyNormalized = false;
                if (settings.CoverOverride != Core.Models.CoverGlobalOverride.None)
                {
                    // Any stored override is reset to None, and the flag makes the change persist.
                    settings.CoverOverride = Core.Models.CoverGlobalOverride.None;
                    coverStrategyNormalized = true;
                    LogService.Info("[Settings] Normalized cover strategy to default (network-first fallback).");
                }

                // Migration: Handle old format config (try to read old fields)
                try
                {
                    // Reads the raw, possibly migrated, JSON again to find top-level fields from
                    // the older layout alongside the typed object.
                    var jobj = JObject.Parse(json);
                    var hasOldFormat = jobj["IsActivated"] != null || 
                                       jobj["LicenseKey"] != null || 
                                       jobj["TotalRecordedCount"] != null;
                    
                    bool migrated = false;
                    if (hasOldFormat)
                    {
                        LogService.Info("[Settings] Detected old format config, migrating to encrypted format...");
                        
                        // Migrate old fields if new fields are not set
                        if (jobj["IsActivated"] != null && !settings.IsActivated)
                        {
                            // Each old field is copied only while the typed value is still at its
                            // default (false, empty or 0), so a value already set is never
                            // replaced.
                            var oldValue = jobj["IsActivated"]?.ToObject<bool>();
                            if (oldValue.HasValue)
                            {
                                settings.IsActivated = oldValue.Value;
                                LogService.Info("[Settings] Migrated IsActivated from plain text");
                                migrated = true;
                            }
                        }
                        
                        if (jobj["LicenseKey"] != null && string.IsNullOrEmpty(settings.LicenseKey))
                        {
                            var oldValue = jobj["LicenseKey"]?.ToObject<string?>();
                            if (!string.IsNullOrEmpty(oldValue))
                            {
                                settings.LicenseKey = oldValue;
                                LogService.Info("[Settings] Migrated LicenseKey from plain text");
                                migrated = true;
                            }
                        }
                        
                        if (jobj["TotalRecordedCount"] != null && settings.TotalRecordedCount == 0)
                        {
                            var oldValue = jobj["TotalRecordedCount"]?.ToObject<int>();
                            if (oldValue.HasValue)
                            {
                                settings.TotalRecordedCount = oldValue.Value;
                                LogService.Info("[Settings] Migrated TotalRecordedCount from plain text");
                                migrated = true;
                            }
                        }
                    }

                    // Requiring isEncrypted means a plain-text file is saved once, by the block
                    // below, rather than twice.
                    bool shouldPersistMigration = (migrated || languageNormalized || coverStrategyNormalized)
                        && isEncrypted;

                    if (shouldPersistMigration)
                    {
                        SaveSettings(settings);
                        LogService.Info("[Settings] Migration complete");
                    }

                    // 如果之前是明文格式，现在保存为加密格式
                    if (!isEncrypted)
                    {
                        // Any plain-text file is rewritten encrypted here, whether or not anything
                        // was migrated. If parsing above throws, the catch skips this step.
                        LogService.Info("[Settings] Converting plain text to encrypted format");
                        SaveSettings(settings);
                        LogService.Info("[Settings] Conversion complete");
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error("[Settings] Error during config migration", ex);
                }

                // Migration: Profile validation and flag setup
                bool profileNeedsCorrection = ValidateAndDetectProfileCorrection(settings);
                // The notice flag is set and saved, so the correction is recorded with the
                // settings.
                if (profileNeedsCorrection)
                {
                    settings.PendingProfileCorrectionNotice = true;
                    LogService.Info("[Settings] Profile values were auto-corrected during load");
                    SaveSettings(settings);
                }

                // Returns true only when it changed values for this version; each such change is
                // saved at once.
                if (settings.ApplyLatestDefaultsOnUpgrade(currentAppVersion))
                {
                    LogService.Info($"[Settings] Applied latest default settings for app version {currentAppVersion}");
                    SaveSettings(settings);
                }

                // MigrateSettings does not save; its profile replacements reach disk only through
                // a later save.
                MigrateSettings(settings);
                if (settings.ApplyLatestExpertDefaultsOnUpgrade(currentAppVersion))
                {
                    LogService.Info($"[Settings] Applied Expert defaults migration for app version {currentAppVersion}");
                    SaveSettings(settings);
                }

                // Persists SettingsMigrator, language or cover changes for files that were already
                // encrypted. Plain-text files were rewritten above.
                if ((settingsChanged || languageNormalized || coverStrategyNormalized) && isEncrypted)
                {
                    SaveSettings(settings);
                }

                _cachedSettings = settings;
                return settings;
            }
            catch (Exception ex)
            {
                // Any read, parse or migration error ends here. The block flag is set and the
                // returned defaults are corrected but deliberately not saved.
                _settingsLoadFailed = true;
                LogService.Error("[Settings] Existing configuration could not be loaded; writes are disabled to preserve trial usage.", ex);
                var recoveryDefaults = new AppSettings
                {
                    OutputPath = _defaultOutputPath
                };
                recoveryDefaults.ApplyLatestDefaultsOnUpgrade(currentAppVersion);
                recoveryDefaults.ValidateAndCorrectProfiles();
                _cachedSettings = recoveryDefaults;
                return recoveryDefaults;
            }
        }

        public void SaveSettings(AppSettings settings)
        {
            // Logs instead of throwing; callers that need the outcome use TrySaveSettings.
            if (!TrySaveSettings(settings, out var error))
            {
                LogService.Error($"Failed to save settings: {error}");
            }
        }
        
        /// <summary>
        /// 校验并自动修正档位，检测是否需要通知
        /// </summary>
        private static bool ValidateAndDetectProfileCorrection(AppSettings settings)
        {
            // Copies are taken first because ValidateAndCorrectProfiles mutates the settings in
            // place. Doubles are compared within 1e-12, so a threshold left at 0.001 counts as
            // unchanged.
            var beforeTraditional = SnapshotProfile(settings.TraditionalProfile);
            var beforeSmtc = SnapshotProfile(settings.SmtcProfile);
            var beforeGlobalMinDuration = settings.MinSongDurationSeconds;
            var beforeGlobalDiscard = settings.DiscardShortSeconds;
            var beforeGlobalThreshold = settings.SilenceThreshold;
            var beforeGlobalSilence = settings.SilenceDurationMs;

            settings.ValidateAndCorrectProfiles();

            return
                !ProfileSnapshotEquals(beforeTraditional, settings.TraditionalProfile) ||
                !ProfileSnapshotEquals(beforeSmtc, settings.SmtcProfile) ||
                beforeGlobalMinDuration != settings.MinSongDurationSeconds ||
                beforeGlobalDiscard != settings.DiscardShortSeconds ||
                Math.Abs(beforeGlobalThreshold - settings.SilenceThreshold) > 1e-12 ||
                beforeGlobalSilence != settings.SilenceDurationMs;
        }

        private static Core.Models.RecordingProfile SnapshotProfile(Core.Models.RecordingProfile? profile)
        {
            profile ??= new Core.Models.RecordingProfile();
            // A detached copy of the seven compared fields, so later changes to the live profile
            // cannot alter the snapshot. A null profile becomes a default-constructed one.
            return new Core.Models.RecordingProfile
            {
                MinSongDurationSeconds = profile.MinSongDurationSeconds,
                DiscardShortSeconds = profile.DiscardShortSeconds,
                SilenceThreshold = profile.SilenceThreshold,
                SilenceDurationMs = profile.SilenceDurationMs,
                LeadingPaddingMs = profile.LeadingPaddingMs,
                TrailingPaddingMs = profile.TrailingPaddingMs,
                RecordingGainDb = profile.RecordingGainDb
            };
        }

        private static bool ProfileSnapshotEquals(Core.Models.RecordingProfile expected, Core.Models.RecordingProfile? actual)
        {
            // A null profile is treated the same way SnapshotProfile treats it.
            actual ??= new Core.Models.RecordingProfile();
            return expected.MinSongDurationSeconds == actual.MinSongDurationSeconds
                && expected.DiscardShortSeconds == actual.DiscardShortSeconds
                && Math.Abs(expected.SilenceThreshold - actual.SilenceThreshold) < 1e-12
                && expected.SilenceDurationMs == actual.SilenceDurationMs
                && expected.LeadingPaddingMs == actual.LeadingPaddingMs
                && expected.TrailingPaddingMs == actual.TrailingPaddingMs
                && Math.Abs(expected.RecordingGainDb - actual.RecordingGainDb) < 1e-12;
        }

        public bool TrySaveSettings(AppSettings settings, out string? error)
        {
            // Settings writes are serialized because the settings file is
            // rewritten as a whole document.
            lock (_settingsSaveLock)
            {
                // Returns false with a message instead of throwing, both when saving is blocked
                // and when the write fails.
                return TrySaveSettingsCore(settings, out error);
            }
        }

        /// <summary>
        /// The lock is per instance, while the cache and the load-failed flag are static.
        /// </summary>
        private readonly object _settingsSaveLock = new();

        private bool TrySaveSettingsCore(AppSettings settings, out string? error)
        {
            // Blocks every save after a failed load, so recovery defaults cannot replace a file
            // that may still be restorable.
            if (_settingsLoadFailed)
            {
                error = "Existing configuration could not be loaded safely. Restore it and reload before saving.";
                return false;
            }
            error = null;
            try
            {
                // The cache is updated before writing, so it holds the passed object even when the
                // write then fails.
                _cachedSettings = settings;
                
                if (!Directory.Exists(settings.OutputPath))
                {
                    // Creating the output directory is part of the save. An invalid OutputPath
                    // makes the whole save fail through the catch.
                    Directory.CreateDirectory(settings.OutputPath);
                }
                
                // Save in encrypted format
                var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                // The entire document is encrypted and written in one call, matching the
                // whole-file rewrite noted above.
                var encrypted = ConfigurationEncryption.Encrypt(json);
                PrivoTra.Core.Services.AtomicTextFile.Write(_settingsFilePath, encrypted);
                
                LogService.Info("[Settings] Configuration saved in encrypted format");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                LogService.Error("Failed to save settings", ex);
                return false;
            }
        }
        
        private void MigrateSettings(AppSettings settings)
        {
            // 版本 0 -> 版本 1 迁移：应用推荐静音
            if (settings.ConfigVersion < 1)
            {
                // Only runs for ConfigVersion below 1. Both profiles are replaced wholesale, so
                // padding and gain take the RecordingProfile defaults; SMTC gets 15000 ms of
                // silence against 500 ms for Traditional.
                LogService.Info("[Settings] Migrating config from v0 to v1...");
                
                // 应用 Traditional 推荐静音
                settings.TraditionalProfile = new Core.Models.RecordingProfile
                {
                    MinSongDurationSeconds = 5,
                    DiscardShortSeconds = 5,
                    SilenceThreshold = 0.001,
                    SilenceDurationMs = 500
                };
                
                // 应用 SMTC 推荐静音
                settings.SmtcProfile = new Core.Models.RecordingProfile
                {
                    MinSongDurationSeconds = 5,
                    DiscardShortSeconds = 5,
                    SilenceThreshold = 0.001,
                    SilenceDurationMs = 15000
                };
                
                LogService.Info("[Settings] v1 Migration complete: Applied recommended recording profiles");
            }
        }
    }
}
