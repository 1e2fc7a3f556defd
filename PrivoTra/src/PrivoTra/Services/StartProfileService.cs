namespace PrivoTra;

/// <summary>
/// The recording profiles a start can use: the SMTC and the traditional profile of the settings, found by id.
/// </summary>
internal sealed class StartProfileService
{
    public const string SmtcProfileId = "Smtc";
    public const string TraditionalProfileId = "Traditional";

    private readonly AppSettings _settings;

    public StartProfileService(AppSettings settings)
    {
        _settings = settings;
    }

    public Core.Models.RecordingProfile? FindById(string id)
    {
        // Ids match ignoring case, so "smtc" finds the SMTC profile. Any other id returns null,
        // and either profile may itself be null.
        if (string.Equals(id, SmtcProfileId, StringComparison.OrdinalIgnoreCase))
            return _settings.SmtcProfile;
        if (string.Equals(id, TraditionalProfileId, StringComparison.OrdinalIgnoreCase))
            return _settings.TraditionalProfile;
        return null;
    }

    // The profile the app records with by default: SMTC when it is on, else the traditional one.
    public Core.Models.RecordingProfile? GetDefaultProfileForAppExperience()
    {
        return _settings.EnableSmtc ? _settings.SmtcProfile : _settings.TraditionalProfile;
    }

    public Core.Models.RecordingProfile GetPreferredFallbackProfile()
    {
        // Never null: without a traditional profile a fresh default one is returned.
        return _settings.TraditionalProfile ?? AppSettings.CreateDefaultTraditionalProfile();
    }
}
