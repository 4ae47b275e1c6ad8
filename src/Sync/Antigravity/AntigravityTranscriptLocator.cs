/*
 * Collects transcript.jsonl files from the cascade directories under each brain root and returns
 * the newest ones by last-write time. ResolveBrainRoots supplies the roots: the test override when
 * it is set, otherwise the desktop and IDE folders under the user profile. FindCandidates then
 * probes each cascade directory for the fixed relative transcript path and records only the path,
 * the directory name and the timestamp. Failures at the root, directory or whole-scan level are
 * written to debug output and skipped, so callers get a possibly empty list instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TorteFen.Sync.Antigravity;

/// <summary>
/// Discovers Antigravity agent transcripts. Every cascade writes a JSONL transcript at
/// &lt;brainRoot&gt;/&lt;cascadeId&gt;/.system_generated/logs/transcript.jsonl.
/// </summary>
internal static class AntigravityTranscriptLocator
{
    // Test seam: bypass USERPROFILE resolution (see AntigravityPathsTests).
    internal static string[]? BrainRootsOverrideForTest;

    /// <summary>Latest transcript candidates across both Antigravity variants (desktop + IDE),
    /// newest-modified first. No file reads, and probe failures self-isolate.</summary>
    public static IReadOnlyList<AntigravityTranscriptCandidate> FindCandidates(int maxCount = 8)
    {
        var candidates = new List<AntigravityTranscriptCandidate>();

        try
        {
            foreach (var brainRoot in ResolveBrainRoots())
            {
                // A root that is empty or does not exist contributes no candidates, and the other
                // root is still scanned.
                if (string.IsNullOrEmpty(brainRoot) || !Directory.Exists(brainRoot))
                    continue;

                IEnumerable<string> cascadeDirs;
                try
                {
                    cascadeDirs = Directory.EnumerateDirectories(brainRoot);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[AntigravityTranscriptLocator] Enumerate failed at {brainRoot}: {ex.Message}");
                    continue;
                }

                // EnumerateDirectories is lazy. An exception raised while it advances escapes the
                // per-directory handler and reaches the outer one, which ends the scan but still
                // returns what was gathered.
                foreach (var cascadeDir in cascadeDirs)
                {
                    try
                    {
                        var transcriptPath = Path.Combine(cascadeDir, ".system_generated", "logs", "transcript.jsonl");
                        if (!File.Exists(transcriptPath))
                            continue;

                        // The cascade id is the directory's own name, and no file content is read
                        // here.
                        candidates.Add(new AntigravityTranscriptCandidate(
                            transcriptPath,
                            Path.GetFileName(cascadeDir),
                            File.GetLastWriteTimeUtc(transcriptPath)));
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[AntigravityTranscriptLocator] Probe failed at {cascadeDir}: {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[AntigravityTranscriptLocator] FindCandidates failed: {ex.Message}");
        }

        // Math.Max(1, maxCount) makes a zero or negative maxCount behave as 1. For example,
        // maxCount 0 with three transcripts yields only the newest one.
        return candidates
            .OrderByDescending(c => c.LastWriteUtc)
            .Take(Math.Max(1, maxCount))
            .ToList();
    }

    private static string[] ResolveBrainRoots()
    {
        // When the override is non-null it replaces both default roots, even if it is an empty
        // array.
        var overridden = BrainRootsOverrideForTest;
        if (overridden != null)
            return overridden;

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(userProfile))
        {
            Debug.WriteLine("[AntigravityTranscriptLocator] USERPROFILE unavailable");
            return Array.Empty<string>();
        }

        return new[]
        {
            Path.Combine(userProfile, ".gemini", "antigravity", "brain"),
            Path.Combine(userProfile, ".gemini", "antigravity-ide", "brain"),
        };
    }
}
