using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorteFen.Licensing;
using TorteFen.Replay.Core;

namespace TorteFen.Replay.Services;

/// <summary>
/// Owns capture, listing, deletion, retention and blob GC for one workspace's snapshot folder.
/// Creation, deletion and GC share _lock within the process, and creation and GC also take a named
/// cross-process lock.
/// </summary>
public sealed class SnapshotService
{
    private const string SnapshotsFolderName = "snapshots";
    private const string ManifestFileExt = ".json";
    // Cross-process advisory lock name. ProcessLock is already
    // used for blob GC/eviction — now we extend it to cover snapshot writes too.
    private const string ProcessLockName = "snapshot-mutator";
    private const int MaxTornReadAttempts = 2;
    /// <summary>
    /// A contending instance makes capture or GC wait up to 60 s before it gives up and returns
    /// null or 0.
    /// </summary>
    private static readonly TimeSpan ProcessLockTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Shared by writing and reading manifests, so both sides use the same JSON shape. Null members
    /// are left out when written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string _workspacePath;
    private readonly BlobStore _blobs;
    private readonly string _snapshotsDir;
    /// <summary>
    /// This is a factory rather than a stored rules object, so every capture without an override
    /// builds its rules fresh.
    /// </summary>
    private readonly Func<SnapshotIgnoreRules> _rulesFactory;
    /// <summary>
    /// Serialises CreateSync, DeleteAsync and GarbageCollectAsync within this process. Another
    /// process is only kept out by ReplayProcessLock.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// <paramref name="rulesFactory"/> defaults to <see cref="SnapshotIgnoreRules.Default"/>.
    /// BranchIndex passes one built from the current AppConfig so snapshots stop
    /// shipping node_modules / build outputs into the blob store.
    /// </summary>
    public SnapshotService(string workspacePath, BlobStore blobs, Func<SnapshotIgnoreRules>? rulesFactory = null)
    {
        if (string.IsNullOrWhiteSpace(workspacePath))
            throw new ArgumentException("Workspace path is required.", nameof(workspacePath));
        _workspacePath = workspacePath;
        _blobs = blobs ?? throw new ArgumentNullException(nameof(blobs));
        _snapshotsDir = Path.Combine(ReplayPaths.GetReplayRoot(_workspacePath), SnapshotsFolderName);
        // The default lambda captures the workspace path, so the default rules are built at each
        // capture rather than once here.
        _rulesFactory = rulesFactory ?? (() => SnapshotIgnoreRules.Default(_workspacePath));
    }

    public string SnapshotsDir => _snapshotsDir;
    public BlobStore Blobs => _blobs;

    public event Action<Core.SnapshotManifest>? SnapshotCreated;
    public event Action<string>? SnapshotDeleted;

    /// <summary>
    /// True if any workspace file's mtime is newer than
    /// <paramref name="sinceUtc"/>. Used by BranchIndex to detect whether
    /// the latest post-turn snapshot still reflects the workspace state
    /// (so we can reuse it as the next turn's pre-snapshot) or whether
    /// external edits touched files we haven't recaptured yet.
    /// </summary>
    /// <remarks>
    /// Stat-only — does NOT read file content. Errors fall back to "changed"
    /// so we always err on the side of capturing.
    /// </remarks>
    public bool HasWorkspaceChangedSince(DateTime sinceUtc, CancellationToken ct = default)
    {
        try
        {
            foreach (string abs in WorkspaceFileWalker.EnumerateFiles(_workspacePath, ct))
            {
                // Cancellation returns "unchanged" instead of throwing, so callers get a plain
                // bool either way.
                if (ct.IsCancellationRequested)
                    return false;
                try
                {
                    // GetLastWriteTimeUtc returns a minimal placeholder time if the
                    // file disappeared between enumeration and stat — treat as
                    // un-changed (the file is gone, snapshot wouldn't help).
                    DateTime mtime = File.GetLastWriteTimeUtc(abs);
                    if (mtime > sinceUtc)
                        return true;
                }
                catch
                {
                    // Transient IO error — be conservative and report changed
                    // so caller recaptures.
                    return true;
                }
            }
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            // Walker hit a transport error (network share, EIO, etc.).
            // Conservatively report "changed" so the caller captures —
            // better to over-snapshot than to silently miss real drift.
            Debug.WriteLine($"[SnapshotService] HasWorkspaceChangedSince failed, conservatively returning true: {ex.Message}");
            // An unknown state counts as changed: a needless capture costs time, while a missed
            // one loses a restore point.
            return true;
        }
        // Reached only when every file's mtime is at or before sinceUtc. An empty workspace also
        // returns false here.
        return false;
    }

