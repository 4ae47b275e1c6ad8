/*
 * Writes a whole file by first writing a sibling temp file and then moving it over the target,
 * retrying when the failure matches one of two recognized lock errors. The string overload encodes
 * to UTF-8 and delegates to the byte overload, and IsTransientLock is the filter that decides
 * which IOExceptions get retried.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TorteFen.Replay.Services;


public static class FileWriteHelper
{
    public const int    DefaultLockRetryCount   = 3;
    public const int    DefaultLockRetryDelayMs = 500;
    /// <summary>
    /// Returns false for an empty path or for any failure that isn't retried, and throws for null
    /// content or cancellation. With the defaults it makes up to three attempts with two 500 ms
    /// waits between them. On the last attempt the retry filter no longer matches, so a lock error
    /// falls through to the general handler and returns false. A retryCount of zero or less skips
    /// the loop entirely and returns false.
    /// </summary>
    public static bool TryAtomicWrite(string absolutePath, byte[] content, string logTag,
                                      CancellationToken ct,
                                      int retryCount = DefaultLockRetryCount,
                                      int retryDelayMs = DefaultLockRetryDelayMs)
    {
        if (string.IsNullOrEmpty(absolutePath)) return false;
        if (content is null) throw new ArgumentNullException(nameof(content));

        for (int attempt = 1; attempt <= retryCount; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Missing parent directories are created on each attempt.
                var dir = Path.GetDirectoryName(absolutePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // The temp file sits beside the target, so the move stays within one directory.
                string tempPath = absolutePath + TempSuffix;
                File.WriteAllBytes(tempPath, content);
                File.Move(tempPath, absolutePath, overwrite: true);
                return true;
            }
            catch (IOException ex) when (attempt < retryCount && IsTransientLock(ex))
            {
                Debug.WriteLine($"[{logTag}] Lock retry {attempt}/{retryCount} for {absolutePath}: {ex.Message}");
                try { Task.Delay(retryDelayMs, ct).Wait(ct); }
                catch (OperationCanceledException) { throw; }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[{logTag}] Write failed for {absolutePath}: {ex.Message}");
                return false;
            }
        }
        return false;
    }

    
    public static bool TryAtomicWrite(string absolutePath, string content, string logTag,
                                      CancellationToken ct,
                                      int retryCount = DefaultLockRetryCount,
                                      int retryDelayMs = DefaultLockRetryDelayMs)
    {
        // Null content is written as an empty file.
        var bytes = System.Text.Encoding.UTF8.GetBytes(content ?? string.Empty);
        return TryAtomicWrite(absolutePath, bytes, logTag, ct, retryCount, retryDelayMs);
    }

    private const string TempSuffix = ".replay-restore.tmp";

    
    /// <summary>
    /// Compares only the HResult against two fixed values; any other IOException is treated as not
    /// transient.
    /// </summary>
    public static bool IsTransientLock(IOException ex)
    {
        int hr = ex.HResult;
        
        return  hr == unchecked((int)0x80070021) || hr == unchecked((int)0x80070020);
    }
}
