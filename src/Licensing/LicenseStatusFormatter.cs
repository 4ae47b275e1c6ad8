using System;
using System.Globalization;
using TorteFen.Licensing.Models;

namespace TorteFen.Licensing;

/// <summary>
/// Pure formatter that turns a <see cref="LicenseStatus"/> + a cached
/// <see cref="LicenseCacheRecord"/> into the license chip's display state
/// (label / detail / tooltip / palette).
///
/// Every public method:
/// (1) takes its inputs as method arguments only (no clock reads,
///     no singleton access, no I/O);
/// (2) returns a new <see cref="LicenseChipState"/> value, with no ref /
///     out parameters mutated;
/// (3) is thread-safe and reentrant (no shared static state).
/// </summary>
public static class LicenseStatusFormatter
{
    /// <param name="status">The verifier's current published status.</param>
    /// <param name="record">The cached license, or <c>null</c> when unknown.</param>
    /// <param name="nowUtc">The "reference now" used to compute remaining days; tests pass a fixed clock.</param>
    public static LicenseChipState? Format(LicenseStatus status, LicenseCacheRecord? record, DateTime nowUtc)
    {
        // Unknown status or no cached record yields null rather than a chip, so the caller must
        // handle "show nothing".
        if (status == LicenseStatus.Unknown || record is null)
        {
            return null;
        }
        // Computed once for every branch; an unrecognised plan string is passed through unchanged
        // as its own label.
        string planLabel = PlanLabel(record.Plan);

        // Any status not listed here falls to the default and returns null, like Unknown.
        switch (status)
        {
            case LicenseStatus.Active:
            case LicenseStatus.TrialActive:
                return FormatActive(record, planLabel, nowUtc);

            case LicenseStatus.Expired:
                return new LicenseChipState(
                    planLabel,
                    "expired",
                    $"{planLabel} license expired. " +
                        (record.ExpiresAtUtc is DateTime end ? $"Expired on {FormatExpiry(end)}. " : "") +
                        "Click here to enter a new license key.",
                    LicenseChipPalette.Critical,
                    IsActionable: true);

            case LicenseStatus.Revoked:
                return new LicenseChipState(
                    planLabel,
                    "revoked",
                    $"{planLabel} license was revoked. Contact support if this is unexpected.",
                    LicenseChipPalette.Critical,
                    IsActionable: true);

            case LicenseStatus.NetworkRequired:
                return new LicenseChipState(
                    planLabel,
                    "reconnect to verify",
                    "TorteFen couldn't reach the license server for too long. Connect to the internet so we can re-verify your license.",
                    LicenseChipPalette.Warning,
                    IsActionable: false);

            case LicenseStatus.HwidMismatch:
                return new LicenseChipState(
                    planLabel,
                    "hardware changed",
                    "Your machine's hardware fingerprint changed since activation. Sign in to your account and re-activate this device.",
                    LicenseChipPalette.Critical,
                    IsActionable: true);

            default:
                return null;
        }
    }