    /// <summary>
    /// Ensures the snapshot + blob directories exist. Idempotent.
    /// </summary>
    public void Initialize()
    {
        try
        {
            // Errors here are only logged. A missing directory then shows up later as a failed
            // manifest write.
            Directory.CreateDirectory(_snapshotsDir);
            // Sweep up .tortefen-tmp orphans left behind by a crashed
            // manifest write so they don't accumulate forever.
            AtomicFileWriter.CleanupOrphans(_snapshotsDir);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[SnapshotService] Initialize failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Captures the current state of the workspace and stores each non-ignored
    /// file as a content-addressed blob. Returns the manifest describing the
    /// snapshot. Runs synchronously on a worker thread — safe to await.
    /// Uses the constructor-provided rules. Use
    /// <see cref="CreateAsync(string, SnapshotIgnoreRules, CancellationToken)"/>
    /// to override per-capture.
    /// </summary>
    public Task<Core.SnapshotManifest?> CreateAsync(string reason, CancellationToken ct = default)
        => CreateAsync(reason, rulesOverride: null, ct);

    /// <summary>
    /// Per-call rule override. <paramref name="rulesOverride"/> = null
    /// falls back to the constructor-provided factory. Tier limit check is performed
    /// before the capture starts so a locked-out feature never wastes CPU.
    /// </summary>
    public Task<Core.SnapshotManifest?> CreateAsync(string reason, SnapshotIgnoreRules? rulesOverride, CancellationToken ct = default)
    {
        if (!Licensing.LicenseGate.CanSnapshot())
            throw new InvalidOperationException("License limit exceeded");
        // The licence check runs on the caller's thread before Task.Run, so the
        // InvalidOperationException is thrown synchronously. It is not stored in the returned
        // task.
        return Task.Run(() => CreateSync(reason, rulesOverride, ct), ct);
    }

    private Core.SnapshotManifest? CreateSync(string reason, SnapshotIgnoreRules? rulesOverride, CancellationToken ct)
    {
        // Holding _lock for the whole capture means a DeleteAsync or GC in this process waits
        // until the manifest is written.
        lock (_lock)
        {
            // Re-run on every capture so the directory exists and temp orphans are swept, even if
            // the folder was removed since the last call.
            Initialize();

            // Cross-process lock for blob writes + manifest write —
            // prevents GarbageCollectAsync from another TorteFen instance
            // deleting blobs we are about to reference.
            using ReplayProcessLock? procLock = ReplayProcessLock.TryAcquire(_workspacePath, ProcessLockName, ProcessLockTimeout, ct);
            // A null lock means no blobs or manifest were written. Callers must treat null as "no
            // snapshot", not as an error.
            if (procLock == null)
            {
                Debug.WriteLine("[SnapshotService] Cross-process lock unavailable — skipping snapshot to avoid blob/manifest race with another TorteFen instance.");
                return null;
            }

            // The override wins. The factory is only called when no override is passed.
            SnapshotIgnoreRules rules = rulesOverride ?? _rulesFactory();
            // The id has a UTC second stamp plus 8 hex characters of a GUID. Two captures in the
            // same second still get different file names.
            string snapshotId = NewSnapshotId();
            var fileEntries = new List<SnapshotFileEntry>();
            long totalBytes = 0;
            int archived = 0;
            int missing = 0;
            int skippedByRules = 0;
            int ioSinceYield = 0;
            DateTime captureStartUtc = DateTime.UtcNow;

            foreach (string absolutePath in WorkspaceFileWalker.EnumerateFiles(_workspacePath, ct))
            {
                ct.ThrowIfCancellationRequested();
                // Yields the time slice once every 5 files, so a long walk does not hog a core.
                if (++ioSinceYield >= 5)
                {
                    ioSinceYield = 0;
                    Thread.Sleep(0);
                }

                // Shared relative-path normalization with BranchIndex.
                string? relativeNorm = WorkspacePathHelper.TryRelativize(_workspacePath, absolutePath, "SnapshotService");
                // Paths that cannot be made relative to the workspace are dropped silently and are
                // not counted in any tally.
                if (relativeNorm == null)
                    continue;

                // Defense against future walker refactors that drop the
                // segment filter.
                if (WorkspacePathHelper.HasIgnoredSegment(relativeNorm))
                    continue;

                // Length 0 is passed when the stat fails, so the size cap cannot reject the file
                // on that basis; the rules decide by themselves.
                long fileLengthHint = 0;
                try { fileLengthHint = new FileInfo(absolutePath).Length; }
                catch { /* unreadable → ShouldIncludeFile will reject */ }

                if (!rules.ShouldIncludeFile(absolutePath, relativeNorm, fileLengthHint, out string skipReason))
                {
                    Debug.WriteLine($"[SnapshotService] Skip {relativeNorm}: {skipReason}");
                    skippedByRules++;
                    continue;
                }

                long finalLength = 0;
                string blobHash = string.Empty;
                bool wasMissing = false;

                // Layer 3: hash + read under FileShare.ReadWrite, then verify
                // mtime stability. CLI tools (Codex/Claude/etc.) write configs via
                // fopen(w+)/fflush (no fsync) — Layer 1 ReadWrite gives concurrent
                // access, Layer 3 adds opportunistic detection:
                //  • A sustained write storm can defeat the retry. When we hit it
                //    we log and mark the file missing.
                try
                {
                    // At most two reads per file. After that the file is recorded as missing
                    // instead of being retried forever.
                    for (int attempt = 1; attempt <= MaxTornReadAttempts; attempt++)
                    {
                        // An equal mtime before and after the read is taken as "no write happened
                        // during the read". A writer that keeps the mtime unchanged would not be
                        // detected.
                        DateTime mtimeBefore = File.GetLastWriteTimeUtc(absolutePath);
                        byte[] bytes;
                        long observedLength;
                        DateTime mtimeAfter;
                        // FileShare.ReadWrite lets the read open a file that another tool still
                        // holds open for writing.
                        using (var fs = new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            observedLength = fs.Length;
                            // The whole file is buffered in memory. Its size is bounded only by
                            // whatever the rules let through.
                            bytes = new byte[observedLength];
                            int read = 0;
                            while (read < observedLength)
                            {
                                // The cast to int is within range only while the remaining length
                                // fits in int. Larger files overflow here.
                                int n = fs.Read(bytes, read, (int)(observedLength - read));
                                // A zero read means the file shrank under us. The loop stops
                                // instead of spinning.
                                if (n <= 0) break;
                                read += n;
                            }
                            if (read != observedLength)
                            {
                                // Torn short read (length shrank between Length read and Read).
                                Array.Resize(ref bytes, read);
                                observedLength = read;
                            }
                        }
                        mtimeAfter = File.GetLastWriteTimeUtc(absolutePath);
                        if (mtimeBefore == mtimeAfter)
                        {
                            finalLength = observedLength;
                            // The blob is written only after a stable read, so a torn buffer never
                            // becomes content-addressed data.
                            blobHash = _blobs.WriteBlob(bytes);
                            break; // torn-read check passed
                        }
                        // mtime changed during read → torn read candidate.
                        Debug.WriteLine($"[SnapshotService] Torn read detected for {relativeNorm} " +
                                        $"(mtime {mtimeBefore:HH:mm:ss.fff} → {mtimeAfter:HH:mm:ss.fff}), " +
                                        $"attempt {attempt}/{MaxTornReadAttempts}");
                        if (attempt >= MaxTornReadAttempts)
                        {
                            // Missing entries keep an empty hash and length 0. GC skips empty
                            // hashes, and TotalBytes leaves them out.
                            wasMissing = true;
                            missing++;
                            Debug.WriteLine($"[SnapshotService] Persistent torn read, marking {relativeNorm} as missing");
                            break;
                        }
                        Thread.Sleep(50); // small backoff then retry
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[SnapshotService] Skipping {absolutePath}: {ex.Message}");
                    wasMissing = true;
                    missing++;
                }

                // Missing files still get an entry, so the manifest records that the path existed
                // at capture time.
                fileEntries.Add(new SnapshotFileEntry(relativeNorm, blobHash, finalLength, wasMissing));
                // FileCount includes missing entries. It equals Files.Count, not the number of
                // readable files.
                archived++;
                if (!wasMissing) totalBytes += finalLength;
            }

            var manifest = new Core.SnapshotManifest(
                Id: snapshotId,
                CreatedAtUtc: captureStartUtc,
                Reason: reason ?? string.Empty,
                FileCount: archived,
                TotalBytes: totalBytes,
                Files: fileEntries);

            // The file name is the id plus .json. LoadAsync and DeleteAsync rebuild the same path
            // from an id.
            string manifestPath = Path.Combine(_snapshotsDir, snapshotId + ManifestFileExt);
            string json = JsonSerializer.Serialize(manifest, JsonOpts);
            // Atomic manifest write so a reader can never observe
            // a half-written manifest.
            if (!AtomicFileWriter.WriteAllText(manifestPath, json))
            {
                Debug.WriteLine($"[SnapshotService] Manifest write failed for {snapshotId} — snapshot not registered.");
                return null;
            }

            Debug.WriteLine($"[SnapshotService] Created snapshot {snapshotId}: {archived} files, {totalBytes:N0} raw bytes, {missing} missing, {skippedByRules} skipped by rules, blobs total {_blobs.GetTotalSize():N0}");
            // Surface the new snapshot to subscribers.
            try { SnapshotCreated?.Invoke(manifest); }
            catch (Exception ex) { Debug.WriteLine($"[SnapshotService] SnapshotCreated handler threw: {ex.Message}"); }
            return manifest;
        }
    }

    /// <summary>
    /// Lists available manifests sorted by newest first. Cheap — only reads
    /// manifest JSON files, not blob contents.
    /// </summary>
    public IReadOnlyList<Core.SnapshotManifest> ListSnapshots()
    {
        var result = new List<Core.SnapshotManifest>();
        try
        {
            if (!Directory.Exists(_snapshotsDir)) return result;

            // Unreadable or partial manifests are skipped here. In GC the same condition aborts
            // the sweep instead.
            foreach (string file in Directory.EnumerateFiles(_snapshotsDir, "*.json"))
            {
                Core.SnapshotManifest? m = TryReadManifest(file);
                if (m != null) result.Add(m);
            }

            // Newest first. Equal timestamps fall back to a descending ordinal id, so the order
            // stays stable between calls.
            result.Sort((a, b) =>
            {
                int cmp = b.CreatedAtUtc.CompareTo(a.CreatedAtUtc);
                if (cmp != 0) return cmp;
                return string.Compare(b.Id, a.Id, StringComparison.Ordinal);
            });
        }
        catch (Exception ex)
        {
            // On error, the manifests collected so far are returned, possibly unsorted, instead of
            // throwing.
            Debug.WriteLine($"[SnapshotService] ListSnapshots failed: {ex.Message}");
        }
        return result;
    }

    public Task<Core.SnapshotManifest?> LoadAsync(string snapshotId, CancellationToken ct = default)
        => Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // A missing, unreadable or unparsable manifest all yield null. Callers cannot tell
            // these cases apart.
            return TryReadManifest(Path.Combine(_snapshotsDir, snapshotId + ManifestFileExt));
        }, ct);

    /// <summary>
    /// Deletes a snapshot manifest. Blobs are left in place — call
    /// <see cref="GarbageCollectAsync"/> separately to reclaim orphaned blobs.
    /// Cooperates with the service lock so a deletion can't slice the
    /// directory out from under a concurrent snapshot creation.
    /// </summary>
    public Task<bool> DeleteAsync(string snapshotId, CancellationToken ct = default) => Task.Run(() =>
    {
        ct.ThrowIfCancellationRequested();
        // Taking the service lock means a deletion never runs in the middle of a capture in this
        // process.
        lock (_lock)
        {
            // The snapshot id is used as a file name as given. A missing file returns false, not
            // an error.
            string path = Path.Combine(_snapshotsDir, snapshotId + ManifestFileExt);
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    Debug.WriteLine($"[SnapshotService] Deleted snapshot manifest {snapshotId}");
                    // Raised only after the file is actually gone, and still inside _lock, so a
                    // subscriber runs while the lock is held.
                    try { SnapshotDeleted?.Invoke(snapshotId); }
                    catch (Exception ex) { Debug.WriteLine($"[SnapshotService] SnapshotDeleted handler threw: {ex.Message}"); }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SnapshotService] DeleteAsync failed for {snapshotId}: {ex.Message}");
            }
            return false;
        }
    }, ct);

    /// <summary>
    /// Drops manifests older than the effective cutoff.
    /// <c>retentionDays &lt;= 0</c> disables time-based retention. After manifest
    /// deletion, runs a blob GC so the reclaimed manifests actually free disk bytes.
    /// </summary>
    public Task<int> EnforceRetentionAsync(int retentionDays, CancellationToken ct = default) => Task.Run(async () =>
    {
        ct.ThrowIfCancellationRequested();
        // The snapshot list is read once, so manifests created after this point are never picked
        // for deletion in this pass.
        IReadOnlyList<Core.SnapshotManifest> all = ListSnapshots();
        IReadOnlyList<string> toDelete = SnapshotRetention.SelectForDeletion(all, DateTime.UtcNow, retentionDays);
        if (toDelete.Count == 0) return 0;

        int deleted = 0;
        foreach (string id in toDelete)
        {
            ct.ThrowIfCancellationRequested();
            // Each delete takes _lock separately, so captures can interleave between deletions.
            if (await DeleteAsync(id, ct).ConfigureAwait(false))
                deleted++;
        }

        // GC runs even if some deletions failed. GC failures other than cancellation are only
        // logged, and the count of deleted manifests is still returned.
        try
        {
            int removed = await GarbageCollectAsync(ct).ConfigureAwait(false);
            Debug.WriteLine($"[SnapshotService] Retention deleted {deleted} manifest(s) + {removed} unreferenced blob(s)");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[SnapshotService] Retention GC sub-step failed: {ex.Message}");
        }
        return deleted;
    }, ct);

    /// <summary>
    /// Deletes from the blob store every blob whose hash is not referenced by
    /// any manifest. Costly: reads each manifest and enumerates the whole blob
    /// store. Run it only after bulk deletions.
    /// </summary>
    /// <remarks>
    /// The candidate list comes from <see cref="BlobStore.EnumerateAllHashes"/>;
    /// any hash not referenced by a live manifest is deleted.
    /// If any manifest cannot be parsed, abort the sweep — deleting
    /// blobs while we cannot prove all references would be data loss.
    /// </remarks>
    public Task<int> GarbageCollectAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        // _lock is taken before the process lock, in the same order CreateSync uses, so the two
        // paths always acquire locks in one order.
        lock (_lock)
        {
            ct.ThrowIfCancellationRequested();
            // Cross-process lock — another TorteFen instance may be
            // creating snapshots referencing the very blobs we're about
            // to delete. Acquire before scanning so the file set is stable.
            using ReplayProcessLock? procLock = ReplayProcessLock.TryAcquire(_workspacePath, ProcessLockName, ProcessLockTimeout, ct);
            if (procLock == null)
            {
                Debug.WriteLine("[SnapshotService] GC skipped: cross-process lock unavailable. Will retry on next eviction trigger.");
                return 0;
            }
            // OrdinalIgnoreCase means hashes differing only in letter case count as the same blob.
            var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int manifestCount = 0;
            int unreadableManifests = 0;

            if (Directory.Exists(_snapshotsDir))
            {
                foreach (string file in Directory.EnumerateFiles(_snapshotsDir, "*.json"))
                {
                    ct.ThrowIfCancellationRequested();
                    Core.SnapshotManifest? m = TryReadManifest(file);
                    // An unreadable manifest is counted rather than skipped, because its
                    // references are unknown.
                    if (m == null) { unreadableManifests++; continue; }
                    manifestCount++;
                    foreach (SnapshotFileEntry f in m.Files)
                    {
                        // Entries for missing files carry an empty hash and protect no blob.
                        if (!string.IsNullOrEmpty(f.BlobHash))
                            referenced.Add(f.BlobHash);
                    }
                }
            }

            // Refuse to sweep if we couldn't decode at least one manifest —
            // its references are unknown, so any blob might still be in use.
            if (unreadableManifests > 0)
            {
                Debug.WriteLine($"[SnapshotService] GC abort: {unreadableManifests} manifest(s) unreadable. " +
                                "Refusing to sweep — user should clean .tortefen/replay/snapshots/ manually.");
                // Returns 0 with nothing deleted. Every later GC also aborts until the bad
                // manifest is removed.
                return 0;
            }

            int removedBlobs = 0;
            foreach (string hash in _blobs.EnumerateAllHashes())
            {
                ct.ThrowIfCancellationRequested();
                if (referenced.Contains(hash)) continue;
                // A failed delete is not counted. The blob stays until a later sweep.
                if (_blobs.DeleteBlob(hash)) removedBlobs++;
            }

            Debug.WriteLine($"[SnapshotService] GC done: scanned {manifestCount} manifests, " +
                            $"referenced {referenced.Count} hashes, deleted {removedBlobs} unreferenced blobs.");
            return removedBlobs;
        }
    }, ct);

    // ---- helpers ----

    private static Core.SnapshotManifest? TryReadManifest(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // FileShare.Read lets other readers open the manifest at the same time, but fails if a
            // writer still holds it open.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new StreamReader(fs);
            string json = reader.ReadToEnd();
            return JsonSerializer.Deserialize<Core.SnapshotManifest>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[SnapshotService] TryReadManifest failed for {path}: {ex.Message}");
            return null;
        }
    }

    private static string NewSnapshotId()
    {
        // e.g. "snap_20260423T120305Z_a1b2c3d4"
        string stamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ");
        // 8 hex characters keep 32 random bits of the GUID.
        string rand = Guid.NewGuid().ToString("N").Substring(0, 8);
        return $"snap_{stamp}_{rand}";
    }
}
