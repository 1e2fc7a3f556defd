/*
 * Two WPF value converters show persisted English schedule strings in the current UI language.
 * Each maps a known string to a resource key and looks it up in the application's resources. It
 * falls back to the original text when the string is unknown, there is no application, or the
 * resource is missing or blank. Both are one-way: ConvertBack returns Binding.DoNothing, so the
 * bound source is left unchanged.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace PrivoTra;

/// <summary>Localizes values persisted in the stable English schedule format.</summary>
public sealed class ScheduleStatusDisplayConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        var text = value?.ToString() ?? string.Empty;
        // Matching is exact and case-sensitive; any other value, including the empty text produced
        // from null, is shown as is.
        var key = text switch
        {
            "Pending" => "ScheduleStatusPending",
            "Running" => "ScheduleStatusRunning",
            "Stopped (Manual)" => "ScheduleStatusStoppedManual",
            "Done" => "ScheduleStatusDone",
            "Expired" => "ScheduleStatusExpired",
            "Skipped (Missed)" => "ScheduleStatusSkippedMissed",
            "Skipped (Overlap)" => "ScheduleStatusSkippedOverlap",
            "Skipped (Busy)" => "ScheduleStatusSkippedBusy",
            "Failed to Start" => "ScheduleStatusFailedStart",
            "Disabled" => "ScheduleStatusDisabled",
            _ => string.Empty
        };
        if (string.IsNullOrEmpty(key))
            return text;
        return Application.Current?.TryFindResource(key) is string localized && !string.IsNullOrWhiteSpace(localized)
            ? localized
            : text;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>Displays the one-time recurrence sentinel with its translated word.</summary>
public sealed class ScheduleRecurrenceDisplayConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        var text = value?.ToString() ?? string.Empty;
        // Unlike the status converter, this match ignores case, so "once today" is also
        // translated.
        if (!string.Equals(text, "Once Today", StringComparison.OrdinalIgnoreCase))
            return text;
        return Application.Current?.TryFindResource("ScheduleRecurrenceOnceToday") is string localized &&
            !string.IsNullOrWhiteSpace(localized)
            ? localized
            : text;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