    /// <summary>
    /// Active (or TrialActive) verification state.
    ///
    /// Three branches by lifecycle shape:
    /// - <b>Perpetual</b> (basic/personal/team) — the license never expires; the chip
    ///   reports the update-access window <c>UpdatesUntilUtc</c>, and once it has passed
    ///   flips to an actionable "updates ended" chip.
    /// - <b>Lifetime</b> — lifetime plan or no <c>ExpiresAtUtc</c>; never expires.
    /// - <b>Subscription / trial</b> — countdown to <c>ExpiresAtUtc</c>: Critical at one
    ///   day or less, Warning at two to three days (up to seven for a trial), Healthy otherwise.
    /// </summary>
    private static LicenseChipState FormatActive(LicenseCacheRecord record, string planLabel, DateTime nowUtc)
    {
        // Perpetual tiers are checked before ExpiresAtUtc, so a perpetual record that also carries
        // an expiry never shows a countdown.
        if (UpdateEntitlement.IsPerpetualPlan(record.Plan))
        {
            if (UpdateEntitlement.IsEntitled(record.UpdatesUntilUtc, nowUtc))
            {
                return new LicenseChipState(
                    planLabel,
                    "perpetual",
                    $"{planLabel} license — yours forever." +
                        (record.UpdatesUntilUtc is DateTime updatesUntil
                            ? $" Free updates until {FormatExpiry(updatesUntil)}."
                            : ""),
                    LicenseChipPalette.Healthy,
                    IsActionable: false);
            }

            // Reaching here means IsEntitled returned false, which only happens when
            // UpdatesUntilUtc has a value, so the null-forgiving Value read cannot throw.
            return new LicenseChipState(
                planLabel,
                "updates ended",
                $"{planLabel} license — still yours forever. " +
                $"Update access ended {FormatExpiry(record.UpdatesUntilUtc!.Value)}; " +
                "renew for another year of new versions.",
                LicenseChipPalette.Healthy,
                // The license itself still works; clicking the chip offers the renewal.
                IsActionable: true);
        }

        // A record without ExpiresAtUtc is shown as lifetime whatever its plan string says, and
        // the "lifetime" plan wins even if an expiry is present.
        if (record.ExpiresAtUtc is not DateTime expiresAt ||
            string.Equals(record.Plan, "lifetime", StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseChipState(
                planLabel,
                "lifetime",
                "Lifetime license — never expires.",
                LicenseChipPalette.Healthy,
                IsActionable: false);
        }

        // nowUtc is expected in UTC; a local clock would shift the remaining time by the UTC
        // offset.
        TimeSpan remaining = expiresAt - nowUtc;
        // Zero remaining counts as expired, so the day count below is always at least 1.
        if (remaining.TotalMilliseconds <= 0)
        {
            // Defensive: an active record that is already past its expiry.
            return new LicenseChipState(
                planLabel,
                "expired",
                $"{planLabel} license expired on {FormatExpiry(expiresAt)}. Upgrade to keep using TorteFen.",
                LicenseChipPalette.Critical,
                IsActionable: true);
        }

        // Rounds up partial days: 2.1 days remaining gives 3, and 0.5 days gives 1, so the chip
        // never reads "0d left".
        int days = (int)Math.Ceiling(remaining.TotalDays);
        // Trial plans start warning a week out. A paid subscription renews
        // automatically, so it only warns in the last three days.
        bool isTrial = string.Equals(record.Plan, "trial", StringComparison.OrdinalIgnoreCase);

        LicenseChipPalette palette;
        // Thresholds are checked in order, so the trial-only seven-day band never downgrades a
        // Critical chip. For example, a trial with 5 days is Warning, and a monthly plan with 5
        // days is Healthy.
        if (days <= 1) palette = LicenseChipPalette.Critical;
        else if (days <= 3) palette = LicenseChipPalette.Warning;
        else if (isTrial && days <= 7) palette = LicenseChipPalette.Warning;
        else palette = LicenseChipPalette.Healthy;

        // Both arms produce the same text; the singular form only matters in the tooltip below.
        string label = days == 1 ? "1d left" : $"{days}d left";
        string where = isTrial ? "Free trial" : $"{planLabel} subscription";
        string tooltipBase = $"{where} expires on {FormatExpiry(expiresAt)} " +
                              $"({days} day{(days == 1 ? "" : "s")} remaining). ";
        string tooltip = tooltipBase + (isTrial
            ? "Upgrade to a paid plan before this runs out."
            : "Renews automatically through Polar.");

        // A trial is always actionable (the click opens the upgrade flow); a
        // subscription only once the chip is warning or critical.
        bool isActionable = isTrial || palette != LicenseChipPalette.Healthy;
        return new LicenseChipState(planLabel, label, tooltip, palette, isActionable);
    }

    /// <summary>
    /// ToLowerInvariant keeps the match culture-independent, so a plan such as "TEAM" still maps to
    /// "Team". Monthly and yearly both display as "Pro".
    /// </summary>
    private static string PlanLabel(string plan) => plan.ToLowerInvariant() switch
    {
        "trial"    => "Trial",
        "basic"    => "Basic",
        "personal" => "Personal",
        "team"     => "Team",
        "monthly"  => "Pro",
        "yearly"   => "Pro",
        "lifetime" => "Lifetime",
        _          => plan,
    };

    /// <summary>
    /// Unspecified or Local kinds are relabelled as UTC without shifting the clock value, so
    /// callers must pass true UTC instants.
    /// </summary>
    private static string FormatExpiry(DateTime expiresAtUtc)
    {
        // A value whose Kind is not Utc is taken as UTC before converting to local time.
        DateTime local = expiresAtUtc.Kind == DateTimeKind.Utc
            ? expiresAtUtc.ToLocalTime()
            : DateTime.SpecifyKind(expiresAtUtc, DateTimeKind.Utc).ToLocalTime();
        // The invariant culture fixes the month names and AM/PM markers in English regardless of
        // the user's locale; only the time zone is local.
        return local.ToString("MMM d, yyyy h:mm tt", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Display state for the license chip. <c>Palette</c> is mapped to brushes by
    /// the caller; the formatter itself stays UI-free.
    /// </summary>
    public sealed record LicenseChipState(
        string Label,
        string Detail,
        string Tooltip,
        LicenseChipPalette Palette,
        bool IsActionable);

    public enum LicenseChipPalette
    {
        /// <summary>No urgency.</summary>
        Healthy,
        /// <summary>Informational nag.</summary>
        Warning,
        /// <summary>User action required for full product access.</summary>
        Critical,
    }
}
