using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorteFen.Licensing.Models;

namespace TorteFen.Licensing;

/// <summary>
/// Persists the active license to
/// <c>%LOCALAPPDATA%\TorteFen\license.dat</c> encrypted with two layers:
/// (1) DPAPI per-user binding via
/// <see cref="ProtectedData"/>, so a copy of the file dropped onto
/// another account / another machine is unreadable; (2) an AES-256-GCM
/// envelope whose key is derived from the current HWID via PBKDF2,
/// so even an attacker who can run code as the user but on a different
/// HWID image cannot decrypt it. The plaintext record is a JSON
/// document — never logged, never returned from this class.
/// </summary>
/// <remarks>
/// Thread-safety: all mutating operations serialize through a single
/// instance lock inside the store. The cache is small and the file
/// is read/written rarely, so the lock is uncontended in practice.
/// </remarks>
public sealed class LicenseStore : ILicenseStore
{
    /// <summary>Length of the per-record PBKDF2 salt, in bytes.</summary>
    private const int SaltBytes = 16;

    /// <summary>AES-GCM nonce length, in bytes.</summary>
    private const int NonceBytes = 12;

    /// <summary>AES-GCM authentication tag length, in bytes.</summary>
    private const int TagBytes = 16;

    /// <summary>AES-256 key length, in bytes.</summary>
    private const int AesKeyBytes = 32;

    /// <summary>Number of PBKDF2 iterations.</summary>
    private const int Pbkdf2Iterations = 100_000;

    /// <summary>
    /// The HWID is recomputed on every load and save rather than cached, so a hardware change takes
    /// effect on the next call.
    /// </summary>
    private readonly IHwidProvider _hwid;
    private readonly string _filePath;
    private readonly object _lock = new();

    public LicenseStore(IHwidProvider hwid)
        : this(hwid, DefaultPath())
    {
    }

    /// <summary>
    /// Test seam — supply an alternate file path (e.g. into a temp directory)
    /// without disturbing the user's real LicenseStore.
    /// </summary>
    public LicenseStore(IHwidProvider hwid, string filePath)
    {
        _hwid = hwid;
        _filePath = filePath;
    }

