using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;
using TorteFen.Licensing.Internal;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace TorteFen.Licensing;

/// <summary>
/// Ed25519 verifier for license responses, independent of
/// <see cref="ResponseVerifier"/>: it assembles the same public key through
/// a different layout. The key is only used if its SHA-256 digest matches the
/// published fingerprint and the canary signature does not verify under it;
/// otherwise every verification fails closed.
/// </summary>
public sealed class PayloadAuthenticator : IResponseVerifier
{
    private readonly byte[]? _key;

    /// <summary>
    /// Assembles the 32-byte public key from five segments
    /// (5 + 11 + 8 + 1 + 7 bytes).
    /// </summary>
    internal static byte[] ComposeKeyVariant2()
    {
        // The segment layout must stay in step with the tables it reads; any byte change alters
        // the digest checked in the constructor.
        var arena = new byte[32];

        // Segment 1 — [0, 5): head bytes offset by 51.
        for (int i = 0; i < 5; i++)
        {
            arena[i] = (byte)(FormatTable.SecondaryHead[i] - 51);
        }

        // Segment 2 — [5, 16): body bytes complemented, read back to front.
        for (int i = 0; i < 11; i++)
        {
            arena[5 + i] = (byte)~DeltaSeries.SecondaryBody[10 - i];
        }

        // Segment 3 — [16, 24): u16 values written little-endian.
        for (int i = 0; i < 4; i++)
        {
            ushort packed = SessionTags.SecondaryPacked[i];
            arena[16 + 2 * i] = (byte)(packed & 0xFF);
            arena[17 + 2 * i] = (byte)(packed >> 8);
        }

        // Segment 4 — [24]: literal one-byte stamp.
        arena[24] = 132;

        // Segment 5 — [25, 32): leading 7 bytes of the base64 tail.
        byte[] canonical = Convert.FromBase64String("TcR5tR0SXQ==");
        // Only the first 7 decoded bytes are used; the rest of the decoded array is ignored.
        for (int i = 0; i < 7; i++)
        {
            arena[25 + i] = canonical[i];
        }
        return arena;
    }

    public PayloadAuthenticator()
    {
        // Both checks run once at construction, so a rejected key stays null for the instance's
        // lifetime.
        byte[] candidate = ComposeKeyVariant2();

        // This fingerprint is the same one ResponseVerifier checks, so both composers must produce
        // the same 32 bytes.
        bool digestMatches = string.Equals(
            Convert.ToHexString(SHA256.HashData(candidate)).ToLowerInvariant(),
            "b97c3a5000ff6140acc82f1c2269cc34ea7e3fc31ad9375204fb3c3eec149eba",
            StringComparison.Ordinal);

        // The canary must not verify; a key that accepts it is rejected.
        bool falsifierHoldsUnderVariant = !Check(
            candidate, "{\"probe\":1}", ChecksumTable.Canaries[1]);

        // The log code distinguishes a digest mismatch (LIC-35) from an accepted canary (LIC-36).
        if (!digestMatches || !falsifierHoldsUnderVariant)
        {
            Debug.WriteLine(digestMatches ? "LIC-36" : "LIC-35");
            _key = null;
            return;
        }
        _key = candidate;
    }

    /// <inheritdoc />
    public bool Verify(string payloadJson, string signatureBase64)
    {
        // A null key means construction rejected it, and every call returns false.
        byte[]? candidate = _key;
        return candidate is not null && Check(candidate, payloadJson, signatureBase64);
    }

    private static bool Check(byte[] key, string payload, string signatureBase64)
    {
        // Null or empty input returns false before any base64 or crypto work.
        if (string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(signatureBase64))
        {
            return false;
        }

        byte[] sig;
        try { sig = Convert.FromBase64String(signatureBase64); }
        catch (FormatException) { return false; }
        // Ed25519 signatures are exactly 64 bytes; other lengths are rejected without calling the
        // signer.
        if (sig.Length != 64) { return false; }

        try
        {
            byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
            // The key array must be 32 bytes from offset 0; the constructor guarantees this for
            // composed keys.
            var publicKey = new Ed25519PublicKeyParameters(key, 0);
            var verifier = new Ed25519Signer();
            verifier.Init(false, publicKey);
            verifier.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
            return verifier.VerifySignature(sig);
        }
        catch (Exception ex)
        {
            Debug.WriteLine("LIC-34 " + ex.GetType().Name);
            return false;
        }
    }
}
