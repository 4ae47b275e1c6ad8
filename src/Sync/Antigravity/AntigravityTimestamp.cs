using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorteFen.Sync.Antigravity;

/// <summary>
/// LS may emit timestamps with more fractional digits than the Python pipeline's
/// <c>datetime.fromisoformat</c> accepts (6, microseconds). Truncate before parsing
/// to keep both byte-compatible.
/// </summary>
internal static class AntigravityTimestamp
{
    /// <summary>
    /// Keeps the first six fractional digits and drops the rest, so ".123456789" becomes ".123456".
    /// </summary>
    private static readonly Regex NanosToMicros =
        new(@"\.(\d{6})\d+", RegexOptions.Compiled);

    public static DateTimeOffset Parse(string? iso)
    {
        // MinValue is the sentinel for a missing or unparsable timestamp, and every formatter
        // checks for it.
        if (string.IsNullOrEmpty(iso)) return DateTimeOffset.MinValue;

        var normalized = NanosToMicros.Replace(iso, ".$1");
        return DateTimeOffset.TryParse(
            normalized,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed)
            ? parsed
            : DateTimeOffset.MinValue;
    }

    /// <summary>Relative delta like "[t+42.1s]". Empty when either anchor is absent.</summary>
    public static string FormatRelative(DateTimeOffset step, DateTimeOffset anchor)
    {
        if (step == DateTimeOffset.MinValue || anchor == DateTimeOffset.MinValue) return string.Empty;
        var seconds = (step - anchor).TotalSeconds;
        // A negative delta (a step stamped before its anchor) is shown as empty, never as "t+-…".
        return seconds >= 0 ? $"[t+{seconds.ToString("F1", CultureInfo.InvariantCulture)}s]" : string.Empty;
    }

    /// <summary>Local HH:mm for the turn header.</summary>
    public static string FormatClock(DateTimeOffset ts, bool alreadyLocal = false) =>
        ts == DateTimeOffset.MinValue
            ? string.Empty
            : (alreadyLocal ? ts.DateTime : ts.LocalDateTime).ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Normalizes LS's thinking_duration strings ("9.000548000s", "0s") to a compact "9.0s".
    /// Returns the raw input on any parse failure so we don't silently hide data.
    /// </summary>
    public static string FormatThinkingDuration(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return "?";
        // Trailing "s" is removed before parsing, so "9.000548000s" becomes "9.000548" and renders
        // as "9.0s".
        var trimmed = raw.TrimEnd('s').Trim();
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d.ToString("F1", CultureInfo.InvariantCulture) + "s"
            : raw;
    }
}
