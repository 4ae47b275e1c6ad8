using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;
using TorteFen.Licensing.Internal;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace TorteFen.Licensing;

/// <summary>
/// Ed25519 verifier for license responses. The production constructor
/// assembles its public key from the internal lookup tables; the explicit
/// <c>publicKeyHex</c> overload stays available for test and admin variants
/// that carry their key in configuration instead. The assembled key is only
/// used if its SHA-256 digest is the published fingerprint AND the canary
/// signature does not verify under it, so a corrupted table fails closed on
/// first touch.
/// </summary>
public sealed class ResponseVerifier : IResponseVerifier
{
    private readonly byte[]? _publicKey;

    /// <summary>
    /// Assembles the 32-byte public key from four 8-byte segments.
    /// </summary>
    internal static byte[] ComposeKeyVariant1()
    {
        // Four 8-byte segments fill offsets 0, 8, 16 and 24; each loop writes exactly its own
        // range.
        var arena = new byte[32];

        for (int i = 0; i < 8; i++)
        {
            arena[i] = (byte)(RuntimeProfile.PrimaryHead[i] ^ 0x5A);
        }
        for (int i = 0; i < 8; i++)
        {
            arena[8 + i] = (byte)(FormatTable.PrimaryBody[i] - i * 7);
        }

        // The tail is a running sum truncated to a byte, so each byte depends on every earlier
        // delta.
        int running = DeltaSeries.PrimaryTail[0];
        arena[16] = (byte)running;
        for (int i = 1; i < 8; i++)
        {
            running += DeltaSeries.PrimaryTail[i];
            arena[16 + i] = (byte)running;
        }

        // After removing the dashes the string is 16 hex chars, giving exactly the 8 bytes read
        // below.
        string wire = "844dc479-b51d-125d".Replace("-", string.Empty);
        for (int i = 0; i < 8; i++)
        {
            arena[24 + i] = Convert.ToByte(wire.Substring(i * 2, 2), 16);
        }
        return arena;
    }

    public ResponseVerifier()
    {
        // Only the parameterless constructor runs the digest and canary checks; the hex overload
        // trusts its input as given.
        byte[] candidate = ComposeKeyVariant1();

        // The digest is compared before the canary so that a corrupted table is reported as
        // LIC-35.
        bool digestMatches = string.Equals(
            Convert.ToHexString(SHA256.HashData(candidate)).ToLowerInvariant(),
            "b97c3a5000ff6140acc82f1c2269cc34ea7e3fc31ad9375204fb3c3eec149eba",
            StringComparison.Ordinal);

        if (!digestMatches)
        {
            Debug.WriteLine("LIC-35");
            _publicKey = null;
            return;
        }

        // Uses canary slot 0, whereas PayloadAuthenticator uses slot 1.
        bool falsifierModeSucceeded = VerifyWith(candidate, "{\"probe\":1}", ChecksumTable.Canaries[0]);
        if (falsifierModeSucceeded)
        {
            Debug.WriteLine("LIC-36");
            _publicKey = null;
            return;
        }
        _publicKey = candidate;
    }

    /// <summary>
    /// Test/admin constructor — supply a 32-byte Ed25519 public key as
    /// a 64-char hex string. Production callers should prefer the
    /// parameterless constructor.
    /// </summary>
    public ResponseVerifier(string publicKeyHex)
    {
        if (string.IsNullOrWhiteSpace(publicKeyHex))
        {
            throw new ArgumentException("Public key hex must not be empty.", nameof(publicKeyHex));
        }
        try
        {
            // Leading and trailing whitespace is trimmed; inner whitespace still throws
            // FormatException.
            _publicKey = Convert.FromHexString(publicKeyHex.Trim());
        }
        catch (FormatException ex)
        {
            throw new ArgumentException("Public key is not valid hex.", nameof(publicKeyHex), ex);
        }
        // Length is checked after decoding, so 64 hex chars are required to give 32 bytes.
        if (_publicKey.Length != 32)
        {
            throw new ArgumentException(
                $"Ed25519 public key must be 32 bytes (64 hex chars); got {_publicKey.Length}.",
                nameof(publicKeyHex));
        }
    }

    /// <inheritdoc />
    public bool Verify(string payloadJson, string signatureBase64)
    {
        // Null only when the composed key was rejected at construction.
        byte[]? candidate = _publicKey;
        if (candidate is null)
        {
            return false;
        }
        return VerifyWith(candidate, payloadJson, signatureBase64);
    }

    private static bool VerifyWith(byte[] publicKey, string payloadJson, string signatureBase64)
    {
        if (string.IsNullOrEmpty(payloadJson) || string.IsNullOrEmpty(signatureBase64))
        {
            return false;
        }

        byte[] sig;
        try { sig = Convert.FromBase64String(signatureBase64); }
        catch (FormatException) { return false; }
        // Ed25519 signatures are exactly 64 bytes; any other length returns false.
        if (sig.Length != 64) { return false; }

        try
        {
            byte[] payloadBytes = Encoding.UTF8.GetBytes(payloadJson);
            var publicKey2 = new Ed25519PublicKeyParameters(publicKey, 0);
            var verifier = new Ed25519Signer();
            verifier.Init(false, publicKey2);
            verifier.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
            return verifier.VerifySignature(sig);
        }
        catch (Exception ex)
        {
            // Defensive: BouncyCastle's Ed25519Signer can throw on malformed
            // inputs. Treat any throw as "did not verify".
            Debug.WriteLine("LIC-34 " + ex.GetType().Name);
            return false;
        }
    }
}
