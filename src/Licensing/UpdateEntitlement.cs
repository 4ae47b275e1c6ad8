using TorteFen.Licensing.Models;

namespace TorteFen.Licensing;

/// <summary>
/// Update-access rules for the license plans (window field is
/// <see cref="LicenseCacheRecord.UpdatesUntilUtc"/>).
///
/// Perpetual plans (basic/personal/team) keep working after the update window
/// ends — nothing here voids an activation once updates have elapsed.
/// </summary>
public static class UpdateEntitlement
{
    /// <summary>
    /// Window check: <c>updates_until == null</c> ⇒ no update cutoff;
    /// otherwise entitled through <c>updates_until</c> inclusive.
    /// </summary>
    public static bool IsEntitled(DateTime? updatesUntilUtc, DateTime nowUtc) =>
        updatesUntilUtc is not DateTime until || nowUtc <= until;

    /// <inheritdoc cref="IsEntitled(DateTime?, DateTime)"/>
    public static bool IsEntitled(LicenseCacheRecord? record, DateTime nowUtc) =>
        record is not null && IsEntitled(record.UpdatesUntilUtc, nowUtc);

    /// <summary>Case-insensitive lifecycle classifier — basic/personal/team are the perpetual tiers.</summary>
    public static bool IsPerpetualPlan(string plan) =>
        string.Equals(plan, "basic", StringComparison.OrdinalIgnoreCase)
        || string.Equals(plan, "personal", StringComparison.OrdinalIgnoreCase)
        || string.Equals(plan, "team", StringComparison.OrdinalIgnoreCase);
}
