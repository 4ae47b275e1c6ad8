/*
 * Zips a set of workspace files into a timestamped archive in the replay backups folder, and can
 * later put the workspace back as that archive recorded it. CreateBackupAsync and
 * RestoreFromBackupAsync push the blocking work onto Task.Run. Creation writes each readable file
 * under a files/ prefix and ends with a manifest.json that lists requested paths with missing and
 * out-of-workspace flags; restore works entirely from that manifest. ListBackups and GetStats read
 * the same folder, and EnforceRetention prunes old zips and their .meta siblings. The workspace
 * path given at construction anchors both relativizing on backup and resolving on restore.
 */
using TorteFen.Replay.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace TorteFen.Replay.Services
{
    /// <summary>
    /// Bu patch uygulanmadan önce tüm hedef dosyaları zip'ler. Backup yoksa hiçbir şey patchlenmez.
    /// Zip sıkıştırma ThreadPool'a verilir; UI thread asla blocking I/O görmez.
    /// </summary>
    public sealed class BackupService
    {
        private const string BackupsFolderName = "backups";
        private readonly string _workspacePath;
        private readonly string _backupsDir;
        /// <summary>
        /// Floor on pruning: EnforceRetention never considers the five newest zips by last write
        /// time, whatever their age.
        /// </summary>
        private const int MinBackupsKept = 5;

        public BackupService(string workspacePath)
        {
            // Whitespace-only paths are rejected too, because every backup entry and restore
            // target is resolved against this root.
            if (string.IsNullOrWhiteSpace(workspacePath))
            {
                throw new ArgumentException("Workspace path is required.", nameof(workspacePath));
            }

            _workspacePath = workspacePath;
            _backupsDir = Path.Combine(ReplayPaths.GetReplayRoot(_workspacePath), BackupsFolderName);
        }

        public string BackupsDir => _backupsDir;

        /// <summary>
        /// Creates the backups folder if needed and passes it to AtomicFileWriter.CleanupOrphans;
        /// any failure only reaches debug output, so returning does not prove the folder exists.
        /// </summary>
        public void Initialize()
        {
            try
            {
                Directory.CreateDirectory(_backupsDir);
                AtomicFileWriter.CleanupOrphans(_backupsDir);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[BackupService] Initialize failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes zips last written more than retentionDays ago, but only among those ranked after
        /// the five newest. Example: with eight zips and retentionDays 30, indices 0-4 stay, and of
        /// indices 5-7 only those last written more than 30 days ago are removed.
        /// </summary>
        public void EnforceRetention(int retentionDays)
        {
            // Zero or negative disables pruning entirely.
            if (retentionDays <= 0)
            {
                return;
            }

            try
            {
                if (!Directory.Exists(_backupsDir))
                {
                    return;
                }

                // Newest first, so list position is the ranking used to skip the protected five.
                var files = Directory.EnumerateFiles(_backupsDir, "*.zip")
                    .Select(p => new FileInfo(p))
                    .OrderByDescending(fi => fi.LastWriteTimeUtc)
                    .ToList();

                if (files.Count <= MinBackupsKept)
                {
                    return;
                }

                var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
                var deleted = 0;
                for (int i = MinBackupsKept; i < files.Count; i++)
                {
                    var fi = files[i];
                    // A file newer than the cutoff is kept, and the loop goes on scanning the
                    // older ones after it.
                    if (fi.LastWriteTimeUtc >= cutoff)
                    {
                        continue;
                    }
                    try
                    {
                        fi.Delete();
                        // The sibling name appends .meta to the full zip name; it is removed only
                        // after the zip delete succeeds, so a failed zip delete leaves both.
                        var sibling = fi.FullName + ".meta";
                        if (File.Exists(sibling)) File.Delete(sibling);
                        // Counted only when both deletes succeed; a failed .meta delete after the
                        // zip is gone is logged but not counted.
                        deleted++;
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("[BackupService] Retention delete failed for " + fi.Name + ": " + ex.Message);
                    }
                }
                if (deleted > 0)
                {
                    Debug.WriteLine($"[BackupService] Retention pruned {deleted} backup(s) older than {retentionDays}d");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[BackupService] EnforceRetention failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Counts and sums the lengths of .zip files only, so .meta siblings are excluded; any
        /// error reports (0, 0), which looks the same as an empty folder.
        /// </summary>
        public (int count, long bytes) GetStats()
        {
            try
            {
                if (!Directory.Exists(_backupsDir))
                {
                    return (0, 0);
                }

                var files = Directory.EnumerateFiles(_backupsDir, "*.zip")
                    .Select(p => new FileInfo(p))
                    .ToList();
                return (files.Count, files.Sum(fi => fi.Length));
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[BackupService] GetStats failed: " + ex.Message);
                return (0, 0);
            }
        }

        /// <summary>
        /// The null check runs on the caller's thread, so ArgumentNullException is thrown directly
        /// rather than through the task; passing ct to Task.Run means an already cancelled token
        /// yields a cancelled task without starting the work.
        /// </summary>
        public Task<string> CreateBackupAsync(IReadOnlyList<string> absolutePaths, string reason, CancellationToken ct = default)
        {
            if (absolutePaths is null)
            {
                throw new ArgumentNullException(nameof(absolutePaths));
            }

            return Task.Run(() => CreateBackupSync(absolutePaths, reason, ct), ct);
        }

        /// <summary>
        /// Returns the full path of the new zip, or throws IOException when staging reports
        /// failure.
        /// </summary>
        private string CreateBackupSync(IReadOnlyList<string> absolutePaths, string reason, CancellationToken ct)
        {
            // Re-run on every backup so the folder exists before staging writes into it.
            Initialize();

            var createdAt = DateTime.UtcNow;
            // UTC time to the second in a compact form with a literal T separator and a Z suffix,
            // appended after the sanitized reason.
            var stamp = createdAt.ToString("yyyyMMddTHHmmssZ");
            var fileName = SafeReason(reason) + "_" + stamp + ".zip";
            var zipPath = Path.Combine(_backupsDir, fileName);

            // Filled inside the staging callback and read after it for the log count; each input
            // path adds one entry unless its capture throws.
            var manifestFiles = new List<BackupFileEntry>(absolutePaths.Count);

            // Everything in the zip is written inside this callback to the stream Stage supplies;
            // leaveOpen means disposing the archive does not close that stream.
            var staged = AtomicFileWriter.Stage(zipPath, fs =>
            {
                using var zip = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: true);

                foreach (var rawPath in absolutePaths)
                {
                    ct.ThrowIfCancellationRequested();

                    // A null result is treated as outside the workspace: the raw absolute path
                    // goes into the manifest with no content, and restore skips such entries.
                    var rel = WorkspacePathHelper.TryRelativize(_workspacePath, rawPath, "BackupService");
                    if (rel == null)
                    {
                        manifestFiles.Add(new BackupFileEntry(rawPath, 0, Missing: false, OutOfWorkspace: true));
                        continue;
                    }

                    // A workspace path that does not exist now is recorded as Missing, which makes
                    // restore delete whatever is at that path later.
                    if (!File.Exists(rawPath))
                    {
                        manifestFiles.Add(new BackupFileEntry(rel, 0, Missing: true, OutOfWorkspace: false));
                        continue;
                    }

                    long size = 0;
                    try
                    {
                        var info = new FileInfo(rawPath);
                        // Size is read before copying, so the manifest keeps the length seen at
                        // that moment even if the file changes during the copy.
                        size = info.Length;
                        // Entries are named files/ plus the relative path, and restore looks them
                        // up with the same string, so the two prefixes must stay in step.
                        var entry = zip.CreateEntry("files/" + rel, CompressionLevel.Fastest);
                        // FileShare.ReadWrite lets the copy open files that another process still
                        // has open for writing.
                        using var src = new FileStream(rawPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        using var dst = entry.Open();
                        src.CopyTo(dst);
                        manifestFiles.Add(new BackupFileEntry(rel, size, Missing: false, OutOfWorkspace: false));
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("[BackupService] Failed to capture " + rawPath + ": " + ex.Message);
                        // A file that could not be read is left out of the manifest, so a later
                        // restore neither deletes it nor writes back the part read before the
                        // failure.
                    }
                }

                // The manifest is written last, after all file entries, and takes a fresh UtcNow
                // rather than the time in the file name; a null reason is stored as an empty
                // string.
                var manifest = new BackupManifest(reason ?? string.Empty, DateTime.UtcNow, manifestFiles);
                var manifestEntry = zip.CreateEntry("manifest.json", CompressionLevel.Fastest);
                using var stream = manifestEntry.Open();
                using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                writer.Write(JsonSerializer.Serialize(manifest, ManifestJsonOptions));
            });

            // A false result from Stage becomes an exception, so an awaiting caller never receives
            // a path for a zip that was not written.
            if (!staged)
            {
                throw new IOException("Backup zip write failed for " + zipPath + " — workspace remains untouched.");
            }

            Debug.WriteLine($"[BackupService] Created backup: {zipPath} ({manifestFiles.Count} files)");
            return zipPath;
        }

        /// <summary>
        /// A null or empty path returns false without scheduling any work; otherwise the restore
        /// runs on the thread pool.
        /// </summary>
        public Task<bool> RestoreFromBackupAsync(string backupZipPath, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(backupZipPath))
            {
                return Task.FromResult(false);
            }

            return Task.Run(() => RestoreFromBackupSync(backupZipPath, ct), ct);
        }

        /// <summary>
        /// Returns true only when every manifest entry it handles succeeds. Example: four entries
        /// where three are rewritten and one has no files/ entry in the zip give ok=3, failed=1 and
        /// false, yet those three files stay restored.
        /// </summary>
        private bool RestoreFromBackupSync(string backupZipPath, CancellationToken ct)
        {
            if (!File.Exists(backupZipPath))
            {
                Debug.WriteLine("[BackupService] RestoreFromBackup: zip not found at " + backupZipPath);
                return false;
            }

            try
            {
                using var zipFile = new FileStream(backupZipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var zip = new ZipArchive(zipFile, ZipArchiveMode.Read, leaveOpen: false);

                var manifestEntry = zip.GetEntry("manifest.json");
                if (manifestEntry is null)
                {
                    Debug.WriteLine("[BackupService] RestoreFromBackup: manifest.json missing in " + backupZipPath);
                    return false;
                }

                BackupManifest manifest;
                using (var ms = manifestEntry.Open())
                using (var reader = new StreamReader(ms))
                {
                    manifest = JsonSerializer.Deserialize<BackupManifest>(reader.ReadToEnd(), ManifestJsonOptions);
                }

                // A literal null JSON document or a manifest without a files list counts as an
                // unusable backup.
                if (manifest is null || manifest.Files is null)
                {
                    return false;
                }

                int ok = 0;
                int failed = 0;
                foreach (var entry in manifest.Files)
                {
                    ct.ThrowIfCancellationRequested();

                    // Out-of-workspace entries were stored with no content, so there is nothing to
                    // put back.
                    if (entry.OutOfWorkspace)
                    {
                        continue;
                    }

                    // Manifest paths are joined onto the workspace after '/' is turned into the
                    // platform separator.
                    var fullPath = Path.Combine(_workspacePath, entry.Path.Replace('/', Path.DirectorySeparatorChar));

                    // Missing means the file did not exist when the backup was taken, so restoring
                    // removes it; a file that is already absent also counts as success.
                    if (entry.Missing)
                    {
                        try
                        {
                            if (File.Exists(fullPath))
                            {
                                File.Delete(fullPath);
                            }
                            ok++;
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine("[BackupService] Rollback delete failed for " + fullPath + ": " + ex.Message);
                            failed++;
                        }
                        continue;
                    }

                    // The lookup uses the untranslated manifest path, matching the entry name used
                    // at creation.
                    var zipEntry = zip.GetEntry("files/" + entry.Path);
                    if (zipEntry is null)
                    {
                        Debug.WriteLine("[BackupService] Rollback: missing zip entry for files/" + entry.Path);
                        failed++;
                        continue;
                    }

                    try
                    {
                        var dir = Path.GetDirectoryName(fullPath);
                        if (!string.IsNullOrEmpty(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }

                        // Content goes to a sibling temp file first and is then moved over the
                        // target with overwrite, so the target is replaced by a rename instead of
                        // being truncated and filled in place.
                        var tempPath = fullPath + ".replay-rollback.tmp";
                        using (var src = zipEntry.Open())
                        using (var dst = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            src.CopyTo(dst);
                        }

                        File.Move(tempPath, fullPath, overwrite: true);
                        ok++;
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("[BackupService] Rollback failed for " + fullPath + ": " + ex.Message);
                        failed++;
                    }
                }

                Debug.WriteLine($"[BackupService] Rollback {backupZipPath}: ok={ok} failed={failed}");
                return failed == 0;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[BackupService] RestoreFromBackup failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds one record per zip, taking date, reason and count from the manifest when it can
        /// be read, and otherwise the file's creation time, "(unreadable)" and zero. FileCount
        /// includes missing and out-of-workspace entries. An error partway through returns the
        /// records gathered so far, unsorted.
        /// </summary>
        public IReadOnlyList<BackupRecord> ListBackups()
        {
            var result = new List<BackupRecord>();

            try
            {
                if (!Directory.Exists(_backupsDir))
                {
                    return result;
                }

                foreach (var zipPath in Directory.EnumerateFiles(_backupsDir, "*.zip"))
                {
                    var info = new FileInfo(zipPath);
                    var manifest = TryReadManifest(zipPath);

                    result.Add(new BackupRecord(
                        Id: info.Name,
                        CreatedAt: manifest?.CreatedAtUtc ?? info.CreationTimeUtc,
                        Reason: manifest?.Reason ?? "(unreadable)",
                        FileCount: manifest?.Files?.Count ?? 0,
                        SizeBytes: info.Length,
                        ZipPath: info.FullName));
                }

                // Newest first by CreatedAt.
                result.Sort((a, b) => b.CreatedAt.CompareTo(a.CreatedAt));
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[BackupService] ListBackups failed: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Every failure, including a missing manifest.json, yields null instead of an exception,
        /// so one bad zip does not stop the listing.
        /// </summary>
        private static BackupManifest TryReadManifest(string zipPath)
        {
            try
            {
                using var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var zip = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: false);
                var entry = zip.GetEntry("manifest.json");
                if (entry is null)
                {
                    return null;
                }

                using var stream = entry.Open();
                using var reader = new StreamReader(stream);
                return JsonSerializer.Deserialize<BackupManifest>(reader.ReadToEnd(), ManifestJsonOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_', turns every other character into '_', then caps the
        /// result at 80 characters. Example: "pre patch/v2" becomes "pre_patch_v2"; a null or blank
        /// reason gives "backup".
        /// </summary>
        private static string SafeReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                return "backup";
            }

            var sb = new System.Text.StringBuilder(reason.Length);
            foreach (var c in reason)
            {
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            if (sb.Length > 80)
            {
                return sb.ToString(0, 80);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Used for writing the manifest and by both readers, so create and restore agree on
        /// property names and formatting.
        /// </summary>
        private static readonly JsonSerializerOptions ManifestJsonOptions = new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// JSON names are fixed by the attributes, so renaming these properties does not change the
        /// manifest format that existing zips carry.
        /// </summary>
        private sealed record BackupManifest(
            [property: JsonPropertyName("reason")] string Reason,
            [property: JsonPropertyName("createdAtUtc")] DateTime CreatedAtUtc,
            [property: JsonPropertyName("files")] List<BackupFileEntry> Files);

        /// <summary>
        /// Path is relative to the workspace unless OutOfWorkspace is set, in which case it holds
        /// the original absolute path; SizeBytes is zero for missing and out-of-workspace entries.
        /// </summary>
        private sealed record BackupFileEntry(
            [property: JsonPropertyName("path")] string Path,
            [property: JsonPropertyName("sizeBytes")] long SizeBytes,
            [property: JsonPropertyName("missing")] bool Missing,
            [property: JsonPropertyName("outOfWorkspace")] bool OutOfWorkspace);
    }

    /// <summary>
    /// Public summary of one zip as ListBackups reports it: Id is the zip file name and ZipPath is
    /// its full path.
    /// </summary>
    public sealed record BackupRecord(
        string Id,
        DateTime CreatedAt,
        string Reason,
        int FileCount,
        long SizeBytes,
        string ZipPath);
}
