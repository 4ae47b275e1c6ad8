using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace TorteFen.Licensing;

/// <summary>
/// Outcome of <see cref="IIntegrityChecker.CheckAsync"/>.
/// </summary>
public sealed record IntegrityResult
{
    /// <summary>
    /// True when the on-disk assembly matches the expected hash.
    /// </summary>
    public required bool Matches { get; init; }

    /// <summary>
    /// True when the hash comparison was bypassed because no expected
    /// hash is defined (dev build) or the file could not be hashed.
    /// </summary>
    public required bool Skipped { get; init; }

    /// <summary>SHA-256 of the on-disk assembly (hex). Empty when Skipped is true.</summary>
    public required string ActualHash { get; init; }

    /// <summary>Expected SHA-256 (hex). Empty when Skipped is true.</summary>
    public required string ExpectedHash { get; init; }

    /// <summary>Reason if Skipped — null on a normal compare.</summary>
    public string? SkipReason { get; init; }

    /// <summary>
    /// Matches is true for both Match and Skip, so callers must look at Skipped to tell a verified
    /// build from an unchecked one.
    /// </summary>
    public static IntegrityResult Match(string actual, string expected) =>
        new() { Matches = true, Skipped = false, ActualHash = actual, ExpectedHash = expected };

    public static IntegrityResult Mismatch(string actual, string expected) =>
        new() { Matches = false, Skipped = false, ActualHash = actual, ExpectedHash = expected };

    public static IntegrityResult Skip(string reason) =>
        new() { Matches = true, Skipped = true, ActualHash = string.Empty, ExpectedHash = string.Empty, SkipReason = reason };
}

/// <summary>
/// Phase 28 §5 — SHA-256 self-check, dev-build tolerant.
/// </summary>
public sealed class IntegrityChecker : IIntegrityChecker
{
    private readonly string _expectedHash;

    /// <summary>
    /// Default ctor — no expected hash, so CheckAsync returns Skipped
    /// and logs LIC-04.
    /// </summary>
    public IntegrityChecker()
        : this(expectedHash: "")
    {
    }

    public IntegrityChecker(string expectedHash)
    {
        // The value is normalized here so the ordinal compare below matches uppercase or padded
        // hex; null is treated the same as empty.
        _expectedHash = (expectedHash ?? string.Empty).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Hash the on-disk executable and compare against the expected
    /// value. Cooperates with cancellation.
    /// </summary>
    public async Task<IntegrityResult> CheckAsync(CancellationToken ct = default)
    {
        // An empty expected hash means no check at all, and it is reported as Skipped rather than
        // as a mismatch.
        if (string.IsNullOrEmpty(_expectedHash))
        {
            Debug.WriteLine("LIC-04");
            return IntegrityResult.Skip("ExpectedAssemblyHash constant is empty (dev build).");
        }

        string? path = ResolveAssemblyPath();
        // A path that cannot be resolved is reported as Skipped, not as a mismatch.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            Debug.WriteLine("LIC-05");
            return IntegrityResult.Skip("Could not resolve a readable assembly file.");
        }

        try
        {
            // The whole file is streamed, so large single-file bundles are not loaded into memory
            // at once.
            await using var stream = File.OpenRead(path);
            byte[] hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
            string actual = Convert.ToHexString(hash).ToLowerInvariant();

            if (string.Equals(actual, _expectedHash, StringComparison.Ordinal))
            {
                Debug.WriteLine("LIC-06");
                return IntegrityResult.Match(actual, _expectedHash);
            }

            Debug.WriteLine($"LIC-07 {actual}");
            return IntegrityResult.Mismatch(actual, _expectedHash);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"LIC-08 {ex.GetType().Name}");
            return IntegrityResult.Skip($"Hash failed: {ex.GetType().Name}");
        }
    }

    private static string? ResolveAssemblyPath()
    {
        // Assembly.Location is empty under single-file publish; fall back
        // to the process main module.
        try
        {
            // Location is empty under single-file publish, and the File.Exists check also rejects
            // a stale path.
            string loc = Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrEmpty(loc) && File.Exists(loc)) return loc;
        }
        catch { /* fall through */ }

        try
        {
            // MainModule can be null or throw in restricted processes; null then makes CheckAsync
            // return Skip.
            return System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }
}
