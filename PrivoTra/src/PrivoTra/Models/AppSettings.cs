using System;
using System.Collections.Generic;
using PrivoTra.Core;
using PrivoTra.Core.Models;
using PrivoTra.Services;

namespace PrivoTra;

/// <summary>
/// Application settings (settings.json): the core settings plus what the Windows app adds.
/// </summary>
public class AppSettings : AppSettingsBase
{
    public const string DefaultFilenamePattern = "%Artist% - %Title%";

    /// <summary>
    /// New instances are stamped with the latest config version, so
    /// ApplyLatestExpertDefaultsOnUpgrade returns false for them; a loaded file that carries a
    /// ConfigVersion replaces this stamp.
    /// </summary>
    public AppSettings()
    {
        // New settings start current; older files are migrated on load (SettingsMigrator, v0 Expert defaults).
        ConfigVersion = LatestConfigVersion;
        ProfileMigrated = true;
    }

    public CaptureFormatMode CaptureFormatMode { get; set; } = CaptureFormatMode.NativePreferred;
    public int FlacCompressionLevel { get; set; } = 5;
    public bool EnableLoudnessNormalization { get; set; }
    public string UnidentifiedFilenamePattern { get; set; } = FilenamePatternRules.DefaultUnidentifiedPattern;
    public bool OrganizeByDate { get; set; }

    public bool DisableAutomaticSongRecognition { get; set; }
    public bool EnableAutomaticSongSplitting { get; set; } = true;

    public bool RecordSelectedApplication { get; set; }
    public string RecordingApplicationPath { get; set; } = "";
    public int RecordingApplicationPid { get; set; }
    public long RecordingApplicationStartTicks { get; set; }

    public bool LastEditedSmtcProfileInUi { get; set; }
    public string? LastSelectedStartProfileId { get; set; }
    public bool PendingProfileCorrectionNotice { get; set; }

    public List<LibraryColumnLayoutSetting> LibraryColumnLayout { get; set; } = new();
    public bool CompactRecordingColumnWidthApplied { get; set; }
    public bool HasShownQuickTips { get; set; }

    public long TrialResetEpoch { get; set; }

    // The licence and trial members of AppSettingsBase are not stored in plain text: these hold them
    // encrypted through the platform's IEncryptionService.
    public string EncryptedIsActivated
    {
        // Each read encrypts the current IsActivated and each write decrypts into it; there is no
        // separate field, so the plain base member is the only stored value.
        get => CorePlatform.EncryptionService.EncryptBool(IsActivated);
        set => IsActivated = CorePlatform.EncryptionService.DecryptBool(value);
    }

    public string EncryptedLicenseEmail
    {
        get => CorePlatform.EncryptionService.Encrypt(LicenseEmail);
        set => LicenseEmail = CorePlatform.EncryptionService.Decrypt(value);
    }

    public string EncryptedLicenseKey
    {
        get => CorePlatform.EncryptionService.Encrypt(LicenseKey);
        set => LicenseKey = CorePlatform.EncryptionService.Decrypt(value);
    }

    public string EncryptedActivationFingerprint
    {
        get => CorePlatform.EncryptionService.Encrypt(ActivationFingerprint);
        set => ActivationFingerprint = CorePlatform.EncryptionService.Decrypt(value);
    }

    /// <summary>
    /// Counts use EncryptInt/DecryptInt, the flag EncryptBool/DecryptBool and the strings
    /// Encrypt/Decrypt; each getter and setter pair must use matching methods.
    /// </summary>
    public string EncryptedTotalRecordedCount
    {
        get => CorePlatform.EncryptionService.EncryptInt(TotalRecordedCount);
        set => TotalRecordedCount = CorePlatform.EncryptionService.DecryptInt(value);
    }

    public string EncryptedPendingTrialConsumptions
    {
        get => CorePlatform.EncryptionService.EncryptInt(PendingTrialConsumptions);
        set => PendingTrialConsumptions = CorePlatform.EncryptionService.DecryptInt(value);
    }

    /// <summary>App version whose defaults were last applied.</summary>
    public string DefaultsAppliedForVersion { get; set; } = "";

    public static Core.Models.RecordingProfile CreateDefaultTraditionalProfile() => Core.Models.RecordingProfile.CreateTraditionalDefault();

    public static Core.Models.RecordingProfile CreateDefaultSmtcProfile() => Core.Models.RecordingProfile.CreateSmtcDefault();

    /// <summary>
    /// On the first start of a new app version: fills in the defaults of settings left empty.
    /// Returns true when the settings changed and should be saved.
    /// </summary>
    public bool ApplyLatestDefaultsOnUpgrade(string appVersion)
    {
        // Ordinal exact match: this runs once per distinct version string, and again after any
        // change of version, a downgrade included.
        if (string.Equals(DefaultsAppliedForVersion, appVersion, StringComparison.Ordinal))
            return false;

        // Only empty or whitespace patterns are reset; patterns the user set are kept.
        if (string.IsNullOrWhiteSpace(FilenamePattern))
            FilenamePattern = DefaultFilenamePattern;
        if (string.IsNullOrWhiteSpace(UnidentifiedFilenamePattern))
            UnidentifiedFilenamePattern = FilenamePatternRules.DefaultUnidentifiedPattern;

        // Stamped and reported as changed even when no pattern was filled, so the version gets
        // saved and this does not run again for it.
        DefaultsAppliedForVersion = appVersion;
        return true;
    }

    /// <summary>
    /// Settings from an older config version are marked current; SettingsService.MigrateSettings has
    /// applied the recommended Expert profiles before. Returns true when the settings changed and should be saved.
    /// </summary>
    public bool ApplyLatestExpertDefaultsOnUpgrade(string appVersion)
    {
        // Only moves ConfigVersion up; a file with a higher version is left as it is.
        if (ConfigVersion >= LatestConfigVersion)
            return false;

        ConfigVersion = LatestConfigVersion;
        return true;
    }
}
