using System;
using System.Text.Json;

namespace TorteFen.Licensing.Internal;

/// <summary>
/// Post-verify assertions over a signed license payload: the hardware binding must match the
/// current machine and the copy must not be expired or revoked.
/// </summary>
internal static class ProofPayload
{
    /// <summary>
    /// Parsing errors throw; callers catch them and treat them as failure.
    /// </summary>
    internal static bool IsCurrentFor(string payloadJson, string boundHwid)
    {
        using var doc = JsonDocument.Parse(payloadJson);
        var root = doc.RootElement;

        // A payload without an hwid field is rejected, as is one whose hwid differs from the
        // record's in any character, including case.
        if (!root.TryGetProperty("hwid", out var hwidElement)) return false;
        if (!string.Equals(hwidElement.GetString(), boundHwid, StringComparison.Ordinal)) return false;

        // A missing status passes; only "revoked" or "expired", in any case, fail.
        if (root.TryGetProperty("status", out var statusElement))
        {
            var status = statusElement.GetString();
            if (string.Equals(status, "revoked", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase))
                return false;
        }

        // Milliseconds since the Unix epoch. A missing or non-numeric expires_at means no expiry,
        // and so does a value too large for a long.
        if (root.TryGetProperty("expires_at", out var expiresElement) &&
            expiresElement.ValueKind == JsonValueKind.Number &&
            expiresElement.TryGetInt64(out var expiresAtMs))
        {
            if (DateTimeOffset.FromUnixTimeMilliseconds(expiresAtMs).UtcDateTime < DateTime.UtcNow)
                return false;
        }

        return true;
    }
}
