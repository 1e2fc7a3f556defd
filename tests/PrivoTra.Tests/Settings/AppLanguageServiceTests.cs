using System.Globalization;
using PrivoTra.Services;
using Xunit;

namespace PrivoTra.Tests.Settings;

public class AppLanguageServiceTests
{
    /// <summary>
    /// pt-BR is not offered itself but resolves to pt-PT by its language. ru-RU has no match, so it
    /// falls back to en-US and reports why.
    /// </summary>
    [Theory]
    [InlineData("Manual", "de-DE", "fr-FR", "ja-JP", "de-DE", null)]                       // manual choice wins
    [InlineData("Manual", "xx-XX", "fr-FR", "ja-JP", "fr-FR", null)]                       // unsupported choice: saved language
    [InlineData("System", null, "en-US", "pt-BR", "pt-PT", null)]                          // system culture by its language
    [InlineData("System", null, "de-DE", "ru-RU", "en-US", "UnsupportedSystemCulture:ru-RU")] // fallback
    public void Start_up_language_follows_the_saved_choice_or_the_system_culture(
        string mode, string? selected, string language, string systemCulture, string expected, string? fallback)
    {
        var settings = new AppSettings { LanguageMode = mode, SelectedLanguage = selected!, Language = language };
        // CurrentUICulture is changed for the resolver and put back in finally, so later tests see
        // the original culture.
        var previous = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo(systemCulture);
        try
        {
            var result = AppLanguageService.ResolveStartupLanguage(settings);

            Assert.Equal(expected, result.ResolvedLanguage);
            // The resolver also writes the resolved language back into the settings.
            Assert.Equal(expected, settings.Language);
            Assert.Equal(fallback, result.FallbackReason);
            Assert.Equal(mode == "Manual", result.UsedManualSelection);
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }

    [Fact]
    public void A_manual_change_of_language_is_recorded_and_kept_at_the_next_start()
    {
        var settings = new AppSettings { LanguageMode = "System", Language = "en-US" };

        // Mixed-case input such as "IT-it" is normalised to "it-IT".
        var change = AppLanguageService.ApplyManualSelection(settings, "IT-it");

        Assert.True(change.SettingsChanged);
        Assert.Equal("it-IT", change.ResolvedLanguage);
        Assert.Equal(("Manual", "it-IT", "it-IT"), (settings.LanguageMode, settings.SelectedLanguage, settings.Language));

        var atStart = AppLanguageService.ResolveStartupLanguage(settings);
        Assert.Equal("it-IT", atStart.ResolvedLanguage);
        // With the manual choice already saved, the next start changes nothing.
        Assert.False(atStart.SettingsChanged);
    }
}
