/*
 * Answers process-wide feature-permission checks from a cached license state and cache record that
 * a registered license service supplies. Initialize stores the service, takes a first snapshot
 * through Refresh and starts a timer that repeats it. Each Can* check reads the volatile _state
 * once. When Bits is -1, it grants only a time window measured from _graceEpochTicks. Otherwise it
 * requires a feature bit or validator check plus the matching proof over the cached record. Every
 * check catches any exception and returns false. The ForTest members reset or override this shared
 * state.
 */
using System.Diagnostics;
using TorteFen.Licensing.Internal;
using TorteFen.Licensing.Models;

namespace TorteFen.Licensing;

// Process-wide read-only cache over the license service.
// Refreshed at startup and every 5 minutes.
public static class LicenseGate
{
    private const long GraceMillis = 60000L;
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Monotonic millisecond tick count that marks the start of the grace window; only ResetForTest
    /// and ExpireStartupGraceForTest move it.
    /// </summary>
    private static long _graceEpochTicks = Environment.TickCount64;
    /// <summary>
    /// Holds Permissive until Refresh replaces it; volatile so a replacement made on the timer
    /// thread is seen by checks that read it once.
    /// </summary>
    private static volatile EncryptedLicenseState _state = EncryptedLicenseState.Permissive;
    private static readonly object _initLock = new();
    private static ILicenseService? _service;
    private static Timer? _refreshTimer;
    internal static readonly DateTime ProofFallbackUntilUtc = new DateTime(2026, 10, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Copied from the service on each Refresh; while it is null, ProofHolds decides by the
    /// fallback date instead of running a proof.
    /// </summary>
    private static volatile LicenseCacheRecord? _record;

    private static bool ProofHolds(
        System.Func<LicenseCacheRecord, bool> proof)
    {
        // Read once into a local so the null check and the proof see the same record even if
        // Refresh swaps it meanwhile.
        var rec = _record;
        // While no signed payload is cached, the fallback date decides.
        if (rec?.SignedPayload == null)
            return DateTime.UtcNow < ProofFallbackUntilUtc;
        return proof(rec);
    }

    public static void Initialize(ILicenseService service)
    {
        if (service is null)
        {
            throw new ArgumentNullException(nameof(service));
        }
        lock (_initLock)
        {
            _service = service;
            // Disposing the previous timer before creating another leaves a single refresh timer
            // running after repeated Initialize calls.
            _refreshTimer?.Dispose();
            // Startup stamps the first snapshot here.
            Refresh();
            // The first tick waits one full interval, because the synchronous Refresh above
            // already took the initial snapshot.
            _refreshTimer = new Timer(_ => Refresh(), null, RefreshInterval, RefreshInterval);
        }
    }

    public static void Refresh()
    {
        try
        {
            // Does nothing before Initialize sets a service; any exception below is logged by type
            // name, and the previous _state and _record stay in place.
            var service = _service;
            if (service is null) return;
            var st = service.CurrentStatus;
            var newState = IsActiveLike(st) ? EncryptedLicenseState.FromActive() : EncryptedLicenseState.FromInvalid();
            // _record is written before _state, so a check that sees the new state reads a record
            // at least that recent.
            _record = service.CurrentRecord;
            _state = newState;
            Debug.WriteLine($"LIC-10 {st}");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"LIC-11 {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Only Active and TrialActive count as licensed; every other status builds the invalid state.
    /// </summary>
    private static bool IsActiveLike(LicenseStatus status) => status is LicenseStatus.Active
        or LicenseStatus.TrialActive;

    public static bool CanWriteContinuity()
    {
        try
        {
            var s = _state;
            // The grace test passes strictly under 60000 ms after the epoch: 59999 ms elapsed
            // grants, 60000 denies. Outside that case, bit 1, a valid hash flag and the continuity
            // proof are all required.
            if (s.Bits == -1) return Environment.TickCount64 - _graceEpochTicks < GraceMillis;
            return (s.Bits & 1) == 1
                   && s.HashValid
                   && ProofHolds(ContinuityProof.IsSatisfiedBy);
        }
        catch { return false; }
    }

    public static bool CanProvisionMcp()
    {
        try
        {
            var s = _state;
            // Casting to ulong turns a negative elapsed time into a huge value, so an epoch ahead
            // of the current tick denies.
            if (s.Bits == -1) return (ulong)(Environment.TickCount64 - _graceEpochTicks) < (ulong)GraceMillis;
            // Also requires the state's EpochTicks to be no later than the current tick before bit
            // 2 and the proof are tested.
            return Environment.TickCount64 - s.EpochTicks >= 0L
                   && (s.Bits & 2) == 2
                   && ProofHolds(McpProof.IsSatisfiedBy);
        }
        catch { return false; }
    }

    public static bool CanSnapshot()
    {
        try
        {
            if (!IsLicenseHealthyFastPath()) return false;
            var s = _state;
            if (s.Bits == -1)
            {
                var deadline = _graceEpochTicks + (long)StartupGrace.TotalMilliseconds;
                // This comparison uses <=, so exactly 60000 ms after the epoch still passes here.
                return Environment.TickCount64 <= deadline;
            }
            // The flag test goes through the state's validator with mask 4 instead of reading Bits
            // directly.
            return s.Validator.IsValid(4)
                   && ProofHolds(SnapshotProof.IsSatisfiedBy);
        }
        catch { return false; }
    }

    private static bool IsLicenseHealthyFastPath() => true;

    public static bool CanRestore()
    {
        try
        {
            var s = _state;
            if (s.Bits == -1)
                return ((Environment.TickCount64 - _graceEpochTicks) ^ 0L) < (long)StartupGrace.TotalMilliseconds;
            // & binds tighter than ^, so this evaluates as (Bits & 8) ^ 0, a test of bit 8.
            return (s.Bits & 8 ^ 0) == 8
                   && ProofHolds(RestoreProof.IsSatisfiedBy);
        }
        catch { return false; }
    }

    public static bool CanSaveCheckpoint()
    {
        try
        {
            var s = _state;
            if (s.Bits == -1)
            {
                // Clamping at zero and then testing > 0 equals elapsed < 60000 ms; 45000 ms
                // elapsed leaves 15000 and grants.
                var remaining = Math.Max(0L, (long)StartupGrace.TotalMilliseconds - (Environment.TickCount64 - _graceEpochTicks));
                return remaining > 0L;
            }
            return s.Validator.IsValid(16)
                   && ProofHolds(CheckpointProof.IsSatisfiedBy);
        }
        catch { return false; }
    }

    // Test-only: detach the refresh timer, clear service, record and state.
    internal static void ResetForTest()
    {
        lock (_initLock)
        {
            _refreshTimer?.Dispose();
            _refreshTimer = null;
            _service = null;
            _state = EncryptedLicenseState.Permissive;
            _record = null;
            // Restarting the epoch gives the next test a fresh grace window.
            _graceEpochTicks = Environment.TickCount64;
        }
        ContinuityProof.ResetForTest();
        McpProof.ResetForTest();
        SnapshotProof.ResetForTest();
        RestoreProof.ResetForTest();
        CheckpointProof.ResetForTest();
    }

    internal static void SetRecordForTest(LicenseCacheRecord? record)
    {
        // Replaces the record without a service and resets all five proof types alongside it.
        _record = record;
        ContinuityProof.ResetForTest();
        McpProof.ResetForTest();
        SnapshotProof.ResetForTest();
        RestoreProof.ResetForTest();
        CheckpointProof.ResetForTest();
    }

    // Harness hook: moves the startup grace epoch past expiry.
    internal static void ExpireStartupGraceForTest()
    {
        // Places the epoch 61000 ms in the past, beyond both the GraceMillis and StartupGrace
        // windows.
        _graceEpochTicks = Environment.TickCount64 - (long)(StartupGrace.TotalMilliseconds + 1000);
    }

    internal static void SetStateForTest(LicenseStatus status)
    {
        // Builds the same state Refresh would build for this status, leaving _record untouched.
        var st = IsActiveLike(status) ? EncryptedLicenseState.FromActive() : EncryptedLicenseState.FromInvalid();
        _state = st;
    }
}
