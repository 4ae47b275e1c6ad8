using System.Text.Json.Serialization;

namespace TorteFen.Licensing.Models;

/// <summary>
/// Reply to an activation request. Only ExpiresAt, UpdatesUntil and MaxDevices may be absent; a
/// reply missing any other property fails deserialization.
/// </summary>
public sealed record ActivateResponse
{
    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("plan")]
    public required string Plan { get; init; }

    /// <summary>
    /// Null when the server sends no expiry; the type leaves any meaning of absence to the caller.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public long? ExpiresAt { get; init; }

    [JsonPropertyName("activated_at")]
    public required long ActivatedAt { get; init; }

    /// <summary>Optional end of update entitlement.</summary>
    [JsonPropertyName("updates_until")]
    public long? UpdatesUntil { get; init; }

    [JsonPropertyName("max_devices")]
    public int? MaxDevices { get; init; }
}

/// <summary>
/// Outer wrapper returned by the server: a payload string
/// together with its signature.
/// </summary>
public sealed record SignedValidateResponse
{
    /// <summary>
    /// Kept as the raw string so the signature is checked against exactly the bytes the server
    /// sent, before parsing them as a ValidatedPayload.
    /// </summary>
    [JsonPropertyName("payload")]
    public required string Payload { get; init; }

    [JsonPropertyName("signature")]
    public required string Signature { get; init; }
}

/// <summary>
/// The inner payload embedded in <see cref="SignedValidateResponse.Payload"/>.
/// </summary>
public sealed record ValidatedPayload
{
    [JsonPropertyName("nonce")]
    public required string Nonce { get; init; }

    /// <summary>
    /// Server clock value, separate from LastValidatedAt, so a check need not rely on the local
    /// clock.
    /// </summary>
    [JsonPropertyName("server_time")]
    public required long ServerTime { get; init; }

    /// <summary>
    /// A hash of the licence key, not the key itself, so the key need not travel back in the reply.
    /// </summary>
    [JsonPropertyName("license_key_hash")]
    public required string LicenseKeyHash { get; init; }

    [JsonPropertyName("hwid")]
    public required string Hwid { get; init; }

    [JsonPropertyName("plan")]
    public required string Plan { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("expires_at")]
    public long? ExpiresAt { get; init; }

    [JsonPropertyName("last_validated_at")]
    public required long LastValidatedAt { get; init; }

    /// <summary>
    /// Optional end of update entitlement.
    /// </summary>
    [JsonPropertyName("updates_until")]
    public long? UpdatesUntil { get; init; }

    /// <summary>
    /// Optional device cap for the account.
    /// </summary>
    [JsonPropertyName("max_devices")]
    public int? MaxDevices { get; init; }
}

/// <summary>
/// Error body from the server; both fields are required, so an error reply lacking either fails to
/// deserialize into this type.
/// </summary>
public sealed record ApiErrorBody
{
    [JsonPropertyName("error")]
    public required string Error { get; init; }

    [JsonPropertyName("code")]
    public required string Code { get; init; }
}
