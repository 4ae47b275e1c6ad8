using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using TorteFen.Replay.Core;

namespace TorteFen.Replay.Services;

/// <summary>
/// Content-addressed blob store for shadow snapshots.
/// Files are named by their SHA-256 hash, stored under
/// the replay root's objects/{hash[0:2]}/{hash}.br
/// Brotli-compressed on write.
/// </summary>
public sealed class BlobStore
{
    private const string ObjectsFolderName = "objects";
    private const int PrefixLen = 2;
    private const string TempSuffix = ".tmp";
    private const string BrotliSuffix = ".br";
    private const int HashHexLen = 64;

    private readonly string _objectsDir;

    public BlobStore(string workspacePath)
    {
        if (string.IsNullOrWhiteSpace(workspacePath))
            throw new ArgumentException("Workspace path is required.", nameof(workspacePath));

        _objectsDir = Path.Combine(ReplayPaths.GetReplayRoot(workspacePath), ObjectsFolderName);
    }

    /// <summary>Directory containing blob objects.</summary>
    public string ObjectsDir => _objectsDir;

    public void Initialize()
    {
        try
        {
            // Creating the folder first means the temp sweep below does not throw on a fresh
            // workspace; all failures here are only logged, so startup continues.
            Directory.CreateDirectory(_objectsDir);

            // Clean up orphan .tmp files from interrupted writes
            foreach (var tmp in Directory.EnumerateFiles(_objectsDir, "*.tmp", SearchOption.AllDirectories))
            {
                try { File.Delete(tmp); }
                catch (Exception ex) { Debug.WriteLine($"[BlobStore] Tmp cleanup failed for {tmp}: {ex.Message}"); }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[BlobStore] Initialize failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Write content to the blob store. Returns the SHA-256 hash.
    /// If the blob already exists, this is a no-op (dedup).
    /// Content is Brotli-compressed before writing.
    /// </summary>
    public string WriteBlob(byte[] content)
    {
        if (content == null) throw new ArgumentNullException(nameof(content));

        var hash = ComputeHash(content);
        var blobPath = ResolveBlobPath(hash);
        var compressedPath = blobPath + BrotliSuffix;

        // Dedup: blob already exists (either compressed or uncompressed)
        if (File.Exists(compressedPath) || File.Exists(blobPath))
            return hash;

        var dir = Path.GetDirectoryName(compressedPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Unique temp name avoids collision when two processes write the same blob
        var tmpPath = $"{compressedPath}.{Environment.ProcessId}.{Environment.CurrentManagedThreadId}{TempSuffix}";
        try
        {
            // The using block must close before the move so the Brotli stream flushes its final
            // block and the file handle is released; moving earlier would publish a truncated
            // blob.
            using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var brotli = new BrotliStream(fs, CompressionLevel.Fastest, leaveOpen: false))
            {
                brotli.Write(content, 0, content.Length);
            }

            // Move without overwrite — first writer wins if destination appeared between check and move
            try
            {
                // The rename within one directory is the commit point: readers only ever see the
                // final name once the compressed bytes are fully written, so a crash leaves at
                // most a stray temp file for Initialize to remove.
                File.Move(tmpPath, compressedPath, overwrite: false);
            }
            catch (IOException)
            {
                // Another process won the race — that's fine, blob already exists
                if (File.Exists(compressedPath))
                {
                    try { File.Delete(tmpPath); } catch { /* best-effort cleanup */ }
                    Debug.WriteLine($"[BlobStore] Concurrent write detected for {hash[..8]}…, using existing blob");
                    return hash;
                }
                throw;
            }

            return hash;
        }
        catch
        {
            // Clean up partial temp file on failure
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { /* best-effort */ }
            throw;
        }
    }

    /// <summary>
    /// Read blob content by SHA-256 hash. Returns null if not found.
    /// Transparently decompresses Brotli-compressed blobs.
    /// </summary>
    public byte[] ReadBlob(string hash)
    {
        if (string.IsNullOrEmpty(hash)) return null;

        var path = ResolveBlobPath(hash);
        var compressedPath = path + BrotliSuffix;

        try
        {
            // Try compressed version first
            if (File.Exists(compressedPath))
                return Decompress(compressedPath, brotli: true);

            // Fallback: legacy blobs without the .br suffix
            if (File.Exists(path))
                return Decompress(path, brotli: false);

            return null;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[BlobStore] ReadBlob failed for {hash}: {ex.Message}");
            return null;
        }
    }

    private static byte[] Decompress(string path, bool brotli)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Files without the .br suffix are legacy uncompressed blobs and are returned as stored.
        Stream stream = brotli ? new BrotliStream(fs, CompressionMode.Decompress) : fs;
        using (stream)
        using (var ms = new MemoryStream())
        {
            stream.CopyTo(ms);
            return ms.ToArray();
        }
    }

    /// <summary>Check if a blob exists in the store.</summary>
    public bool HasBlob(string hash)
    {
        if (string.IsNullOrEmpty(hash)) return false;
        var path = ResolveBlobPath(hash);
        return File.Exists(path) || File.Exists(path + BrotliSuffix);
    }

    /// <summary>Enumerate all blob hashes currently in the store.</summary>
    public IEnumerable<string> EnumerateAllHashes()
    {
        if (!Directory.Exists(_objectsDir)) yield break;

        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var shardDir in Directory.EnumerateDirectories(_objectsDir))
        {
            foreach (var file in Directory.EnumerateFiles(shardDir))
            {
                var name = Path.GetFileName(file);
                if (name.EndsWith(TempSuffix, StringComparison.Ordinal)) continue;
                var h = name.EndsWith(BrotliSuffix, StringComparison.Ordinal)
                    ? name[..^BrotliSuffix.Length]
                    : name;
                // Only names of exactly 64 characters are reported, which skips stray files; the
                // set removes the duplicate when both the .br and unsuffixed forms of one hash
                // exist.
                if (h.Length == HashHexLen && seen.Add(h))
                    yield return h;
            }
        }
    }

    /// <summary>Delete a blob from the store. Returns true if it existed.</summary>
    public bool DeleteBlob(string hash)
    {
        if (string.IsNullOrEmpty(hash)) return false;
        var path = ResolveBlobPath(hash);
        var present = false;

        // Both forms are removed so a hash cannot linger under one name after deletion; a failure
        // on one still attempts the other.
        foreach (var p in new[] { path + BrotliSuffix, path })
        {
            try
            {
                if (File.Exists(p))
                {
                    File.Delete(p);
                    present = true;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[BlobStore] DeleteBlob failed for {p}: {ex.Message}");
            }
        }

        return present;
    }

    /// <summary>Get the stored size of a blob (compressed size on disk).</summary>
    public long GetBlobSize(string hash)
    {
        if (string.IsNullOrEmpty(hash)) return 0;
        var path = ResolveBlobPath(hash);
        try
        {
            var compressed = new FileInfo(path + BrotliSuffix);
            if (compressed.Exists) return compressed.Length;
            var uncompressed = new FileInfo(path);
            return uncompressed.Exists ? uncompressed.Length : 0;
        }
        catch { return 0; }
    }

    /// <summary>Get total size of all blobs on disk (compressed).</summary>
    public long GetTotalSize()
    {
        long total = 0;
        try
        {
            if (!Directory.Exists(_objectsDir)) return 0;
            foreach (var shardDir in Directory.EnumerateDirectories(_objectsDir))
            {
                foreach (var file in Directory.EnumerateFiles(shardDir))
                {
                    // This counts every file in the shard folders, including leftover temp files,
                    // so the total can exceed the sum of GetBlobSize over listed hashes.
                    try { total += new FileInfo(file).Length; }
                    catch { /* file may have been deleted between enumeration and stat */ }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[BlobStore] GetTotalSize partial failure: {ex.Message}");
        }
        return total;
    }

    private string ResolveBlobPath(string hash)
    {
        // Shard by first 2 hex chars → 256 subdirs, prevents flat directory degradation
        var h = hash.ToLowerInvariant();
        // A one-character hash has no shard prefix and resolves directly under the objects folder.
        if (h.Length < PrefixLen) return Path.Combine(_objectsDir, h);
        var prefix = h.Substring(0, PrefixLen);
        return Path.Combine(_objectsDir, prefix, h);
    }

    private static string ComputeHash(byte[] content)
    {
        var bytes = SHA256.HashData(content);
        // Lower-case hex matches ResolveBlobPath, giving a 64-character name such as
        // objects/3f/3f9a….br.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
