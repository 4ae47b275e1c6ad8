using System;
using System.Collections.Generic;
using TorteFen.Replay.Core;

namespace TorteFen.Replay.Services;

/// <summary>
/// Manual + FIFO snapshot retention policy.
///
/// The selection rules are:
///   1. Never purge turn-scoped snapshots (reason starting with "turn_pre_" or
///      "turn_post_", or equal to "turn_baseline") — those are the rollback
///      escape hatch.
///   2. Today's snapshots are always kept (most-recent reference point).
///   3. Snapshots older than the retention window are eligible for deletion.
///   4. For each historical day with more than one snapshot, keep only the most
///      recent — the rest are redundant.
///
/// This is a pure function: no I/O, no timers, no settings access. The caller
/// decides whether to run it and how to log the result.
/// </summary>
public static class SnapshotRetention
{
    /// <summary>
    /// Returns the set of snapshot IDs that should be deleted, given the full
    /// snapshot list, the current UTC time, and the configured retention window
    /// in days. Always returns an empty list if
    /// <paramref name="snapshots"/> is null or empty — no point in deferring.
    /// </summary>
    public static IReadOnlyList<string> SelectForDeletion(
        IReadOnlyList<SnapshotManifest> snapshots,
        DateTime nowUtc,
        int retentionDays)
    {
        // Nothing to select from, so nothing is purged.
        if (snapshots is null || snapshots.Count == 0) return Array.Empty<string>();
        // A window below one day is raised to one, so zero or negative settings never purge
        // yesterday.
        retentionDays = Math.Max(1, retentionDays);

        var today = nowUtc.ToLocalTime().Date;
        // Example: today 10 June with 7 days gives cutoff 3 June; days before 3 June are purged,
        // while 3–9 June keep one each.
        var cutoff = today.AddDays(-retentionDays);
        var purge = new List<string>();

        // Group snapshots by local-date bucket. The non-turn snapshot rows are
        // the only candidates; turn-scoped snapshots are always kept.
        var dayBuckets = new Dictionary<DateTime, List<SnapshotManifest>>();
        foreach (var s in snapshots)
        {
            // Turn-scoped snapshots are never grouped or purged, whatever their age.
            if (!string.IsNullOrEmpty(s.Reason) &&
                (s.Reason.StartsWith("turn_pre_", StringComparison.Ordinal) ||
                 s.Reason.StartsWith("turn_post_", StringComparison.Ordinal) ||
                 s.Reason.Equals("turn_baseline", StringComparison.Ordinal)))
                continue;
            // Days are bucketed in local time so "today" matches the user's calendar day and not
            // the UTC one.
            var day = s.CreatedAtUtc.ToLocalTime().Date;
            if (day < cutoff)
            {
                // Old enough — eligible for FIFO drop entirely (no "best of
                // day" rule applies because it's also out of range).
                purge.Add(s.Id);
            }
            else if (day != today)
            {
                // Inside the retention window but not today — keep at most one
                // per day; drop the rest from this set.
                if (!dayBuckets.TryGetValue(day, out var bucket))
                {
                    bucket = new List<SnapshotManifest>();
                    dayBuckets[day] = bucket;
                }
                bucket.Add(s);
            }
            // Today's non-turn snapshots are never added to deletion candidates.
        }

        // Within each older day, keep the most recent; drop the rest. Sort by
        // CreatedAtUtc descending, walk the ordered list, and skip the first.
        foreach (var bucket in dayBuckets.Values)
        {
            if (bucket.Count <= 1) continue;
            // Newest first, so index 0 is the survivor kept for that day.
            bucket.Sort(static (a, b) => b.CreatedAtUtc.CompareTo(a.CreatedAtUtc));
            for (int i = 1; i < bucket.Count; i++)
                purge.Add(bucket[i].Id);
        }

        return purge;
    }
}
