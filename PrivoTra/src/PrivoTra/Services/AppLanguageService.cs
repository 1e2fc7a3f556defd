/*
 * Decides which UI language the app uses and keeps the language fields of AppSettings consistent
 * with that choice. ResolveStartupLanguage first runs NormalizeSettings to repair or migrate the
 * stored mode, selection and language. It then either honours a manual selection or maps the
 * current UI culture onto one of the eight supported codes. ApplyManualSelection and
 * ApplyFollowSystemSelection switch modes later. Each entry point returns a
 * LanguageResolutionResult whose SettingsChanged flag says whether the mutated settings object now
 * differs from what was passed in.
 */
using System.Globalization;

namespace PrivoTra.Services;

public static class AppLanguageService
{
    public const string SystemMode = "System";
    public const string ManualMode = "Manual";
    public const string FollowSystemOptionTag = "__FOLLOW_SYSTEM__";
    /// <summary>
    /// Fallback for every unresolvable case; the system-culture mapping also uses it as its "no
    /// specific match" value.
    /// </summary>
    public const string DefaultLanguage = "en-US";

    /// <summary>
    /// The set compares without regard to case, so Contains accepts "EN-us";
    /// NormalizeSupportedLanguage scans it to recover the canonical spelling.
    /// </summary>
    private static readonly HashSet<string> SupportedLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        "en-US",
        "zh-CN",
        "ja-JP",
        "fr-FR",
        "de-DE",
        "es-ES",
        "it-IT",
        "pt-PT"
    };

    public static IReadOnlyCollection<string> GetSupportedLanguages() => SupportedLanguages;

    /// <summary>
    /// Snapshots the three fields before normalising, so SettingsChanged also covers edits made by
    /// NormalizeSettings. Example: mode "manual", SelectedLanguage "ja-jp", Language null.
    /// NormalizeSettings writes Manual and Language "en-US" but keeps "ja-jp", since the compare
    /// ignores case. The manual branch then resolves "ja-JP" and rewrites Language, giving ja-JP
    /// with SettingsChanged true.
    /// </summary>
    public static LanguageResolutionResult ResolveStartupLanguage(AppSettings settings)
    {
        // A null argument is replaced by a fresh instance, so in that case the caller never sees
        // the edits; the returned result still describes the resolution.
        settings ??= new AppSettings();

        var originalMode = settings.LanguageMode ?? string.Empty;
        var originalSelectedLanguage = settings.SelectedLanguage;
        var originalLanguage = settings.Language ?? string.Empty;
        var migrationChanged = NormalizeSettings(settings);
        var systemCulture = GetSystemCultureName();
        string resolvedLanguage;
        string? fallbackReason = null;
        bool usedManualSelection = false;

        if (IsManualMode(settings.LanguageMode))
        {
            usedManualSelection = true;
            // Fallback chain: the explicit selection, then the Language field, then en-US.
            resolvedLanguage = NormalizeSupportedLanguage(settings.SelectedLanguage)
                ?? NormalizeSupportedLanguage(settings.Language)
                ?? DefaultLanguage;

            if (!string.Equals(settings.SelectedLanguage, resolvedLanguage, StringComparison.OrdinalIgnoreCase))
            {
                settings.SelectedLanguage = resolvedLanguage;
                migrationChanged = true;
            }
        }
        else
        {
            // In system mode the selection is cleared and the mode is written in canonical form;
            // these writes do not set migrationChanged but are caught by the snapshot comparison
            // below.
            resolvedLanguage = ResolveSystemLanguage(systemCulture, out fallbackReason);
            settings.SelectedLanguage = null;
            settings.LanguageMode = SystemMode;
        }

        // Language always ends up holding the resolved code in either mode.
        if (!string.Equals(settings.Language, resolvedLanguage, StringComparison.OrdinalIgnoreCase))
        {
            settings.Language = resolvedLanguage;
            migrationChanged = true;
        }

        // The snapshot comparisons add the system-branch writes, which change fields without
        // flagging them.
        var settingsChanged = migrationChanged
            || !string.Equals(originalMode, settings.LanguageMode, StringComparison.Ordinal)
            || !string.Equals(originalSelectedLanguage, settings.SelectedLanguage, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(originalLanguage, settings.Language, StringComparison.OrdinalIgnoreCase);

        return new LanguageResolutionResult
        {
            SystemCulture = systemCulture,
            ResolvedLanguage = resolvedLanguage,
            LanguageMode = settings.LanguageMode ?? SystemMode,
            SelectedLanguage = settings.SelectedLanguage,
            FallbackReason = fallbackReason,
            UsedManualSelection = usedManualSelection,
            SettingsChanged = settingsChanged
        };
    }

    /// <summary>
    /// An unsupported or blank code becomes en-US instead of failing, e.g. "ko-KR" stores Manual,
    /// en-US, en-US. Each field is rewritten only if it differs, so reselecting the current
    /// language returns SettingsChanged false, and FallbackReason stays null.
    /// </summary>
    public static LanguageResolutionResult ApplyManualSelection(AppSettings settings, string languageCode)
    {
        settings ??= new AppSettings();
        var normalizedLanguage = NormalizeSupportedLanguage(languageCode) ?? DefaultLanguage;
        var changed = false;

        if (!string.Equals(settings.LanguageMode, ManualMode, StringComparison.Ordinal))
        {
            settings.LanguageMode = ManualMode;
            changed = true;
        }

        if (!string.Equals(settings.SelectedLanguage, normalizedLanguage, StringComparison.OrdinalIgnoreCase))
        {
            settings.SelectedLanguage = normalizedLanguage;
            changed = true;
        }

        if (!string.Equals(settings.Language, normalizedLanguage, StringComparison.OrdinalIgnoreCase))
        {
            settings.Language = normalizedLanguage;
            changed = true;
        }

        return new LanguageResolutionResult
        {
            SystemCulture = GetSystemCultureName(),
            ResolvedLanguage = normalizedLanguage,
            LanguageMode = settings.LanguageMode ?? ManualMode,
            SelectedLanguage = settings.SelectedLanguage,
            UsedManualSelection = true,
            SettingsChanged = changed
        };
    }

    /// <summary>
    /// Unlike the manual path, this writes all three fields unconditionally and derives
    /// SettingsChanged only from before/after snapshots, so a stored mode that differs only in
    /// case, such as "system", counts as a change.
    /// </summary>
    public static LanguageResolutionResult ApplyFollowSystemSelection(AppSettings settings)
    {
        settings ??= new AppSettings();
        var originalMode = settings.LanguageMode ?? string.Empty;
        var originalSelectedLanguage = settings.SelectedLanguage;
        var originalLanguage = settings.Language ?? string.Empty;

        settings.LanguageMode = SystemMode;
        settings.SelectedLanguage = null;

        var systemCulture = GetSystemCultureName();
        var resolvedLanguage = ResolveSystemLanguage(systemCulture, out var fallbackReason);
        settings.Language = resolvedLanguage;

        return new LanguageResolutionResult
        {
            SystemCulture = systemCulture,
            ResolvedLanguage = resolvedLanguage,
            LanguageMode = settings.LanguageMode ?? SystemMode,
            SelectedLanguage = settings.SelectedLanguage,
            FallbackReason = fallbackReason,
            UsedManualSelection = false,
            SettingsChanged = !string.Equals(originalMode, settings.LanguageMode, StringComparison.Ordinal)
                || !string.Equals(originalSelectedLanguage, settings.SelectedLanguage, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(originalLanguage, settings.Language, StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Repairs settings in place and returns whether anything changed. In manual mode an
    /// unsupported selection falls back to the normalised Language; in system mode any selection is
    /// dropped. Language always becomes a supported code.
    /// </summary>
    public static bool NormalizeSettings(AppSettings settings)
    {
        settings ??= new AppSettings();

        var changed = false;
        // Computed before any edits, so the manual-selection fallback and the final Language write
        // use the same value.
        var normalizedLanguage = NormalizeSupportedLanguage(settings.Language) ?? DefaultLanguage;

        if (string.IsNullOrWhiteSpace(settings.LanguageMode))
        {
            // Migration from settings with no mode: this tests the raw Language, so even an
            // unsupported value such as "xx" yields Manual, and the selection then falls back to
            // en-US.
            settings.LanguageMode = string.IsNullOrWhiteSpace(settings.Language) ? SystemMode : ManualMode;
            changed = true;
        }
        else
        {
            // Any mode other than a case-insensitive "Manual" becomes System, e.g. "Auto" becomes
            // "System".
            var normalizedMode = NormalizeMode(settings.LanguageMode);
            if (!string.Equals(settings.LanguageMode, normalizedMode, StringComparison.Ordinal))
            {
                settings.LanguageMode = normalizedMode;
                changed = true;
            }
        }

        if (IsManualMode(settings.LanguageMode))
        {
            var normalizedSelectedLanguage = NormalizeSupportedLanguage(settings.SelectedLanguage) ?? normalizedLanguage;
            // Because the compare ignores case, a selection like "fr-fr" is kept as is and not
            // rewritten to canonical casing.
            if (!string.Equals(settings.SelectedLanguage, normalizedSelectedLanguage, StringComparison.OrdinalIgnoreCase))
            {
                settings.SelectedLanguage = normalizedSelectedLanguage;
                changed = true;
            }
        }
        else if (settings.SelectedLanguage != null)
        {
            settings.SelectedLanguage = null;
            changed = true;
        }

        if (!string.Equals(settings.Language, normalizedLanguage, StringComparison.OrdinalIgnoreCase))
        {
            settings.Language = normalizedLanguage;
            changed = true;
        }

        return changed;
    }

    public static string NormalizeMode(string? mode)
        => IsManualMode(mode) ? ManualMode : SystemMode;

    public static bool IsManualMode(string? mode)
        => string.Equals(mode, ManualMode, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank input is rejected before the case-insensitive set lookup.
    /// </summary>
    public static bool IsSupportedLanguage(string? languageCode)
        => !string.IsNullOrWhiteSpace(languageCode) && SupportedLanguages.Contains(languageCode);

    /// <summary>
    /// Returns the canonical spelling for a case-insensitive match, e.g. "ZH-cn" gives "zh-CN", or
    /// null when the code is blank or unsupported; callers chain fallbacks on that null with ??.
    /// </summary>
    public static string? NormalizeSupportedLanguage(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return null;
        }

        foreach (var supportedLanguage in SupportedLanguages)
        {
            if (string.Equals(supportedLanguage, languageCode, StringComparison.OrdinalIgnoreCase))
            {
                return supportedLanguage;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries an exact supported code first, then maps the culture's two-letter language, e.g.
    /// "fr-CA" to "fr" to "fr-FR". English cultures and unlisted languages return en-US with an
    /// UnsupportedSystemCulture reason, so "en-GB" reports a fallback. Only an exact en-US match or
    /// a mapped non-English language leaves the reason null.
    /// </summary>
    public static string ResolveSystemLanguage(string? systemCulture, out string? fallbackReason)
    {
        fallbackReason = null;

        if (string.IsNullOrWhiteSpace(systemCulture))
        {
            fallbackReason = "SystemCultureEmpty";
            return DefaultLanguage;
        }

        var exactMatch = NormalizeSupportedLanguage(systemCulture);
        if (exactMatch != null)
        {
            return exactMatch;
        }

        try
        {
            // GetCultureInfo can throw for names the runtime does not recognise; the catch below
            // turns that into en-US with a SystemCultureParseFailed reason.
            var culture = CultureInfo.GetCultureInfo(systemCulture);
            var twoLetterLanguage = culture.TwoLetterISOLanguageName;
            var mapped = twoLetterLanguage switch
            {
                "zh" => "zh-CN",
                "en" => DefaultLanguage,
                "ja" => "ja-JP",
                "fr" => "fr-FR",
                "de" => "de-DE",
                "es" => "es-ES",
                "it" => "it-IT",
                "pt" => "pt-PT",
                _ => DefaultLanguage
            };

            // en-US doubles as the "no mapping" value, so a mapped English culture drops through
            // to the unsupported-culture fallback.
            if (!string.Equals(mapped, DefaultLanguage, StringComparison.OrdinalIgnoreCase))
            {
                return mapped;
            }
        }
        catch
        {
            fallbackReason = $"SystemCultureParseFailed:{systemCulture}";
            return DefaultLanguage;
        }

        fallbackReason = $"UnsupportedSystemCulture:{systemCulture}";
        return DefaultLanguage;
    }

    /// <summary>
    /// Returns an empty string instead of throwing; the invariant UI culture also has an empty
    /// name, and ResolveSystemLanguage reports both as SystemCultureEmpty.
    /// </summary>
    public static string GetSystemCultureName()
    {
        try
        {
            return CultureInfo.CurrentUICulture?.Name ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Unsupported or blank codes fall to the English key, as en-US does.
    /// </summary>
    public static string GetLanguageResourceKey(string? languageCode)
        => NormalizeSupportedLanguage(languageCode) switch
        {
            "zh-CN" => "LangNameChinese",
            "ja-JP" => "LangNameJapanese",
            "fr-FR" => "LangNameFrench",
            "de-DE" => "LangNameGerman",
            "es-ES" => "LangNameSpanish",
            "it-IT" => "LangNameItalian",
            "pt-PT" => "LangNamePortuguese",
            _ => "LangNameEnglish"
        };
}
