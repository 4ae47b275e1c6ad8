/*
 * Turns two text patch formats into lists of EditOp values. ParseFullPatch walks a multi-file
 * patch block and dispatches on each Update, Add or Delete header line. Update blocks go to
 * ConsumeHunks, which hands each "@@" hunk to CollectHunkBody to build an old/new text pair, and
 * add blocks go to ConsumeAddBody. ParseUnifiedDiff reads a single file's diff: it either folds
 * every added or removed line into one Create or Delete op, or splits the diff into per-hunk
 * replacements through the same CollectHunkBody. Each helper takes a start index into a shared
 * line array and returns the index where it stopped, leaving that line for the caller's loop to
 * dispatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace TorteFen.Replay.Core
{
    /// <summary>
    /// OpenAI Codex / Grok 의 `*** Begin Patch ... *** End Patch` apply-patch 포맷 파서.
    /// </summary>
    public static class ApplyPatchParser
    {
        /// <summary>
        /// Headers are matched as ordinal prefixes, and the file headers include their trailing
        /// space, so the path is whatever follows it, trimmed.
        /// </summary>
        private const string BeginPatch = "*** Begin Patch";
        private const string EndPatch = "*** End Patch";
        private const string UpdateFile = "*** Update File: ";
        private const string AddFile = "*** Add File: ";
        private const string DeleteFile = "*** Delete File: ";
        /// <summary>
        /// Only the "@@" prefix is checked, so any range numbers after it are never read and hunks
        /// carry text alone, not positions.
        /// </summary>
        private const string HunkSep = "@@";

        /// <summary>
        /// `*** Begin Patch` ~ `*** End Patch` 블록을 파싱해 EditOp 리스트 반환.
        /// </summary>
        public static List<EditOp> ParseFullPatch(string patchText)
        {
            var ops = new List<EditOp>();
            // Null, empty or whitespace-only input gives an empty list rather than an exception.
            if (string.IsNullOrWhiteSpace(patchText))
                return ops;

            // CRLF is folded to LF before splitting so no body line keeps a trailing "\r"; a text
            // ending in "\n" still yields a final empty element.
            var lines = patchText.Replace("\r\n", "\n").Split('\n');
            var i = 0;

            // *** Begin Patch 찾기
            while (i < lines.Length && !lines[i].StartsWith(BeginPatch, StringComparison.Ordinal))
            {
                // Begin 없이 바로 파일블록으로 시작하는 경우도 허용
                if (!string.IsNullOrWhiteSpace(lines[i]) &&
                    (lines[i].StartsWith(UpdateFile, StringComparison.Ordinal) ||
                     lines[i].StartsWith(AddFile, StringComparison.Ordinal) ||
                     lines[i].StartsWith(DeleteFile, StringComparison.Ordinal)))
                    break;
                i++;
            }
            // Only a Begin Patch line is stepped over here; if the scan stopped on a file header,
            // i stays on it so the main loop dispatches it, and if neither was found i is already
            // at the end and the list comes back empty.
            if (i < lines.Length && lines[i].StartsWith(BeginPatch, StringComparison.Ordinal))
                i++;

            while (i < lines.Length)
            {
                var line = lines[i];

                if (line.StartsWith(EndPatch, StringComparison.Ordinal))
                    break;

                if (line.StartsWith(UpdateFile, StringComparison.Ordinal))
                {
                    var filePath = line.Substring(UpdateFile.Length).Trim();
                    i++;
                    // ConsumeHunks returns the index of the line that ended the block, such as the
                    // next header or End Patch, without consuming it, which is why the loop
                    // continues without incrementing.
                    i = ConsumeHunks(lines, i, filePath, ops);
                    continue;
                }

                if (line.StartsWith(AddFile, StringComparison.Ordinal))
                {
                    var filePath = line.Substring(AddFile.Length).Trim();
                    i++;
                    i = ConsumeAddBody(lines, i, filePath, ops);
                    continue;
                }

                if (line.StartsWith(DeleteFile, StringComparison.Ordinal))
                {
                    var filePath = line.Substring(DeleteFile.Length).Trim();
                    // A delete op carries no old text; any lines that follow its header fall
                    // through to the skip below.
                    ops.Add(new EditOp(filePath, string.Empty, string.Empty, EditOpType.Delete));
                    i++;
                    continue;
                }

                // Lines outside any recognised block are ignored rather than rejected.
                i++;
            }

            return ops;
        }

        /// <summary>
        /// 단일 파일의 unified diff 텍스트 (hunk `@@ ... @@` 덩어리) 파싱해 EditOp 리스트 반환.
        /// </summary>
        public static List<EditOp> ParseUnifiedDiff(string filePath, string unifiedDiff, string changeType = null)
        {
            var ops = new List<EditOp>();
            if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(unifiedDiff))
                return ops;

            var lines = unifiedDiff.Replace("\r\n", "\n").Split('\n');
            // The ---/+++ file headers stand before the first "@@" and are no file content.
            var firstHunk = Array.FindIndex(lines, l => l.StartsWith(HunkSep, StringComparison.Ordinal));
            // When there is no "@@" line FindIndex gives -1 and all lines are kept, so add and
            // delete still read their bodies while the hunk loop below finds nothing and returns
            // an empty list.
            if (firstHunk > 0)
                lines = lines[firstHunk..];

            // changeType is compared case-insensitively; null or any other value takes the
            // per-hunk path.
            if (string.Equals(changeType, "add", StringComparison.OrdinalIgnoreCase))
            {
                var newText = JoinAddedLines(lines);
                ops.Add(new EditOp(filePath, string.Empty, newText, EditOpType.Create));
                return ops;
            }

            if (string.Equals(changeType, "delete", StringComparison.OrdinalIgnoreCase))
            {
                var oldText = JoinRemovedLines(lines);
                ops.Add(new EditOp(filePath, oldText, string.Empty, EditOpType.Delete));
                return ops;
            }

            var i = 0;
            while (i < lines.Length)
            {
                while (i < lines.Length && !lines[i].StartsWith(HunkSep, StringComparison.Ordinal))
                    i++;
                if (i >= lines.Length)
                    break;

                // Steps past the "@@" header itself; text before the first hunk, or a line that
                // ended the previous hunk, was skipped by the scan above.
                i++;

                var (oldText, newText, consumed) = CollectHunkBody(lines, i);
                i += consumed;

                // A hunk whose body reduces to two empty strings, such as one with no lines or a
                // single blank line, adds no op.
                if (oldText.Length > 0 || newText.Length > 0)
                    ops.Add(new EditOp(filePath, oldText, newText, EditOpType.StrReplace));
            }

            return ops;
        }

        // ── Private helpers ────────────────────────────────────

        /// <summary>
        /// *** Update File: 블록 내부의 @@hunk@@ 들을 소비해 EditOp 리스트에 추가.
        /// 소비 완료 후 다음 라인 인덱스 반환.
        /// </summary>
        private static int ConsumeHunks(string[] lines, int start, string filePath, List<EditOp> ops)
        {
            var i = start;
            while (i < lines.Length)
            {
                var ln = lines[i];

                // Any file header or End Patch ends this file's block; non-hunk lines in between
                // are skipped at the else branch.
                if (ln.StartsWith(EndPatch, StringComparison.Ordinal) ||
                    ln.StartsWith(UpdateFile, StringComparison.Ordinal) ||
                    ln.StartsWith(AddFile, StringComparison.Ordinal) ||
                    ln.StartsWith(DeleteFile, StringComparison.Ordinal))
                    break;

                if (ln.StartsWith(HunkSep, StringComparison.Ordinal))
                {
                    i++;
                    var (oldText, newText, consumed) = CollectHunkBody(lines, i);
                    i += consumed;
                    if (oldText.Length > 0 || newText.Length > 0)
                        ops.Add(new EditOp(filePath, oldText, newText, EditOpType.StrReplace));
                }
                else
                {
                    i++;
                }
            }

            return i;
        }

        /// <summary>
        /// hunk body 수집: " "(context)→양쪽, +→신규, -→이전.
        /// 반환: (oldText, newText, 소비한 라인 수)
        /// </summary>
        private static (string oldText, string newText, int consumed) CollectHunkBody(string[] lines, int start)
        {
            var oldSb = new StringBuilder();
            var newSb = new StringBuilder();
            var i = start;

            while (i < lines.Length)
            {
                var ln = lines[i];

                // Stops at any line starting with "***", not only the known headers, as well as at
                // the next hunk header.
                if (ln.StartsWith(HunkSep, StringComparison.Ordinal) ||
                    ln.StartsWith("***", StringComparison.Ordinal))
                    break;

                // An empty line counts as context on both sides; for example " a", "-b", "+c", ""
                // give old "a\nb\n" and new "a\nc\n", so a diff ending in a newline gives both
                // texts a trailing newline.
                if (ln.Length == 0)
                {
                    AppendLine(oldSb, string.Empty);
                    AppendLine(newSb, string.Empty);
                    i++;
                    continue;
                }

                var prefix = ln[0];
                // A bare prefix such as "+" yields an empty body, meaning an empty line on that
                // side.
                var body = ln.Length > 1 ? ln.Substring(1) : string.Empty;

                switch (prefix)
                {
                    case '+':
                        AppendLine(newSb, body);
                        break;
                    case ' ':
                        AppendLine(oldSb, body);
                        AppendLine(newSb, body);
                        break;
                    case '-':
                        AppendLine(oldSb, body);
                        break;
                    default:
                        Debug.WriteLine($"[ApplyPatchParser] Unexpected hunk prefix '{prefix}' at line {i}, terminating hunk");
                        // The line with an unknown prefix is not counted, so the caller sees it
                        // next and skips it while scanning for the next hunk.
                        return (Text(oldSb), Text(newSb), i - start);
                }

                i++;
            }

            return (Text(oldSb), Text(newSb), i - start);
        }

        /// <summary>
        /// *** Add File: 블록 내부의 +라인들을 EditOp(Create)로 변환.
        /// </summary>
        private static int ConsumeAddBody(string[] lines, int start, string filePath, List<EditOp> ops)
        {
            var sb = new StringBuilder();
            var i = start;

            while (i < lines.Length)
            {
                var ln = lines[i];

                // Any "***" line ends the body, and "@@" lines are stepped over; lines that are
                // neither "+" nor empty are dropped without ending the block.
                if (ln.StartsWith("***", StringComparison.Ordinal))
                    break;

                if (ln.StartsWith(HunkSep, StringComparison.Ordinal))
                {
                    i++;
                    continue;
                }

                if (ln.Length > 0 && ln[0] == '+')
                    AppendLine(sb, ln.Substring(1));
                else if (ln.Length == 0)
                    AppendLine(sb, string.Empty);

                i++;
            }

            // A Create op is added even when no body lines were found, giving an empty file.
            ops.Add(new EditOp(filePath, string.Empty, Text(sb), EditOpType.Create));
            return i;
        }

        /// <summary>
        /// unified diff 전체에서 `+`로 시작하는 본문 라인만 뽑아 평문 반환 (Create 용).
        /// </summary>
        private static string JoinAddedLines(string[] lines)
        {
            var sb = new StringBuilder();
            foreach (var ln in lines)
            {
                // Hunk headers are skipped; ParseUnifiedDiff has already cut the ---/+++ headers.
                if (ln.StartsWith(HunkSep, StringComparison.Ordinal))
                    continue;
                // Empty lines are kept as empty lines of the new text, matching how
                // CollectHunkBody treats them.
                if (ln.Length > 0 && ln[0] == '+')
                    AppendLine(sb, ln.Substring(1));
                else if (ln.Length == 0)
                    AppendLine(sb, string.Empty);
            }
            return Text(sb);
        }

        /// <summary>
        /// unified diff 전체에서 `-`로 시작하는 본문 라인만 뽑아 평문 반환 (Delete 용).
        /// </summary>
        private static string JoinRemovedLines(string[] lines)
        {
            var sb = new StringBuilder();
            foreach (var ln in lines)
            {
                if (ln.StartsWith(HunkSep, StringComparison.Ordinal))
                    continue;
                // As in JoinAddedLines, empty lines are kept, here as lines of the removed text.
                if (ln.Length > 0 && ln[0] == '-')
                    AppendLine(sb, ln.Substring(1));
                else if (ln.Length == 0)
                    AppendLine(sb, string.Empty);
            }
            return Text(sb);
        }

        /// <summary>
        /// 라인 구분자(\n)를 내부적으로 처리하는 헬퍼.
        /// 모든 요소 앞에 \n 을 붙이고, Text 가 맨 앞의 \n 하나를 뗀다.
        /// </summary>
        private static void AppendLine(StringBuilder sb, string body)
        {
            // Every line is preceded by a separator and Text drops the first, so the result has no
            // trailing newline ("a", "b" gives "a\nb") and a leading empty line is kept ("", "a"
            // gives "\na").
            sb.Append('\n').Append(body);
        }

        /// <summary>
        /// Drops the separator in front of the first line; a single empty line leaves just "\n",
        /// which also becomes "", so it cannot be told apart from no lines at all.
        /// </summary>
        private static string Text(StringBuilder sb) => sb.Length == 0 ? string.Empty : sb.ToString(1, sb.Length - 1);
    }
}