    private static string DefaultPath()
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "TorteFen", "license.dat");
    }

    public Task<LicenseCacheRecord?> LoadAsync(CancellationToken ct = default)
    {
        // The lock covers the whole synchronous body; the returned Task is always already
        // completed, so there is no await inside the lock.
        lock (_lock)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                // A missing file is the normal first-run case and returns null, the same as every
                // unreadable case below.
                if (!File.Exists(_filePath))
                {
                    return Task.FromResult<LicenseCacheRecord?>(null);
                }
                byte[] blob = File.ReadAllBytes(_filePath);

                byte[] dpapiOuter;
                try
                {
                    // CurrentUser scope binds the outer layer to this Windows account, so it must
                    // match the scope used in SaveAsync.
                    dpapiOuter = ProtectedData.Unprotect(blob, optionalEntropy: null, DataProtectionScope.CurrentUser);
                }
                catch (CryptographicException ex)
                {
                    // DPAPI key lost (account restore / profile rollback) — the
                    // file is permanently unreadable for this user.
                    Debug.WriteLine("LIC-26 " + ex.GetType().Name);
                    return Task.FromResult<LicenseCacheRecord?>(null);
                }

                // The minimum is 16 + 12 + 16 = 44 bytes, an empty-plaintext envelope. Anything
                // shorter cannot be sliced and is treated as no cache.
                if (dpapiOuter.Length < SaltBytes + NonceBytes + TagBytes)
                {
                    Debug.WriteLine("LIC-27");
                    return Task.FromResult<LicenseCacheRecord?>(null);
                }

                // The offsets mirror the write order in SaveAsync: salt at 0, nonce at 16, tag at
                // 28, ciphertext from 44. Changing either side breaks every existing file.
                ReadOnlySpan<byte> outer = dpapiOuter;
                byte[] salt = outer.Slice(0, SaltBytes).ToArray();
                byte[] nonce = outer.Slice(SaltBytes, NonceBytes).ToArray();
                byte[] tag = outer.Slice(SaltBytes + NonceBytes, TagBytes).ToArray();
                int ctLen = dpapiOuter.Length - SaltBytes - NonceBytes - TagBytes;
                byte[] ciphertext = outer.Slice(SaltBytes + NonceBytes + TagBytes, ctLen).ToArray();

                string currentHwid;
                try
                {
                    // The HWID is computed only after the DPAPI layer succeeds, so an unreadable
                    // file never touches the hardware provider.
                    currentHwid = _hwid.ComputeHwid();
                }
                catch (Exception ex)
                {
                    // HWID unobtainable (WMI off, service account, sterile image) — same
                    // recovery as DPAPI loss: treat as "no cache", let the verifier move on.
                    Debug.WriteLine("LIC-28 " + ex.GetType().Name);
                    return Task.FromResult<LicenseCacheRecord?>(null);
                }

                // PBKDF2 runs 100,000 iterations per load, so this call is the expensive step.
                byte[] aesKey = DeriveKey(currentHwid, salt);

                // AES-GCM ciphertext and plaintext have equal length, so the buffer is sized from
                // ctLen.
                byte[] plaintext = new byte[ctLen];
                try
                {
                    using var aes = new AesGcm(aesKey, TagBytes);
                    aes.Decrypt(nonce, ciphertext, tag, plaintext, associatedData: null);
                }
                catch (CryptographicException ex)
                {
                    // Tag mismatch — the HWID-derived key mismatch means the file
                    // came from a different machine or is tampered. Treat as
                    // "no cache" and let the verifier move on.
                    Debug.WriteLine("LIC-29 " + ex.GetType().Name);
                    return Task.FromResult<LicenseCacheRecord?>(null);
                }

                LicenseCacheRecord? record;
                try
                {
                    // A document that parses but is the JSON literal null returns null rather than
                    // throwing, hence the separate check below.
                    record = JsonSerializer.Deserialize<LicenseCacheRecord>(plaintext, JsonOptions);
                }
                catch (JsonException ex)
                {
                    Debug.WriteLine("LIC-30 " + ex.GetType().Name);
                    return Task.FromResult<LicenseCacheRecord?>(null);
                }

                if (record is null)
                {
                    return Task.FromResult<LicenseCacheRecord?>(null);
                }

                // Defense-in-depth: even though the HWID is part of PBKDF2 input,
                // the HWID stored in the record must match the current one too.
                if (!string.Equals(record.Hwid, currentHwid, StringComparison.Ordinal))
                {
                    // Record.Hwid is stamped by SaveAsync, so this only rejects records that
                    // decrypted under the current key yet carry a different stored HWID.
                    Debug.WriteLine("LIC-31");
                    return Task.FromResult<LicenseCacheRecord?>(null);
                }

                return Task.FromResult<LicenseCacheRecord?>(record);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that it is not swallowed by the catch-all below,
                // which turns every other error into "no cache".
                throw;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("LIC-32 " + ex.GetType().Name);
                return Task.FromResult<LicenseCacheRecord?>(null);
            }
        }
    }

    public Task SaveAsync(LicenseCacheRecord record, CancellationToken ct = default)
    {
        lock (_lock)
        {
            ct.ThrowIfCancellationRequested();

            // Unlike LoadAsync, an HWID failure here propagates to the caller instead of being
            // absorbed.
            string currentHwid = _hwid.ComputeHwid();
            // The caller's Hwid value is always overwritten with the current one, keeping the
            // check in LoadAsync consistent with the derived key.
            var stamped = record with { Hwid = currentHwid };

            byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(stamped, JsonOptions);

            // A fresh salt per save means the key differs on every write even for the same HWID.
            byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
            // A fresh random nonce per save; reusing a nonce under the same key would break GCM
            // confidentiality.
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceBytes);
            byte[] aesKey = DeriveKey(currentHwid, salt);

            byte[] tag = new byte[TagBytes];
            byte[] ciphertext = new byte[plaintext.Length];
            using (var aes = new AesGcm(aesKey, TagBytes))
            {
                aes.Encrypt(nonce, plaintext, ciphertext, tag, associatedData: null);
            }

            // Layout: salt | nonce | tag | ciphertext, then DPAPI-wrap the whole blob.
            int blobLen = SaltBytes + NonceBytes + TagBytes + ciphertext.Length;
            byte[] preOuter = new byte[blobLen];
            Buffer.BlockCopy(salt, 0, preOuter, 0, SaltBytes);
            Buffer.BlockCopy(nonce, 0, preOuter, SaltBytes, NonceBytes);
            Buffer.BlockCopy(tag, 0, preOuter, SaltBytes + NonceBytes, TagBytes);
            Buffer.BlockCopy(ciphertext, 0, preOuter, SaltBytes + NonceBytes + TagBytes, ciphertext.Length);

            // Must use the same scope as Unprotect in LoadAsync.
            byte[] dpapiOuter = ProtectedData.Protect(preOuter, optionalEntropy: null, DataProtectionScope.CurrentUser);

            // GetDirectoryName returns an empty string for a bare file name, which is why the
            // empty check guards CreateDirectory.
            string dir = Path.GetDirectoryName(_filePath)!;
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Atomic write — temp + File.Move(overwrite:true). Avoids tearing a
            // partially-written cache if the process is killed mid-write.
            string tempPath = _filePath + ".tmp";
            // The fixed ".tmp" name is shared, so concurrent writers would need to be serialized
            // by something beyond this instance lock.
            File.WriteAllBytes(tempPath, dpapiOuter);
            // The overwrite replaces any previous license file in one step, so a reader sees
            // either the old or the new file, never a partial one.
            File.Move(tempPath, _filePath, overwrite: true);

            return Task.CompletedTask;
        }
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Cancellation is checked before the delete only; once deletion starts it is not
            // interrupted.
            ct.ThrowIfCancellationRequested();
            try
            {
                if (File.Exists(_filePath))
                {
                    // A file that disappears between the Exists check and the Delete does not
                    // throw, since File.Delete ignores missing files.
                    File.Delete(_filePath);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A locked or inaccessible file is logged at debug and not escalated.
                Debug.WriteLine("LIC-33 " + ex.GetType().Name);
            }
            return Task.CompletedTask;
        }
    }

    private static byte[] DeriveKey(string hwid, byte[] salt)
    {
        // Parameters must stay identical between save and load (SHA-256, 100,000 iterations,
        // 32-byte output), or existing files stop decrypting.
        return Rfc2898DeriveBytes.Pbkdf2(
            password: hwid,
            salt: salt,
            iterations: Pbkdf2Iterations,
            hashAlgorithm: HashAlgorithmName.SHA256,
            outputLength: AesKeyBytes);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
    };
}
