/*
 * Keeps the license status and cache record for one installation by combining a persisted cache,
 * the licensing API and one or two response verifiers. InitializeAsync loads the cache and decides
 * whether to trust it, go online, or fall back to offline grace. ActivateAsync registers a key and
 * then validates online, and RevalidateAsync and DeactivateAsync refresh or clear. All four
 * serialize on one SemaphoreSlim, and the UnderLock helpers assume the caller holds it. Only
 * online validation stores a signed payload in the record, and each new record is saved before it
 * is published.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorteFen.Licensing.Models;

namespace TorteFen.Licensing;

// Orchestrator that wires HWID, signature verification, the API client,
// and the cache store together.
public sealed class LicenseService : ILicenseService
{
    /// <summary>
    /// Case-insensitive so payload property names match in any casing; the null-ignore setting
    /// affects serialization only.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly IHwidProvider _hwid;
    private readonly ILicenseStore _store;
    private readonly ILicenseApiClient _api;
    private readonly IResponseVerifier _verifier;
    /// <summary>
    /// Optional; when null, the first verifier's result is reused for both checks.
    /// </summary>
    private readonly IResponseVerifier? _secondVerifier;
    /// <summary>
    /// A single-slot semaphore instead of lock, because the guarded work awaits.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Volatile so readers outside _gate, such as LicenseGate.Refresh, see the latest value; it
    /// holds the enum default until a public operation sets it.
    /// </summary>
    private volatile LicenseStatus _status;
    /// <summary>
    /// Written only under _gate; CurrentRecord reads it without taking the lock.
    /// </summary>
    private LicenseCacheRecord? _record;

    public LicenseService(
        IHwidProvider hwid,
        ILicenseStore store,
        ILicenseApiClient api,
        IResponseVerifier verifier)
        : this(hwid, store, api, verifier, secondVerifier: null)
    {
    }

    public LicenseService(
        IHwidProvider hwid,
        ILicenseStore store,
        ILicenseApiClient api,
        IResponseVerifier verifier,
        IResponseVerifier? secondVerifier)
    {
        _hwid = hwid;
        _store = store;
        _api = api;
        _verifier = verifier;
        _secondVerifier = secondVerifier;
    }

    public LicenseStatus CurrentStatus => _status;

    public LicenseCacheRecord? CurrentRecord => _record;

    // Loads the offline cache and decides what to do:
    // - No cache: NeedsActivation, caller must call ActivateAsync first.
    // - Clock rollback beyond tolerance: wipe cache, return NeedsActivation.
    // - Cached status "revoked" or "expired": return that status,
    //   do not call /validate (offline-bypass defense from the client side).
    // - Otherwise: attempt /validate; on network failure fall
    //   back to the cached status as long as we are inside the
    //   offline grace window. Outside the window, return NetworkRequired.
    //
    // Locked under _gate so first-launch flow cannot race a concurrent activation.
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await InitializeUnderLockAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LicenseStatus> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        // Rejects null, empty and whitespace-only keys before waiting on the lock.
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            throw new ArgumentException("License key must not be empty.", nameof(licenseKey));
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var hwid = _hwid.ComputeHwid();
            // Read after ComputeHwid and sent as an int alongside that HWID.
            var hwidLevel = (int)_hwid.LastFallbackLevel;

            var response = await _api.ActivateAsync(licenseKey, hwid, hwidLevel, ct).ConfigureAwait(false);

            // This record carries no signed payload, so LicenseGate proofs use the fallback-date
            // rule until online validation replaces it.
            var record = new LicenseCacheRecord
            {
                LicenseKey = licenseKey,
                Plan = response.Plan,
                Status = response.Status,
                ExpiresAtUtc = FromUnixMillis(response.ExpiresAt),
                UpdatesUntilUtc = FromUnixMillis(response.UpdatesUntil),
                MaxDevices = response.MaxDevices,
                LastValidatedUtc = DateTime.UtcNow,
                Hwid = hwid
            };

            // Saved before publishing, so a store failure propagates and leaves the previous
            // record and status in place.
            await _store.SaveAsync(record, ct).ConfigureAwait(false);

            _record = record;
            _status = MapStatus(record);
            Debug.WriteLine($"LIC-12 {record.Plan}/{_status}");

            // Revalidate online right away so the signed payload lands in the cache.
            try
            {
                await OnlineValidateUnderLockAsync(licenseKey, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"LIC-37 {ex.GetType().Name}");
                // Reapplies the activation record and recomputes its status from the current
                // clock, so a throwing validation does not fail activation.
                _record = record;
                _status = MapStatus(record);
            }

            // Can be HwidMismatch, since that validation outcome returns instead of throwing.
            return _status;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LicenseStatus> RevalidateAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked under the lock so a concurrent DeactivateAsync cannot clear the record
            // between this check and its use.
            if (_record is null)
            {
                throw new InvalidOperationException("No license cache to revalidate. Call ActivateAsync first.");
            }

            return await OnlineValidateUnderLockAsync(_record.LicenseKey, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // If ClearAsync throws, the record and status are left as they were.
            await _store.ClearAsync(ct).ConfigureAwait(false);
            _record = null;
            _status = LicenseStatus.NeedsActivation;
            Debug.WriteLine("LIC-13");
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task InitializeUnderLockAsync(CancellationToken ct)
    {
        var cached = await _store.LoadAsync(ct).ConfigureAwait(false);
        if (cached is null)
        {
            _record = null;
            _status = LicenseStatus.NeedsActivation;
            Debug.WriteLine("LIC-14");
            return;
        }

        var now = DateTime.UtcNow;

        // A LastValidatedUtc ahead of now by more than the tolerance means the clock went
        // backwards; validated at 12:00 and now 10:00 gives a 2-hour gap to compare.
        if (cached.LastValidatedUtc - now > LicenseConstants.ClockRollbackTolerance)
        {
            Debug.WriteLine("LIC-15");
            await _store.ClearAsync(ct).ConfigureAwait(false);
            _record = null;
            _status = LicenseStatus.NeedsActivation;
            return;
        }

        // Kept even when the status below is Revoked or Expired, so CurrentRecord still exposes
        // it.
        _record = cached;

        if (string.Equals(cached.Status, "revoked", StringComparison.OrdinalIgnoreCase))
        {
            _status = LicenseStatus.Revoked;
            Debug.WriteLine("LIC-16");
            return;
        }

        // The local expiry check also catches a cached active record whose ExpiresAtUtc has
        // passed, without going online.
        if (string.Equals(cached.Status, "expired", StringComparison.OrdinalIgnoreCase) ||
            IsTimeExpired(cached))
        {
            _status = LicenseStatus.Expired;
            Debug.WriteLine($"LIC-17 {cached.Status}");
            return;
        }

        try
        {
            await OnlineValidateUnderLockAsync(cached.LicenseKey, ct).ConfigureAwait(false);
        }
        catch (LicenseApiException ex)
        {
            Debug.WriteLine($"LIC-18 {ex.StatusCode} {ex.ErrorCode}");
            // Server error codes override the cached status, and unknown codes give
            // NeedsActivation; _record keeps the cached record.
            _status = ex.ErrorCode switch
            {
                "license_revoked" => LicenseStatus.Revoked,
                "license_expired" => LicenseStatus.Expired,
                "license_not_found" => LicenseStatus.NeedsActivation,
                "hwid_mismatch" => LicenseStatus.HwidMismatch,
                _ => LicenseStatus.NeedsActivation
            };
        }
        catch (LicenseNetworkException ex)
        {
            // Signature, parse, nonce and key-hash failures also arrive as this exception. The
            // cached status holds only within OfflineGracePeriod of the last validation: with a
            // 7-day period, 6.5 days keeps it and 7.5 gives NetworkRequired.
            var noValidationSinceCache = now - cached.LastValidatedUtc;
            if (noValidationSinceCache <= LicenseConstants.OfflineGracePeriod)
            {
                _status = MapStatus(cached);
                Debug.WriteLine($"LIC-19 {ex.GetType().Name} {noValidationSinceCache.TotalDays:F1}/{LicenseConstants.OfflineGracePeriod.TotalDays:F0}d {_status}");
                return;
            }

            _status = LicenseStatus.NetworkRequired;
            Debug.WriteLine($"LIC-20 {noValidationSinceCache.TotalDays:F1}/{LicenseConstants.OfflineGracePeriod.TotalDays:F0}d");
        }
    }

    /// <summary>
    /// Fetches a nonce, then asks the server to validate key and HWID with it. The signed payload
    /// is accepted only after signature, nonce, HWID and key-hash checks. On success it saves and
    /// publishes a record carrying the payload and signature.
    /// </summary>
    private async Task<LicenseStatus> OnlineValidateUnderLockAsync(string licenseKey, CancellationToken ct)
    {
        var hwid = _hwid.ComputeHwid();

        var nonceResp = await _api.RequestNonceAsync(ct).ConfigureAwait(false);

        var signed = await _api
            .ValidateAsync(licenseKey, hwid, nonceResp.Nonce, ct)
            .ConfigureAwait(false);

        var v1 = _verifier.Verify(signed.Payload, signed.Signature);
        var v2 = _secondVerifier?.Verify(signed.Payload, signed.Signature) ?? v1;
        // Each result must be exactly true; a second verifier must also agree with the first.
        if (v1 is not true || v2 is not true || v1 != v2)
        {
            Debug.WriteLine("LIC-21");
            throw new LicenseNetworkException("Server response failed signature verification.");
        }

        ValidatedPayload payload;
        try
        {
            payload = JsonSerializer.Deserialize<ValidatedPayload>(signed.Payload, PayloadJsonOptions)
                      ?? throw new LicenseNetworkException("Server payload was empty after deserialization.");
        }
        catch (JsonException ex)
        {
            throw new LicenseNetworkException("Server payload could not be parsed.", ex);
        }

        // The nonce ties the payload to this request, so an earlier signed response is rejected.
        if (!string.Equals(payload.Nonce, nonceResp.Nonce, StringComparison.Ordinal))
        {
            Debug.WriteLine("LIC-22");
            throw new LicenseNetworkException("Payload nonce did not match request.");
        }

        // Returned as a status rather than thrown, so callers' network-failure handling is skipped
        // and _record stays unchanged.
        if (!string.Equals(payload.Hwid, hwid, StringComparison.Ordinal))
        {
            Debug.WriteLine("LIC-23");
            _status = LicenseStatus.HwidMismatch;
            return _status;
        }

        // The payload carries only a key hash, compared case-insensitively with the lowercase hex
        // SHA-256 of the key's UTF-8 bytes.
        var expectedKeyHash = Sha256Hex(licenseKey);
        if (!string.Equals(payload.LicenseKeyHash, expectedKeyHash, StringComparison.OrdinalIgnoreCase))
        {
            Debug.WriteLine("LIC-24");
            throw new LicenseNetworkException("Payload license key hash did not match request.");
        }

        // LastValidatedUtc comes from the server payload rather than the local clock, and
        // InitializeAsync later measures rollback and offline grace against it.
        var record = new LicenseCacheRecord
        {
            LicenseKey = licenseKey,
            Plan = payload.Plan,
            Status = payload.Status,
            ExpiresAtUtc = FromUnixMillis(payload.ExpiresAt),
            UpdatesUntilUtc = FromUnixMillis(payload.UpdatesUntil),
            MaxDevices = payload.MaxDevices,
            LastValidatedUtc = FromUnixMillis(payload.LastValidatedAt),
            Hwid = hwid,
            SignedPayload = signed.Payload,
            SignedSignature = signed.Signature
        };

        await _store.SaveAsync(record, ct).ConfigureAwait(false);

        _record = record;
        _status = MapStatus(record);
        Debug.WriteLine($"LIC-25 {record.Plan}/{_status}");
        return _status;
    }

    /// <summary>
    /// Revoked wins first, then expired by string or by a past ExpiresAtUtc. Otherwise plan "trial"
    /// gives TrialActive and any other plan, null included, gives Active.
    /// </summary>
    private static LicenseStatus MapStatus(LicenseCacheRecord record)
    {
        if (string.Equals(record.Status, "revoked", StringComparison.OrdinalIgnoreCase))
        {
            return LicenseStatus.Revoked;
        }

        if (string.Equals(record.Status, "expired", StringComparison.OrdinalIgnoreCase) ||
            IsTimeExpired(record))
        {
            return LicenseStatus.Expired;
        }

        return string.Equals(record.Plan, "trial", StringComparison.OrdinalIgnoreCase)
            ? LicenseStatus.TrialActive
            : LicenseStatus.Active;
    }

    /// <summary>
    /// A null ExpiresAtUtc never counts as expired.
    /// </summary>
    private static bool IsTimeExpired(LicenseCacheRecord record) =>
        record.ExpiresAtUtc.HasValue && record.ExpiresAtUtc.Value < DateTime.UtcNow;

    /// <summary>
    /// Null stays null; otherwise Unix milliseconds become UTC time, so 1000 is one second past the
    /// Unix epoch.
    /// </summary>
    private static DateTime? FromUnixMillis(long? millis) =>
        millis.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(millis.Value).UtcDateTime : null;
    private static DateTime FromUnixMillis(long millis) =>
        DateTimeOffset.FromUnixTimeMilliseconds(millis).UtcDateTime;

    private static string Sha256Hex(string input) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
}
