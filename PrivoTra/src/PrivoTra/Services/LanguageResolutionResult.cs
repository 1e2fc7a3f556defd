namespace PrivoTra.Services;

/// <summary>
/// Outcome of resolving the UI language from the system culture and the saved choice.
/// </summary>
public sealed class LanguageResolutionResult
{
    public string SystemCulture { get; init; } = string.Empty;
    /// <summary>
    /// Defaults keep an unfilled result usable: DefaultLanguage in system mode, with no manual
    /// selection and no fallback reason.
    /// </summary>
    public string ResolvedLanguage { get; init; } = AppLanguageService.DefaultLanguage;
    public string LanguageMode { get; init; } = AppLanguageService.SystemMode;
    public string? SelectedLanguage { get; init; }
    public string? FallbackReason { get; init; }
    public bool UsedManualSelection { get; init; }
    public bool SettingsChanged { get; init; }
}
