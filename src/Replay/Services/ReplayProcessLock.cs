/*
 * Provides an exclusive lock held through an open file in the workspace's replay root. TryAcquire
 * validates its arguments, creates the locks folder, then keeps trying to open the lock file
 * without sharing. It stops when it succeeds, the timeout passes or cancellation is requested.
 * Failures return null rather than throwing. The lock lasts as long as the returned object keeps
 * its stream open, and Dispose releases it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using TorteFen.Replay.Core;

namespace TorteFen.Replay.Services
{
    public sealed class ReplayProcessLock : IDisposable
    {
        private const string LockFolderName = "locks";
        private const string LockFileExt = ".lock";
        private const int RetryDelayMs = 100;

        private FileStream? _stream;

        private ReplayProcessLock(FileStream stream) { _stream = stream; }

        public static ReplayProcessLock? TryAcquire(
            string workspacePath,
            string lockName,
            TimeSpan timeout,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(workspacePath))
                throw new ArgumentException("Workspace path required", nameof(workspacePath));
            if (string.IsNullOrWhiteSpace(lockName))
                throw new ArgumentException("Lock name required", nameof(lockName));

            string lockDir = Path.Combine(ReplayPaths.GetReplayRoot(workspacePath), LockFolderName);
            try { Directory.CreateDirectory(lockDir); }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ReplayProcessLock] CreateDirectory failed for {lockDir}: {ex.Message}");
                return null;
            }

            string lockPath = Path.Combine(lockDir, lockName + LockFileExt);
            DateTime deadline = DateTime.UtcNow + timeout;

            // A zero or negative timeout skips the loop entirely, returning null without a single
            // attempt.
            while (DateTime.UtcNow < deadline)
            {
                if (ct.IsCancellationRequested) return null;
                try
                {
                    // FileShare.None makes any other open of this file fail with IOException while
                    // this stream stays open, which is what the retry below waits on.
                    var stream = new FileStream(
                        lockPath,
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        FileShare.None);
                    return new ReplayProcessLock(stream);
                }
                catch (IOException)
                {
                    // The sleep is not cancellable, so cancellation is noticed up to 100 ms late,
                    // at the next iteration.
                    try { Thread.Sleep(RetryDelayMs); } catch { /* swallow */ }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[ReplayProcessLock] Acquire failed for {lockPath}: {ex.Message}");
                    return null;
                }
            }

            Debug.WriteLine($"[ReplayProcessLock] Timed out waiting for {lockPath} after {timeout.TotalSeconds:F1}s");
            return null;
        }

        public void Dispose()
        {
            try { _stream?.Dispose(); }
            catch (Exception ex) { Debug.WriteLine($"[ReplayProcessLock] Dispose failed: {ex.Message}"); }
            // Clearing the field makes a second Dispose a no-op.
            _stream = null;
        }
    }
}
