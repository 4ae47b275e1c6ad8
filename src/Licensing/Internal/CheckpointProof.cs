/*
 * Decides whether a cached license record holds a genuine, current proof, and remembers the answer
 * for each signature for a minute. IsSatisfiedBy filters out empty input and consults the memo. On
 * a miss, Evaluate rebuilds the 32-byte Ed25519 key and requires its SHA-256 to match
 * ChecksumTable.KeyFingerprint. It then confirms that a canary signature is refused, verifies the
 * record's signature and defers to ProofPayload.IsCurrentFor. Exceptions become false, and false
 * results are memoized like true ones.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorteFen.Licensing.Models;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace TorteFen.Licensing.Internal;

/// <summary>
/// License proof check: composes the Ed25519 verification key from the shipped segments and
/// confirms a license record's signed payload is authentic AND unexpired AND bound to the current hardware.
/// </summary>
internal static class CheckpointProof
{
    // Memo of the last verified signature and its result.
    private const long MemoMillis = 6L * 10_000L;
    private static readonly object _memoLock = new();
    private static string? _memoKey;
    private static bool _memoResult;
    private static long _memoTicks;

    internal static bool IsSatisfiedBy(LicenseCacheRecord record)
    {
        var payload = record?.SignedPayload;
        var signature = record?.SignedSignature;
        if (record is null || string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(signature)) return false;

        lock (_memoLock)
        {
            // MemoMillis is 6 × 10,000 = 60,000 ms of TickCount64, so a call with the same
            // signature within a minute returns the stored result. On such a hit the payload and
            // Hwid are not rechecked.
            if (_memoKey == signature && Environment.TickCount64 - _memoTicks < MemoMillis) return _memoResult;
        }

        // Evaluate runs outside the lock so that a slow verify does not block memo reads.
        // Concurrent callers may both evaluate, and the last one to store wins.
        var result = Evaluate(record, payload, signature);
        lock (_memoLock) { _memoKey = signature; _memoResult = result; _memoTicks = Environment.TickCount64; }
        return result;
    }

    internal static byte[] ComposeKey()
    {
        var key = new byte[32];
        for (var i = 0; i < 5; i++) key[i] = (byte)(FormatTable.SecondaryHead[i] - FormatTable.HeadOffset);
        // Bytes 5–15 are the bitwise complements of SecondaryBody, taken from its last element
        // back to its first.
        for (var i = 0; i < 11; i++) key[5 + i] = (byte)~DeltaSeries.SecondaryBody[10 - i];
        var acc = DeltaSeries.PrimaryTail[0];
        key[16] = (byte)acc;
        // Bytes 16–23 are running sums of PrimaryTail cut to a byte, so deltas of 10 then 5 would
        // give 10 then 15. ContinuityProof and RestoreProof read the same table.
        for (var i = 1; i < 8; i++) { acc += DeltaSeries.PrimaryTail[i]; key[16 + i] = (byte)acc; }
        key[24] = 132;
        var tag = System.Convert.FromBase64String("TcR5tR0SXQ==");
        for (var i = 0; i < 7; i++) key[25 + i] = tag[i];
        return key;
    }

    private static bool Evaluate(LicenseCacheRecord record, string payload, string signature)
    {
        try
        {
            var key = ComposeKey();
            var digest = System.Convert.ToHexString(SHA256.HashData(key)).ToLowerInvariant();
            // The fingerprint check runs before any verify, so an altered segment table fails here
            // with LIC-35 instead of verifying against a wrong key.
            if (digest != ChecksumTable.KeyFingerprint)
            {
                Debug.WriteLine("LIC-35");
                return false;
            }

            // Known-bad canary probe: a healthy verify never accepts this canary signature.
            if (Ed25519Ok(key, ChecksumTable.CanaryPayload, ChecksumTable.Canaries[6]))
            {
                Debug.WriteLine("LIC-36");
                return false;
            }

            if (!Ed25519Ok(key, payload, signature)) return false;

            // Authentic + unexpired + bound to the current hardware.
            return ProofPayload.IsCurrentFor(payload, record.Hwid);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"LIC-38 {ex.GetType().Name}");
            return false;
        }
    }

    private static bool Ed25519Ok(byte[] key, string payload, string signatureBase64)
    {
        byte[] sigBytes;
        try { sigBytes = System.Convert.FromBase64String(signatureBase64); }
        catch (FormatException) { return false; }
        if (sigBytes.Length != 64) return false;

        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        var verifier = new Ed25519Signer();
        verifier.Init(forSigning: false, new Ed25519PublicKeyParameters(key, 0));
        verifier.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
        return verifier.VerifySignature(sigBytes);
    }

    internal static void ResetForTest() { lock (_memoLock) { _memoKey = null; _memoResult = false; _memoTicks = 0; } }
}
