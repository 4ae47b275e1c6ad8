using System.Text.Json.Serialization;

namespace TorteFen.Licensing.Models;

/// <summary>
/// Server response carrying an authentication nonce.
/// </summary>
public sealed record NonceResponse
{
    /// <summary>Server-issued challenge nonce.</summary>
    [JsonPropertyName("nonce")]
    public required string Nonce { get; init; }

    /// <summary>Lifetime of the nonce as reported by the server.</summary>
    [JsonPropertyName("expires_in")]
    public required int ExpiresIn { get; init; }
}
