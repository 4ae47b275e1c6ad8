/*
 * Decides whether a cached license record carries a valid signed snapshot. It rebuilds a 32-byte
 * Ed25519 public key from several constant tables and confirms its SHA-256 digest matches a fixed
 * value. It then requires that a fixed probe message does not verify. Last, it verifies the
 * record's payload signature and checks the payload against the record's hardware ID. Verdicts are
 * memoized by signature string for one minute.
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

internal static class SnapshotProof
{
    private const long MemoMillis = 60_000;
    private static readonly object _memoLock = new();
    private static string? _memoKey;
    private static bool _memoResult;
    private static long _memoTicks;

    internal static bool IsSatisfiedBy(LicenseCacheRecord? record)
    {
        var payload = record?.SignedPayload;
        var signature = record?.SignedSignature;
        // A null record, or an empty payload or signature, is rejected without touching the memo.
        if (record is null || string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(signature)) return false;

        lock (_memoLock)
        {
            // TickCount64 is monotonic, so clock changes cannot stretch or shorten the one-minute
            // memo; the memo key is the signature alone.
            if (_memoKey == signature && Environment.TickCount64 - _memoTicks < MemoMillis)
                return _memoResult;
        }

        // Evaluation runs outside the lock, so concurrent callers may each evaluate, and the last
        // to finish writes the memo.
        var verdict = Evaluate(record, payload, signature);

        lock (_memoLock)
        {
            _memoKey = signature;
            _memoResult = verdict;
            _memoTicks = Environment.TickCount64;
        }

        return verdict;
    }

    internal static byte[] ComposeKey()
    {
        var key = new byte[32];
        for (var i = 0; i < 5; i++) key[i] = (byte)(FormatTable.SecondaryHead[i] - 51);
        for (var i = 0; i < 11; i++) key[5 + i] = (byte)~DeltaSeries.SecondaryBody[10 - i];
        for (var i = 0; i < 4; i++)
        {
            var packed = SessionTags.SecondaryPacked[i];
            key[16 + 2 * i] = (byte)(packed & 0xFF);
            key[17 + 2 * i] = (byte)(packed >> 8);
        }
        var hex = "844dc479-b51d-125d".Replace("-", string.Empty);
        for (var i = 0; i < 8; i++) key[24 + i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return key;
    }

    private static bool Evaluate(LicenseCacheRecord record, string payload, string signature)
    {
        try
        {
            var key = ComposeKey();
            var actual = Convert.ToHexString(SHA256.HashData(key)).ToLowerInvariant();
            if (!string.Equals(actual, "b97c3a5000ff6140acc82f1c2269cc34ea7e3fc31ad9375204fb3c3eec149eba", StringComparison.Ordinal))
            {
                Debug.WriteLine("LIC-35");
                return false;
            }
            // Verifying the fixed probe message against the stored canary signature must fail; if
            // it succeeds, the record is rejected.
            if (Ed25519Ok(key, "{\"probe\":1}", ChecksumTable.Canaries[4]))
            {
                Debug.WriteLine("LIC-36");
                return false;
            }
            if (!Ed25519Ok(key, payload, signature)) return false;
            return ProofPayload.IsCurrentFor(payload, record.Hwid);
        }
        catch (Exception ex)
        {
            // Any exception, including a key the Ed25519 library rejects, becomes a false verdict.
            Debug.WriteLine($"LIC-38 {ex.GetType().Name}");
            return false;
        }
    }

    private static bool Ed25519Ok(byte[] key, string payload, string signatureBase64)
    {
        byte[] sig;
        try { sig = Convert.FromBase64String(signatureBase64); }
        catch (FormatException) { return false; }
        // Ed25519 signatures are exactly 64 bytes; other lengths and bad Base64 return false
        // instead of throwing.
        if (sig.Length != 64) return false;

        var signedBytes = Encoding.UTF8.GetBytes(payload);
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
        verifier.BlockUpdate(signedBytes, 0, signedBytes.Length);
        return verifier.VerifySignature(sig);
    }

    internal static void ResetForTest()
    {
        lock (_memoLock)
        {
            _memoKey = null;
            _memoResult = false;
            _memoTicks = 0;
        }
    }
}
