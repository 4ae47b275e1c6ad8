using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TorteFen.Sync.Antigravity
{
    /// <summary>
    /// Pre-warms <see cref="AntigravityCredentialCache"/>. Reads Antigravity's
    /// <c>ls-main.log</c> directly (file I/O, no LS RPC required) and populates
    /// the cache on the first successful iteration. Falls back to a bounded wait
    /// if the log isn't immediately available — covers the brief race where the
    /// language server hasn't yet flushed its first CLI log lines.
    /// </summary>
    internal static class AntigravityCredentialPoller
    {
        /// <summary>Re-read interval when the log isn't ready yet.</summary>
        private const int PollIntervalMs = 500;

        /// <summary>Hard ceiling for the whole wait.</summary>
        private const int MaxTotalMs = 15_000;

        /// <summary>
        /// Returns <c>true</c> if the cache is now populated. Returns <c>false</c>
        /// if the log can't be read or parsed within the timeout, or the wait
        /// was cancelled before populating.
        /// </summary>
        public static async Task<bool> StartAsync(AntigravityCredentialCache cache, CancellationToken ct = default)
        {
            if (cache is null) throw new ArgumentNullException(nameof(cache));
            // An already populated cache counts as success, so a second caller returns at once
            // without rereading the log.
            if (!cache.IsEmpty)
            {
                Debug.WriteLine("[AntigravityCredPoller] Cache already populated — skipping");
                return true;
            }

            var sw = Stopwatch.StartNew();
            int iteration = 0;
            // The budget is checked only before each attempt, so one read plus one 500 ms delay
            // can run past the ceiling; about 30 attempts fit in 15 s.
            while (sw.ElapsedMilliseconds < MaxTotalMs)
            {
                // Cancellation seen here throws, while cancellation during the delay below returns
                // false; callers must handle both outcomes.
                ct.ThrowIfCancellationRequested();
                iteration++;
                // Any exception from locating, parsing or storing is logged below and the loop
                // retries; only the timeout or cancellation ends the wait.
                try
                {
                    var logPath = AntigravityLogLocator.FindLatestLogFile();
                    if (logPath is not null)
                    {
                        var parsed = AntigravityLogParser.TryParse(logPath);
                        if (parsed is not null)
                        {
                            var dir = Path.GetDirectoryName(logPath);
                            // GetDirectoryName returns null for a root path; in that case nothing
                            // is stored and the next iteration tries again.
                            if (!string.IsNullOrEmpty(dir))
                            {
                                cache.Store(parsed, dir);
                                Debug.WriteLine($"[AntigravityCredPoller] Populated after {sw.ElapsedMilliseconds}ms " +
                                                $"({iteration} iterations)");
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[AntigravityCredPoller] Iteration {iteration} err: {ex.Message}");
                }

                try { await Task.Delay(PollIntervalMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException)
                {
                    Debug.WriteLine("[AntigravityCredPoller] Cancelled mid-wait");
                    return false;
                }
            }

            Debug.WriteLine($"[AntigravityCredPoller] Timed out after {MaxTotalMs}ms ({iteration} iterations)");
            return false;
        }
    }
}
