using System;
using System.Text.Json.Serialization;

namespace TorteFen.Licensing.Models;

/// <summary>
/// Local license cache entry holding the activation response and its signature.
/// </summary>
public sealed record LicenseCacheRecord
{
    /// <summary>
    /// License identifier.
    /// </summary>
    public required string LicenseKey { get; init; }

    /// <summary>
    /// Plan name.
    /// </summary>
    public required string Plan { get; init; }

    /// <summary>
    /// License status at last validation.
    /// </summary>
    public required string Status { get; init; }

    /// <summary>
    /// License expiration in UTC.
    /// </summary>
    public DateTime? ExpiresAtUtc { get; init; }

    /// <summary>
    /// Update entitlement expiration in UTC.
    /// </summary>
    public DateTime? UpdatesUntilUtc { get; init; }

    /// <summary>
    /// Maximum number of activations.
    /// </summary>
    public int? MaxDevices { get; init; }

    /// <summary>
    /// Last successful validation timestamp (UTC).
    /// </summary>
    public required DateTime LastValidatedUtc { get; init; }

    /// <summary>
    /// Raw JSON payload of the signed license response.
    /// </summary>
    public string? SignedPayload { get; init; }

    /// <summary>
    /// Ed25519 signature over SignedPayload (base64-encoded).
    /// </summary>
    public string? SignedSignature { get; init; }

    /// <summary>
    /// Hardware ID captured at activation time.
    /// </summary>
    public required string Hwid { get; init; }

    /// <summary>
    /// Shows at most the last four characters; a key shorter than four is returned whole. Excluded
    /// from JSON so it is never persisted.
    /// </summary>
    [JsonIgnore]
    public string KeyLast4 => LicenseKey.Length >= 4 ? LicenseKey[^4..] : LicenseKey;
}
