using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace TorteFen.Replay.Core
{
    /// <summary>
    /// 주어진 offset 부터 JSONL 라인을 읽어 RawEntry 로 반환하는 헬퍼.
    /// claude/codex/copilot 파서에서 공통으로 사용한다.
    /// </summary>
    public static class JsonlLineReader
    {
        /// <summary>
        /// path 의 JSONL 파일을 fromOffset 부터 끝까지 읽어 RawEntry 로 변환한다.
        /// 파일이 없거나 접근 실패 시 빈 리스트 반환 (예외를 밖으로 던지지 않음).
        /// </summary>
        public static IEnumerable<RawEntry> ReadLines(string path, long fromOffset, out long newOffset, string ideName)
        {
            // newOffset starts at fromOffset, so a missing file or an early failure leaves the
            // caller's position unchanged.
            newOffset = fromOffset;
            var result = new List<RawEntry>();

            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return result;

            try
            {
                // FileShare.ReadWrite: IDE가 대화 중에 파일을 쓰는 중에도 읽기 허용
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                // 절단(truncation) 감지: 캐시 offset 이 파일 길이보다 크면 처음부터 다시 읽기
                long effectiveOffset = fromOffset;
                // An offset beyond the current length means the file was truncated or replaced, so
                // it is read again from byte 0.
                if (fromOffset > fs.Length)
                {
                    Debug.WriteLine($"[JsonlLineReader] Offset {fromOffset} > len {fs.Length}, restarting: {path}");
                    effectiveOffset = 0L;
                }

                // StreamReader(fs)는 초기 위치 0 에서 버퍼를 채우므로,
                // Seek 후 reader 를 생성하면 stale 버퍼 문제 발생.
                // Seek 먼저 수행 → StreamReader 생성 순서 보장.
                if (effectiveOffset > 0)
                    fs.Seek(effectiveOffset, SeekOrigin.Begin);

                // Encoding.UTF8 명시: BOM 없는 파일과 있는 파일 모두 올바르게 처리
                using var reader = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
                // A second handle reads each line's terminator, which ReadLine drops.
                using var peek = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                // Lines appended after this point are left for the next read (see the loop).
                long fileLen = fs.Length;
                long runningPos = effectiveOffset;
                // The reader skips a UTF-8 BOM at byte 0, so it is counted here.
                if (effectiveOffset == 0 && peek.ReadByte() == 0xEF && peek.ReadByte() == 0xBB && peek.ReadByte() == 0xBF)
                    runningPos = 3;

                string? line;

                while ((line = reader.ReadLine()) != null)
                {
                    // UTF-8 bytes 길이로 스트림 위치 계산 (줄바꿈: "\r\n" 2바이트, "\n" 1바이트)
                    long lineStart = runningPos;
                    // Positions count UTF-8 bytes, not characters: "é" is 2 bytes, so the line "é"
                    // spans 3 bytes with its LF.
                    int numBytes = Encoding.UTF8.GetByteCount(line);
                    // A line running past the length taken at open was appended since: it is left,
                    // with newOffset at its start, for the next read.
                    if (lineStart + numBytes > fileLen)
                        break;
                    long lineEnd = lineStart + numBytes + TerminatorLength(peek, lineStart + numBytes);

                    // fileLen 초과 방지 (마지막 라인에 \r\n 없는 경우)
                    if (lineEnd > fileLen)
                        lineEnd = fileLen;

                    // 다음 읽기 위치를 임시 저장 후 newOffset 확정
                    // (파싱에 실패해도 newOffset 은 진행시켜 무한 재시도 방지)
                    runningPos = lineEnd;
                    // The offset advances before parsing, so a bad line is never read again,
                    // unless it is an unterminated last line (see the catch below).
                    newOffset = lineEnd;

                    // 빈 줄 스킵
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    JsonDocument? doc = null;
                    JsonElement cloned;
                    try
                    {
                        // Each line must be one complete JSON value; anything else is skipped with
                        // a debug message.
                        doc = JsonDocument.Parse(line);
                        // 반드시 doc 폐기 전 Clone()
                        cloned = doc.RootElement.Clone();
                    }
                    catch (JsonException jex)
                    {
                        // An unterminated last line may still be being written: it is read again
                        // whole next time.
                        if (lineStart + numBytes >= fileLen)
                        {
                            newOffset = lineStart;
                            break;
                        }
                        // 파싱 실패 라인 스킵 (newOffset 은 이미 진행됨)
                        Debug.WriteLine($"[JsonlLineReader] JSON skip (ide={ideName}): {jex.Message}");
                        continue;
                    }
                    finally
                    {
                        doc?.Dispose();
                    }

                    // lineStart and lineEnd are byte positions in the file, used to find this
                    // entry again.
                    result.Add(new RawEntry(cloned, ideName, path, lineStart, lineEnd));
                }
            }
            catch (Exception ex)
            {
                // Entries read before an I/O error are still returned, and newOffset stays at the
                // last line reached.
                Debug.WriteLine($"[JsonlLineReader] Read failed for {path}: {ex.Message}");
            }

            return result;
        }

        /// <summary>Length of the line break at <paramref name="pos"/>: 2 for CRLF, else 1.</summary>
        private static int TerminatorLength(FileStream fs, long pos)
        {
            fs.Position = pos;
            return fs.ReadByte() == '\r' && fs.ReadByte() == '\n' ? 2 : 1;
        }
    }
}
