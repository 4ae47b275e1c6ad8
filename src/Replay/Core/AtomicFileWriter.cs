using System;
using System.Diagnostics;
using System.IO;

namespace TorteFen.Replay.Core
{
    /// <summary>
    /// 임시 파일 + Move(overwrite) 로 원자 교체해 부분 쓰기를 방지하는 헬퍼.
    ///
    /// <para>사용 패턴 1: 직접 텍스트 쓰기</para>
    /// <code>
    /// AtomicFileWriter.WriteAllText(path, json);
    /// </code>
    ///
    /// <para>사용 패턴 2: 스트림 기반 쓰기 (대용량 등)</para>
    /// <code>
    /// AtomicFileWriter.Stage(path, fs => fs.Write(buffer, 0, buffer.Length));
    /// </code>
    /// </summary>
    public static class AtomicFileWriter
    {
        // 임시 파일 확장자
        private const string TempSuffix = ".tmp";

        /// <summary>텍스트를 원자적으로 기록. 성공 시 true.</summary>
        public static bool WriteAllText(string path, string contents)
        {
            // A null or empty path returns false without touching the disk.
            if (string.IsNullOrEmpty(path))
                return false;

            // The temp file sits beside the target, so the Move stays on one volume; a fixed name
            // means two concurrent writers to one path share this temp file.
            string tmp = path + TempSuffix;
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // The target is not touched until the temp file is fully written, so a failure
                // here leaves the old content in place.
                File.WriteAllText(tmp, contents);
                // Move(overwrite: true) 는 .NET 6 +
                File.Move(tmp, path, overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                // Every failure is reported as false and never thrown; callers must check the
                // return value.
                Debug.WriteLine($"[AtomicFileWriter] WriteAllText failed for {path}: {ex.Message}");
                TryDeleteSilently(tmp);
                return false;
            }
        }

        /// <summary>
        /// 스트림 writer delegate 를 넘겨 임시 파일에 기록한 뒤 원자 교체.
        /// 호출자는 FileStream 을 직접 열고 writer 로 내용을 채운다.
        /// </summary>
        public static bool Stage(string path, Action<FileStream> writer)
        {
            // A null writer returns false before any file is created.
            if (string.IsNullOrEmpty(path) || writer == null)
                return false;

            string tmp = path + TempSuffix;
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // FileShare.None keeps others from opening the temp file while the writer fills
                // it.
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    writer(fs);
                    // Flushing to disk before the Move means the renamed file already holds its
                    // data if the system stops right after.
                    fs.Flush(flushToDisk: true);
                }

                // The Move runs only after the stream is disposed, because the open handle would
                // block the rename.
                File.Move(tmp, path, overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[AtomicFileWriter] Stage failed for {path}: {ex.Message}");
                TryDeleteSilently(tmp);
                return false;
            }
        }

        /// <summary>sessions-meta 하위의 고아 *.tmp 정리 (에이전트 기동 시 호출 권장).</summary>
        public static void CleanupOrphans(string dir)
        {
            try
            {
                if (!Directory.Exists(dir))
                    return;
                // The search is recursive and deletes every *.tmp beneath dir, not only files this
                // class wrote.
                foreach (string path in Directory.EnumerateFiles(dir, "*" + TempSuffix, SearchOption.AllDirectories))
                    TryDeleteSilently(path);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[AtomicFileWriter] CleanupOrphans failed for {dir}: {ex.Message}");
            }
        }

        /// <summary>
        /// Failures are swallowed so the original exception path still returns false.
        /// </summary>
        private static void TryDeleteSilently(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                /* 뒷정리 실패는 무시 — 재시도는 CleanupOrphans 가 맡는다. */
            }
        }
    }
}
