#nullable enable
using System;

namespace TorteFen.Sync.Antigravity
{
    /// <summary>
    /// Decides whether an Antigravity `targetFile` argument points at a real project file or at
    /// Antigravity's per-cascade managed artifact (the agent's own scratchpad).
    ///
    /// In WF `6c5a280f-…` 100.0% of `write_to_file` calls and 100.0% of
    /// `view_file` calls targeted paths under `%USERPROFILE%\.gemini\antigravity\brain\<conv>\`.
    /// These artifacts must not appear under the "Files changed" listing in the rendered handoff.
    /// </summary>
    internal static class AntigravityPathClassifier
    {
        public enum TargetClass
        {
            Project,
            Artifact,
        }

        /// <summary>
        /// Match on the lower-cased path: the canonical brain prefix is identical on every Windows
        /// user account (`C:\Users\&lt;user&gt;\.gemini\antigravity\brain\`). The brain directory
        /// is matched first; the rest of the `~/.gemini/` tree is treated as an artifact zone too.
        /// </summary>
        public static TargetClass Classify(string? path)
        {
            // Normalizing first makes both substring checks work on either slash style and any
            // letter case.
            var normalized = NormalizePath(path);
            // Null or empty input counts as a project file, never an artifact.
            if (string.IsNullOrEmpty(normalized)) return TargetClass.Project;

            // Antigravity brain artifacts. Match before falling through to the project default.
            if (normalized.Contains("antigravity/brain/", StringComparison.Ordinal)) return TargetClass.Artifact;

            // Other agent caches that also live under ~/.gemini/ but are not source code.
            // The whole tree is small enough that we just route it to Artifact rather than
            // guess which subdir counts as user content.
            if (normalized.Contains("/.gemini/", StringComparison.Ordinal)) return TargetClass.Artifact;

            // Any path outside the ~/.gemini tree is treated as a project file.
            return TargetClass.Project;
        }

        /// <summary>
        /// Forward-slash, lower-cased normalization for prefix matching. Mirrors the snippet-cleaner
        /// approach the Cursor side uses for path checks.
        /// </summary>
        public static string NormalizePath(string? path)
        {
            // Returns an empty string, never null, so callers can use Contains without a null
            // check.
            if (string.IsNullOrEmpty(path)) return string.Empty;
            // Example: C:\Users\X\.gemini\antigravity\brain\a.md becomes
            // c:/users/x/.gemini/antigravity/brain/a.md. ToLowerInvariant keeps the result the
            // same under any UI culture.
            return path.Replace('\\', '/').ToLowerInvariant();
        }
    }
}
