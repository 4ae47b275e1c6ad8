/*
 * Saves each turn's reconstructed before-and-after file contents as one zip in a checkpoints
 * folder under the workspace's replay root, and loads or deletes those zips by turn ID. SaveAsync
 * checks the license gate, then on a worker thread stages the zip, writing pre/ and post/ entries
 * per file and a manifest.json last that records the per-file statuses. After a successful stage,
 * the oldest zips are evicted until the folder fits the size cap. LoadAsync reopens the zip, reads
 * the manifest and pulls each listed file's entries back. Every path maps the turn ID to a file
 * name through SafeZipFileName, so save, load and delete agree on one name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TorteFen.Licensing;
using TorteFen.Replay.Core;

namespace TorteFen.Replay.Services;

public sealed class CheckpointStore
{
    /// <summary>
    /// Upper bound on a single pre or post entry, measured in UTF-8 bytes: 5 × 1024 × 1024 =
    /// 5,242,880.
    /// </summary>
    private const long PerFileMaxBytes = 5L * 1024 * 1024;
    private const string CheckpointsFolderName = "checkpoints";

    /// <summary>
    /// Used for both serializing and deserializing so the manifest round-trips with the same shape;
    /// a null FailReason is left out of the written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Written as manifest.json inside each zip; the JSON property names are the on-disk format, so
    /// renaming them stops existing checkpoints from loading.
    /// </summary>
    private sealed record CheckpointManifest(
        [property: JsonPropertyName("turnId")]    string TurnId,
        [property: JsonPropertyName("ideName")]   string IdeName,
        [property: JsonPropertyName("savedAtUtc")] DateTime SavedAtUtc,
        [property: JsonPropertyName("files")]     List<ManifestFileEntry> Files);

    /// <summary>
    /// Path is workspace-relative for archived files, but is the absolute input path when the file
    /// could not be relativized.
    /// </summary>
    private sealed record ManifestFileEntry(
        [property: JsonPropertyName("path")]       string Path,
        [property: JsonPropertyName("preStatus")]  ReconstructionStatus PreStatus,
        [property: JsonPropertyName("postStatus")] PostStateStatus PostStatus,
        [property: JsonPropertyName("failReason")] string? FailReason);

    private readonly string _workspacePath;
    private readonly string _checkpointsDir;
    private readonly long _capBytes;
    /// <summary>
    /// Serializes EnforceCap runs on this instance so two saves don't evict files from the same
    /// directory listing at once.
    /// </summary>
    private readonly object _capLock = new();

    
    public CheckpointStore(string workspacePath, int capMb)
    {
        if (string.IsNullOrWhiteSpace(workspacePath))
            throw new ArgumentException("Workspace path is required.", nameof(workspacePath));
        _workspacePath = workspacePath;
        _checkpointsDir = Path.Combine(ReplayPaths.GetReplayRoot(_workspacePath), CheckpointsFolderName);
        // Caps below 50 MB are raised to 50: a capMb of 10 becomes 50 × 1024 × 1024 = 52,428,800
        // bytes. The cast to long comes before the multiplication so large caps don't overflow
        // int.
        var capChecked = Math.Max(50, capMb);
        _capBytes = (long)capChecked * 1024L * 1024L;
    }

    public string CheckpointsDir => _checkpointsDir;

    
    /// <summary>
    /// Called at the start of every save as well; failures are only logged, so callers get no
    /// signal from here.
    /// </summary>
    public void Initialize()
    {
        try
        {
            Directory.CreateDirectory(_checkpointsDir);
            AtomicFileWriter.CleanupOrphans(_checkpointsDir);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[CheckpointStore] Initialize failed: {ex.Message}");
        }
    }

    
    /// <summary>
    /// The license check runs on the caller's thread and throws synchronously before any task is
    /// created; only the zip work runs on the thread pool.
    /// </summary>
    public Task<TurnCheckpoint> SaveAsync(
        string turnId,
        string ideName,
        IReadOnlyList<ReconstructionResult> results,
        CancellationToken ct = default)
    {
        if (!LicenseGate.CanSaveCheckpoint())
            throw new InvalidOperationException("License limit exceeded");
        return Task.Run(() => SaveSync(turnId, ideName, results, ct), ct);
    }

    private TurnCheckpoint SaveSync(
        string turnId,
        string ideName,
        IReadOnlyList<ReconstructionResult> results,
        CancellationToken ct)
    {
        Initialize();

        string safeZipName = SafeZipFileName(turnId);
        string finalZipPath = Path.Combine(_checkpointsDir, safeZipName);

        var manifestFiles = new List<ManifestFileEntry>();
        // Starts at Verified and keeps the numerically greatest per-file status; the post
        // aggregate starts at Captured and drops to Missing as soon as any file lacks a post
        // entry.
        ReconstructionStatus aggregatePreStatus = ReconstructionStatus.Verified;
        PostStateStatus aggregatePostStatus = PostStateStatus.Captured;

        bool staged = AtomicFileWriter.Stage(finalZipPath, fs =>
        {
            // leaveOpen keeps the stream supplied by Stage open when the archive is disposed, so
            // closing it is left to Stage.
            using var archive = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: true);
            foreach (var r in results)
            {
                // Checked between files, so cancellation throws out of the staging callback before
                // the manifest is written.
                ct.ThrowIfCancellationRequested();
                var perFile = AddOneFileToArchive(archive, r);
                manifestFiles.Add(perFile);
                if (perFile.PreStatus > aggregatePreStatus)
                    aggregatePreStatus = perFile.PreStatus;
                if (perFile.PostStatus == PostStateStatus.Missing)
                    aggregatePostStatus = PostStateStatus.Missing;
            }

            // Added after all file entries so it lists every outcome, including files that were
            // rejected or only partly captured.
            var man = new CheckpointManifest(turnId, ideName, DateTime.UtcNow, manifestFiles);
            var manifestEntry = archive.CreateEntry("manifest.json", CompressionLevel.Fastest);
            using var ms = manifestEntry.Open();
            using var sw = new StreamWriter(ms, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            sw.Write(JsonSerializer.Serialize(man, ManifestJsonOptions));
        });

        // Eviction runs only when staging reported success, and it spares the zip just written.
        if (staged)
        {
            EnforceCap(safeZipName);
        }

        // An empty results list reports Unreconstructable and Missing, since no file contributed
        // to the aggregates. RelativePath is the full zip path with backslashes turned into
        // forward slashes.
        return new TurnCheckpoint(
            TurnId: turnId,
            Status: results.Count == 0 ? ReconstructionStatus.Unreconstructable : aggregatePreStatus,
            PostStatus: results.Count == 0 ? PostStateStatus.Missing : aggregatePostStatus,
            RelativePath: finalZipPath.Replace('\\', '/'));
    }

    
    /// <summary>
    /// Returns a manifest entry for every input, even rejected ones, so the manifest accounts for
    /// all results. Files outside the workspace or under an ignored segment get no archive entries.
    /// </summary>
    private ManifestFileEntry AddOneFileToArchive(ZipArchive archive, ReconstructionResult r)
    {
        var rel = WorkspacePathHelper.TryRelativize(_workspacePath, r.FilePath, nameof(CheckpointStore));
        if (rel is null)
            return new ManifestFileEntry(r.FilePath, ReconstructionStatus.Unreconstructable,
                                         PostStateStatus.Missing, "outside workspace");
        if (WorkspacePathHelper.HasIgnoredSegment(rel))
            return new ManifestFileEntry(rel, ReconstructionStatus.Unreconstructable,
                                         PostStateStatus.Missing, "ignored path segment");

        // A failure while adding pre content is logged and downgrades only this file's pre status,
        // instead of failing the whole save.
        bool preCaptured = false;
        if (r.PreContent is not null)
        {
            try
            {
                AddTextEntry(archive, $"pre/{rel}", r.PreContent);
                preCaptured = true;
            }
            catch (Exception ex) { Debug.WriteLine($"[CheckpointStore] Failed to add pre/{rel}: {ex.Message}"); }
        }

        bool postCaptured = false;
        try
        {
            if (!IsPostStateMissing(r))
            {
                AddTextEntry(archive, $"post/{rel}", r.PostContent);
                postCaptured = true;
            }
        }
        catch (Exception ex) { Debug.WriteLine($"[CheckpointStore] Failed to add post/{rel}: {ex.Message}"); }

        var postStatus = postCaptured ? PostStateStatus.Captured : PostStateStatus.Missing;
        // The incoming status is kept only when pre content was written: a result marked Verified
        // but with null PreContent is recorded as Unreconstructable.
        var preStatus  = preCaptured  ? r.Status : ReconstructionStatus.Unreconstructable;
        return new ManifestFileEntry(rel, preStatus, postStatus, r.FailReason);
    }

    
    /// <summary>
    /// True when reconstruction gave no post content (the turn deleted the file) or failed in a way
    /// that means the current file couldn't be read; these reason prefixes must match the strings
    /// the reconstruction step produces.
    /// </summary>
    private static bool IsPostStateMissing(ReconstructionResult r)
    {
        if (r.PostContent is null) return true;
        if (r.Status is not ReconstructionStatus.Unreconstructable
                    and not ReconstructionStatus.Uncertain)
            return false;
        if (r.FailReason is null) return false;
        return r.FailReason.StartsWith("file too large", StringComparison.Ordinal)
            || r.FailReason.StartsWith("read failed", StringComparison.Ordinal)
            || r.FailReason.StartsWith("file missing", StringComparison.Ordinal);
    }

    private static void AddTextEntry(ZipArchive archive, string entryPath, string content)
    {
        // The limit is checked against encoded bytes, not characters, so multi-byte text reaches
        // it sooner.
        int byteCount = System.Text.Encoding.UTF8.GetByteCount(content);
        if (byteCount > PerFileMaxBytes)
        {
            // Skipped quietly rather than thrown, so one large file does not abort the archive.
            Debug.WriteLine($"[CheckpointStore] Skipping oversized entry: {entryPath}");
            return;
        }
        var entry = archive.CreateEntry(entryPath, CompressionLevel.Fastest);
        using var stream = entry.Open();
        // UTF-8 without a byte order mark, matching how the manifest is written.
        using var sw = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        sw.Write(content);
    }

    
    /// <summary>
    /// Keeps letters, digits, '-' and '_' and replaces every other character with '_', so an ID
    /// can't add path separators: "t:1/a" becomes "t_1_a.zip". IDs that differ only in replaced
    /// characters map to the same file name.
    /// </summary>
    private static string SafeZipFileName(string turnId)
    {
        var sb = new StringBuilder(turnId.Length + 4);
        foreach (char c in turnId)
        {
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        }
        sb.Append(".zip");
        return sb.ToString();
    }

    
    /// <summary>
    /// A null or empty ID gives null without starting a task; LoadSync also returns null instead of
    /// throwing when the zip is missing or unreadable.
    /// </summary>
    public Task<LoadedCheckpoint?> LoadAsync(string turnId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(turnId))
            return Task.FromResult<LoadedCheckpoint?>(null);
        return Task.Run(() => LoadSync(turnId, ct), ct);
    }

    
    public Task<bool> DeleteAsync(string turnId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(turnId)) return Task.FromResult(false);
        // Cancellation propagates to the caller; any other failure is logged and reported as
        // false.
        return Task.Run(() =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                string path = Path.Combine(_checkpointsDir, SafeZipFileName(turnId));
                // A zip that is already gone counts as deleted, so repeated deletes still return
                // true.
                if (!File.Exists(path)) return true; 
                File.Delete(path);
                Debug.WriteLine($"[CheckpointStore] Deleted checkpoint zip: {path}");
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Debug.WriteLine($"[CheckpointStore] DeleteAsync failed for {turnId}: {ex.Message}");
                return false;
            }
        }, ct);
    }

    /// <summary>
    /// Returns null for a missing zip, a missing or null manifest, or any read error other than
    /// cancellation. A file whose entries are absent still appears in the result, with null
    /// contents.
    /// </summary>
    private LoadedCheckpoint? LoadSync(string turnId, CancellationToken ct)
    {
        string zipPath = Path.Combine(_checkpointsDir, SafeZipFileName(turnId));
        if (!File.Exists(zipPath))
        {
            Debug.WriteLine($"[CheckpointStore] LoadSync: zip not found at {zipPath}");
            return null;
        }

        try
        {
            using var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var archive = new System.IO.Compression.ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: false);

            var manifestEntry = archive.GetEntry("manifest.json");
            if (manifestEntry is null)
            {
                Debug.WriteLine($"[CheckpointStore] LoadSync: manifest.json missing in {zipPath}");
                return null;
            }

            CheckpointManifest? manifest;
            using (var ms = manifestEntry.Open())
            using (var sr = new StreamReader(ms))
            {
                // Deserialized with the same options used on save, so the property shapes match.
                manifest = JsonSerializer.Deserialize<CheckpointManifest>(sr.ReadToEnd(), ManifestJsonOptions);
            }
            if (manifest is null || manifest.Files is null)
            {
                Debug.WriteLine($"[CheckpointStore] LoadSync: manifest deserialize returned null for {zipPath}");
                return null;
            }

            var loadedFiles = new List<LoadedCheckpointFile>(manifest.Files.Count);
            foreach (var f in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                string? pre  = null;
                string? post = null;
                // Entries are looked up only for non-empty paths without a colon, which excludes
                // drive-qualified absolute paths such as those stored for files outside the
                // workspace; those files come back with null contents.
                if (!string.IsNullOrEmpty(f.Path) && !f.Path.Contains(':'))
                {
                    pre  = TryReadEntry(archive, "pre/"  + f.Path);
                    post = TryReadEntry(archive, "post/" + f.Path);
                }
                string absPath = WorkspacePathHelper.ResolveAbsolute(_workspacePath, f.Path);
                loadedFiles.Add(new LoadedCheckpointFile(
                    RelativePath: f.Path,
                    AbsolutePath: absPath,
                    PreContent:   pre,
                    PostContent:  post,
                    PreStatus:    f.PreStatus,
                    PostStatus:   f.PostStatus,
                    FailReason:   f.FailReason));
            }

            return new LoadedCheckpoint(
                TurnId:    manifest.TurnId,
                IdeName:   manifest.IdeName,
                SavedAtUtc: manifest.SavedAtUtc,
                Files:     loadedFiles);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Debug.WriteLine($"[CheckpointStore] LoadSync failed for {zipPath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// A missing entry and a read error both yield null, so one damaged entry doesn't fail the
    /// whole load.
    /// </summary>
    private static string? TryReadEntry(ZipArchive archive, string entryPath)
    {
        try
        {
            var entry = archive.GetEntry(entryPath);
            if (entry is null) return null;
            using var stream = entry.Open();
            using var sr     = new StreamReader(stream, System.Text.Encoding.UTF8);
            return sr.ReadToEnd();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[CheckpointStore] TryReadEntry failed for {entryPath}: {ex.Message}");
            return null;
        }
    }

    
    /// <summary>
    /// Sums every .zip in the folder and, if the total exceeds the cap, deletes the oldest-created
    /// zips first until it fits, skipping the one named currentZipFileName. Example: with a cap of
    /// 52,428,800 bytes, a 60 MB total and oldest zips of 4 MB and 8 MB, both are deleted and the
    /// total drops to 48 MB.
    /// </summary>
    private void EnforceCap(string currentZipFileName)
    {
        lock (_capLock)
        {
            try
            {
                if (!Directory.Exists(_checkpointsDir))
                    return;

                var files = new List<FileInfo>();
                long total = 0;
                foreach (var f in Directory.EnumerateFiles(_checkpointsDir, "*.zip"))
                {
                    var fi = new FileInfo(f);
                    files.Add(fi);
                    total += fi.Length;
                }

                if (total <= _capBytes)
                    return;

                files.Sort((a, b) => a.CreationTimeUtc.CompareTo(b.CreationTimeUtc));
                int deleted = 0;
                foreach (var fi in files)
                {
                    if (total <= _capBytes) break;
                    // Matches names without regard to case, so the newly saved zip survives even
                    // if it alone exceeds the cap.
                    if (string.Equals(fi.Name, currentZipFileName, StringComparison.OrdinalIgnoreCase))
                        continue; 
                    var len = fi.Length;
                    try
                    {
                        fi.Delete();
                        // Only sizes that were actually deleted are subtracted; a file that can't
                        // be deleted keeps counting, and the loop moves on to the next oldest.
                        total -= len;
                        deleted++;
                        Debug.WriteLine($"[CheckpointStore] Cap evict: {fi.Name} ({len:N0} bytes)");
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[CheckpointStore] Failed to delete {fi.Name}: {ex.Message}");
                    }
                }

                if (deleted > 0)
                {
                    Debug.WriteLine($"[CheckpointStore] Cap cleanup deleted {deleted} zip(s); total now {total:N0} bytes");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[CheckpointStore] EnforceCap failed: {ex.Message}");
            }
        }
    }
}
