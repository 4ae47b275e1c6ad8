/*
 * Checks a cached license proof like the other proof classes, but builds key bytes 0–23 from
 * RuntimeProfile, FormatTable and SessionTags. IsSatisfiedBy memoizes one signature's result for
 * 60 seconds. Evaluate demands that the rebuilt key match ChecksumTable.KeyFingerprint, that
 * canary index 3 fail and that the record's signature verify. It also requires
 * ProofPayload.IsCurrentFor to accept the payload.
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
/// License proof check: composes the Ed25519 verification key from the masked Head, the offset Body,
/// the packed segment and the Tail, and confirms a license record's signed payload is authentic
/// AND unexpired AND bound to the current hardware.
/// </summary>
internal static class McpProof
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
            if (_memoKey == signature && Environment.TickCount64 - _memoTicks < MemoMillis) return _memoResult;
        }

        var result = Evaluate(record, payload, signature);
        lock (_memoLock) { _memoKey = signature; _memoResult = result; _memoTicks = Environment.TickCount64; }
        return result;
    }

    internal static byte[] ComposeKey()
    {
        var key = new byte[32];
        // Bytes 0–7 undo the mask by XORing each PrimaryHead byte with HeadMask, since XOR with
        // the same value is its own inverse.
        for (var i = 0; i < 8; i++) key[i] = (byte)(RuntimeProfile.PrimaryHead[i] ^ RuntimeProfile.HeadMask);
        // Bytes 8–15 subtract 7 per position and keep the low byte, so an entry of 300 at position
        // 0 would become 44. PrimaryBody holds ints, so its entries can exceed 255 before the
        // cast.
        for (var i = 0; i < 8; i++) key[8 + i] = (byte)(FormatTable.PrimaryBody[i] - i * 7);
        // Each 16-bit value fills two bytes, low byte first. A value of 0x1234 would put 0x34 in
        // the even slot and 0x12 in the odd one.
        for (var i = 0; i < 4; i++) { var v = SessionTags.SecondaryPacked[i]; key[16 + 2 * i] = (byte)(v & 0xFF); key[17 + 2 * i] = (byte)(v >> 8); }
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
            // Any change to the tables this key reads must keep this fingerprint matching, or
            // every call fails here with LIC-35.
            if (digest != ChecksumTable.KeyFingerprint)
            {
                Debug.WriteLine("LIC-35");
                return false;
            }

            // Known-bad canary probe: a healthy verify never accepts this canary signature.
            if (Ed25519Ok(key, ChecksumTable.CanaryPayload, ChecksumTable.Canaries[3]))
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
        // A malformed base64 string, or any length other than the 64 bytes of an Ed25519
        // signature, returns false before the verifier is built.
        if (sigBytes.Length != 64) return false;

        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        var verifier = new Ed25519Signer();
        verifier.Init(forSigning: false, new Ed25519PublicKeyParameters(key, 0));
        verifier.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
        return verifier.VerifySignature(sigBytes);
    }

    /// <summary>
    /// Clears the memo so the next IsSatisfiedBy call re-runs Evaluate regardless of signature or
    /// elapsed time.
    /// </summary>
    internal static void ResetForTest() { lock (_memoLock) { _memoKey = null; _memoResult = false; _memoTicks = 0; } }
}
