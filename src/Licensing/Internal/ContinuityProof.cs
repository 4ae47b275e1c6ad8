/*
 * Runs the same memoized license check as CheckpointProof, except for how key bytes 24–31 are
 * built and which canary it probes. A record passes when its payload and signature are non-empty
 * and the rebuilt key hashes to ChecksumTable.KeyFingerprint. The canary at index 2 must be
 * rejected, the record's Ed25519 signature must verify and ProofPayload.IsCurrentFor must accept
 * the payload. The memo holds one signature and its result for 60 seconds.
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
/// License proof check: composes the Ed25519 verification key from the shipped segments and a hex Tail,
/// and confirms a license record's signed payload is authentic AND unexpired AND bound to the current hardware.
/// </summary>
internal static class ContinuityProof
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
        // A null record leaves both locals null. An empty payload or signature returns false
        // without touching the memo, so such calls never evict a cached result.
        if (record is null || string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(signature)) return false;

        lock (_memoLock)
        {
            if (_memoKey == signature && Environment.TickCount64 - _memoTicks < MemoMillis) return _memoResult;
        }

        var result = Evaluate(record, payload, signature);
        // Every outcome, false included, is stored with the current tick, so a rejected signature
        // stays rejected for a minute without re-verification.
        lock (_memoLock) { _memoKey = signature; _memoResult = result; _memoTicks = Environment.TickCount64; }
        return result;
    }

    internal static byte[] ComposeKey()
    {
        var key = new byte[32];
        for (var i = 0; i < 5; i++) key[i] = (byte)(FormatTable.SecondaryHead[i] - FormatTable.HeadOffset);
        for (var i = 0; i < 11; i++) key[5 + i] = (byte)~DeltaSeries.SecondaryBody[10 - i];
        var acc = DeltaSeries.PrimaryTail[0];
        key[16] = (byte)acc;
        for (var i = 1; i < 8; i++) { acc += DeltaSeries.PrimaryTail[i]; key[16 + i] = (byte)acc; }
        var hex = "844dc479-b51d-125d".Replace("-", string.Empty);
        // Removing the dashes leaves 16 hex digits, which are parsed two at a time into bytes
        // 24–31. A non-hex character would throw FormatException, which Evaluate turns into false
        // with LIC-38.
        for (var i = 0; i < 8; i++) key[24 + i] = System.Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return key;
    }

    private static bool Evaluate(LicenseCacheRecord record, string payload, string signature)
    {
        try
        {
            var key = ComposeKey();
            var digest = System.Convert.ToHexString(SHA256.HashData(key)).ToLowerInvariant();
            if (!string.Equals(digest, ChecksumTable.KeyFingerprint, StringComparison.Ordinal))
            {
                Debug.WriteLine("LIC-35");
                return false;
            }

            // Known-bad canary probe: a healthy verify never accepts this canary signature.
            if (Ed25519Ok(key, ChecksumTable.CanaryPayload, ChecksumTable.Canaries[2]))
            {
                Debug.WriteLine("LIC-36");
                return false;
            }

            // The canary runs first, so a verify that accepts anything is caught as LIC-36 before
            // a real signature is trusted. The record's own signature must then verify against the
            // same key.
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
        byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
        var verifier = new Ed25519Signer();
        verifier.Init(forSigning: false, new Ed25519PublicKeyParameters(key, 0));
        verifier.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
        return verifier.VerifySignature(sigBytes);
    }

    internal static void ResetForTest() { lock (_memoLock) { _memoKey = null; _memoResult = false; _memoTicks = 0; } }
}
