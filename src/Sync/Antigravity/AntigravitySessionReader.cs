#nullable enable
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace TorteFen.Sync.Antigravity
{
    /// <summary>
    /// Public, tab-scoped reader for the most recent Antigravity cascade in a workspace.
    ///
    /// Layered over <see cref="AntigravityWorkspaceResolver"/>, <see cref="AntigravityTranscriptParser"/>,
    /// and <see cref="AntigravityHandoffRenderer"/>.
    ///
    /// Design:
    /// • Workspace → cascade attribution uses brain-on-disk linkage (sibling transcripts produced
    ///   within ±30 min) — recovers the per-tab session boundary that the global
    ///   `trajectorySummaries` map collapses.
    /// • Schema is per-WorkflowFile `JsonNode`-tolerant: 8% of WFs in the bulk scan have non-standard
    ///   field shapes vs the bootstrap-era v1.22.4 format.
    /// • The render path strips `toolCallResponse` and any base64 image blobs that leak into
    ///   `content` (which is otherwise the SINGLE biggest token-bloat source).
    ///
    /// Compared to <see cref="AntigravityReader"/>, this class does NOT decrypt or pull any
    /// per-conversation metadata from the SQLite DB — the `.pb` SQLAlchemy bundle isn't needed to
    /// reliably extract a trajectory's intent.
    /// </summary>
    public sealed class AntigravitySessionReader
    {
        private readonly string _workspacePath;

        public AntigravitySessionReader(string workspacePath)
            : this(workspacePath, null)
        {
        }

        /// <summary>
        /// Construct with an optional injected credential cache.
        /// </summary>
        public AntigravitySessionReader(string workspacePath, AntigravityCredentialCache? credentialCache)
        {
            // Whitespace-only paths are rejected too; later code assumes a usable path.
            if (string.IsNullOrWhiteSpace(workspacePath))
                throw new ArgumentException("Workspace path required", nameof(workspacePath));
            _workspacePath = workspacePath;
        }

        /// <summary>
        /// Reads the newest cascade for the configured workspace and returns the rendered Markdown
        /// handoff. Returns <c>null</c> on any failure (no transcripts, parse error, etc.) so the
        /// caller can fall back to a fresh handoff with no continuity.
        /// </summary>
        public Task<string?> TryReadHandoffMarkdownAsync(CancellationToken ct = default)
            => TryReadHandoffMarkdownAsync(RenderOptions.Continuity(), ct);

        /// <summary>
        /// Cheap workspace-level probe: which cascade is currently in flight, and how many user
        /// turns has it produced. Backs the UI tab-badge polling. Returns null on any error so the
        /// caller can keep a sticky badge stable across transient windows.
        /// </summary>
        public Task<AntigravitySnapshot?> TryGetSnapshotAsync(CancellationToken ct = default)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                // Snapshot ignores SinceUtc (null) and uses the same limit of 8 as the render
                // path.
                var newest = AntigravityWorkspaceResolver.SelectNewestForWorkspace(_workspacePath, null, 8);
                // No cascade gives an empty id with 0 turns, not null; null is kept for errors
                // only, so the UI can tell "nothing yet" from "failed".
                if (newest is null) return Task.FromResult<AntigravitySnapshot?>(new AntigravitySnapshot(string.Empty, 0));

                // Counts every USER_INPUT step, ignoring SkipFirstNUserTurns and SliceLastNTurns,
                // so it can be higher than the number of turns rendered.
                int turns = CountUserInputSteps(newest);
                return Task.FromResult<AntigravitySnapshot?>(new AntigravitySnapshot(newest.CascadeId, turns));
            }
            catch (OperationCanceledException)
            {
                return Task.FromResult<AntigravitySnapshot?>(null);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[AntigravitySessionReader] Snapshot failed: " +
                    ex.GetType().Name + ": " + ex.Message);
                return Task.FromResult<AntigravitySnapshot?>(null);
            }
        }

        /// <summary>
        /// Reads the newest cascade with caller-controlled <see cref="RenderOptions"/>.
        ///
        /// Used by continuity-preset callers (slice to last 3 turns,
        /// drop thinking, skip the cascade-id marker). The default
        /// <see cref="TryReadHandoffMarkdownAsync(CancellationToken)"/> overload delegates here
        /// with <see cref="RenderOptions.Continuity"/>.
        /// </summary>
        public Task<string?> TryReadHandoffMarkdownAsync(RenderOptions options, CancellationToken ct = default)
        {
            try
            {
                // A null options falls back to the Continuity preset, the same as the
                // parameterless overload.
                if (options is null) options = RenderOptions.Continuity();

                ct.ThrowIfCancellationRequested();

                // Pass the caller's SinceUtc through the selector. The selector decides
                // whether to (a) honor an in-window pick, (b) fall back to the newest brain dir
                // when none qualify, or (c) defer to its session cache. The render path's
                // per-turn `metadata.completedAt < SinceUtc` filter is the right place to
                // actually drop pre-session turns; the cascade-level filter just needs to NOT
                // prevent us from recovering a real answer when the picker is unavailable.
                var newest = AntigravityWorkspaceResolver.SelectNewestForWorkspace(_workspacePath, options.SinceUtc, 8);
                if (newest is null)
                {
                    Debug.WriteLine($"[AntigravitySessionReader] No cascade attributable to '{_workspacePath}'");
                    return Task.FromResult<string?>(null);
                }

                // Boundary detection: if a caller is pinning to a specific cascade id (via
                // ExpectedSessionId) but the workspace's newest cascade has flipped, we don't
                // hard-fail here, but we do clear any per-tab cap that would otherwise bleed
                // into the next cascade's dump.
                if (!string.IsNullOrEmpty(options.ExpectedSessionId) &&
                    !string.Equals(options.ExpectedSessionId, newest.CascadeId, StringComparison.Ordinal))
                {
                    // This changes the caller's options object in place, so the reset persists for
                    // later calls that reuse it.
                    if (options.SkipFirstNUserTurns > 0)
                    {
                        Debug.WriteLine($"[AntigravitySessionReader] Cascade changed mid-tab: expected '{options.ExpectedSessionId}' " +
                            $"got '{newest.CascadeId}' — clearing skipCount (was {options.SkipFirstNUserTurns})");
                        options.SkipFirstNUserTurns = 0;
                    }
                }

                // A cascade with no steps returns null, the same as no cascade, so the caller
                // treats it as no continuity.
                if (newest.Trajectory.Steps.Count == 0)
                {
                    return Task.FromResult<string?>(null);
                }

                var info = new ConversationInfo
                {
                    CascadeId = newest.CascadeId,
                    Title = DeriveTitle(newest.FirstUserRequest),
                    WorkspaceName = System.IO.Path.GetFileName(_workspacePath.TrimEnd('\\', '/')),
                    Snippet = string.Empty,
                    LastModifiedTime = newest.LastWriteUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
                };

                var md = AntigravityHandoffRenderer.Render(newest.Trajectory, info, _workspacePath, options);
                return Task.FromResult<string?>(md);
            }
            catch (OperationCanceledException)
            {
                return Task.FromResult<string?>(null);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[AntigravitySessionReader] Render failed: " +
                    ex.GetType().Name + ": " + ex.Message);
                return Task.FromResult<string?>(null);
            }
        }

        private static int CountUserInputSteps(AntigravityTranscript t)
        {
            int count = 0;
            foreach (var step in t.Trajectory.Steps)
            {
                // Ordinal comparison: the type string must match exactly, including case.
                if (string.Equals(step.Type, "CORTEX_STEP_TYPE_USER_INPUT", StringComparison.Ordinal))
                    count++;
            }
            return count;
        }

        private static string DeriveTitle(string? firstUserRequest)
        {
            if (string.IsNullOrWhiteSpace(firstUserRequest)) return string.Empty;
            // Only the first line is used; Split with a count of 2 avoids splitting the rest of a
            // long request.
            var firstLine = firstUserRequest.Split(new[] { '\n' }, 2)[0].Trim();
            // Titles longer than 60 chars are cut to 60 plus an ellipsis, so 61 chars become 60 +
            // "…".
            return firstLine.Length > 60 ? firstLine.Substring(0, 60) + "…" : firstLine;
        }
    }

    public sealed record AntigravitySnapshot(string CascadeId, int UserTurnCount);
}
