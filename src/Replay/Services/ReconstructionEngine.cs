using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorteFen.Replay.Core;

namespace TorteFen.Replay.Services
{
    /// <summary>
    /// Given a completed TurnRecord, reverse-applies the turn's edits to rebuild each file's
    /// pre-state, then verifies by forward-applying and comparing to the post-file content
    /// currently on disk.
    /// </summary>
    public sealed class ReconstructionEngine
    {
        /// <summary>
        /// Cap checked against the byte length on disk, before the file is read into memory.
        /// </summary>
        private const long MaxFileBytes = 5 * 1024 * 1024; // 5 MB — skip bigger files, mark Unreconstructable.

        public Task<List<ReconstructionResult>> ProcessTurnAsync(TurnRecord turn, string workspacePath, CancellationToken ct = default)
        {
            // Cancellation observed before the task starts skips it; afterwards it is checked only
            // between files, never within one.
            return Task.Run(() => ProcessTurnSync(turn, workspacePath, ct), ct);
        }

        private static List<ReconstructionResult> ProcessTurnSync(TurnRecord turn, string workspacePath, CancellationToken ct)
        {
            var results = new List<ReconstructionResult>();
            if (turn == null || turn.EditOps.Count == 0)
                return results;

            // Group edit ops by file path, preserving order
            var byFile = new Dictionary<string, List<EditOp>>(StringComparer.OrdinalIgnoreCase);
            var orderedFiles = new List<string>();
            foreach (var op in turn.EditOps)
            {
                var p = op.FilePath;
                // Ops without a path are dropped; per-file op order matches the turn order, which
                // both the reverse and forward passes depend on.
                if (string.IsNullOrEmpty(p)) continue;
                if (!byFile.TryGetValue(p, out var list))
                {
                    list = new List<EditOp>();
                    byFile[p] = list;
                    orderedFiles.Add(p);
                }
                list.Add(op);
            }

            foreach (var filePath in orderedFiles)
            {
                ct.ThrowIfCancellationRequested();
                var ops = byFile[filePath];
                results.Add(ReconstructOne(filePath, ops, workspacePath));
            }

            return results;
        }

        private static ReconstructionResult ReconstructOne(string filePath, List<EditOp> ops, string workspacePath)
        {
            // Relative op paths (Codex patches) are taken from the workspace, not the process folder.
            filePath = WorkspacePathHelper.ResolveAbsolute(workspacePath, filePath);
            string postText;
            try
            {
                if (!File.Exists(filePath))
                {
                    // File doesn't exist at end of turn — might've been deleted after.
                    return ReconstructFileMissingPostState(filePath, ops);
                }

                var fi = new FileInfo(filePath);
                if (fi.Length > MaxFileBytes)
                {
                    return new ReconstructionResult(
                        filePath,
                        null,
                        string.Empty,
                        ReconstructionStatus.Unreconstructable,
                        $"file too large ({fi.Length:N0} bytes > {MaxFileBytes:N0} cap)");
                }
                postText = File.ReadAllText(filePath);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ReconstructionEngine] Read failed for {filePath}: {ex.Message}");
                return new ReconstructionResult(filePath, null, string.Empty, ReconstructionStatus.Unreconstructable, "read failed: " + ex.Message);
            }

            // Line-ending style is taken from the post-state text and applied to every op, so a
            // file that mixes CRLF and LF counts as CRLF.
            bool fileHasCrlf = ContainsCrlf(postText);
            string pre = postText;
            var status = ReconstructionStatus.Verified;
            string msg = null;

            // Walk ops in REVERSE chronological order, applying inverse.
            for (int i = ops.Count - 1; i >= 0; i--)
            {
                var op = ops[i];
                switch (op.OpType)
                {
                    case EditOpType.StrReplace:
                    case EditOpType.Patch:
                    {
                        if (pre == null)
                        {
                            // Already unreconstructable from a prior overwrite
                            status = ReconstructionStatus.Unreconstructable;
                            if (msg == null) msg = "earlier op forced full overwrite";
                            break;
                        }

                        var oldStr = NormalizeOpToFile(op.OldString, fileHasCrlf);
                        var newStr = NormalizeOpToFile(op.NewString, fileHasCrlf);

                        if (string.IsNullOrEmpty(newStr) && string.IsNullOrEmpty(oldStr))
                            break; // no-op

                        if (string.IsNullOrEmpty(newStr))
                        {
                            // A pure deletion leaves no text to locate, so its position is unknown.
                            status = ReconstructionStatus.Uncertain;
                            if (msg == null) msg = $"deletion op #{i}: position of removed text unknown";
                            break;
                        }

                        // The first occurrence is undone. A NewString that appears more than once
                        // doesn't tell which spot the edit hit, and the forward check re-applies
                        // at the same spot, so the pre-state is Uncertain.
                        int idx = pre.IndexOf(newStr, StringComparison.Ordinal);
                        if (idx < 0)
                        {
                            // The loop continues with the current text, so later undos still run
                            // and the first failure's message is the one kept.
                            status = ReconstructionStatus.Uncertain;
                            if (msg == null) msg = $"NewString not found in current file (op #{i})";
                            break;
                        }
                        if (status == ReconstructionStatus.Verified && pre.IndexOf(newStr, idx + 1, StringComparison.Ordinal) >= 0)
                        {
                            status = ReconstructionStatus.Uncertain;
                            msg = $"NewString not unique in current file (op #{i})";
                        }
                        pre = pre.Substring(0, idx) + oldStr + pre.Substring(idx + newStr.Length);
                        break;
                    }
                    case EditOpType.Write:
                        // Can't recover pre-state of a full overwrite without side information
                        pre = null;
                        status = ReconstructionStatus.Unreconstructable;
                        if (msg == null) msg = $"Write op #{i}: pre-state not in tool args";
                        break;
                    case EditOpType.Create:
                    case EditOpType.Delete:
                        // Before a create there was no file, and a delete restores the content
                        // carried in OldString; no content stands for "no file" or for a delete
                        // that carries none (apply_patch's Delete File), so those are unknown.
                        pre = op.OpType == EditOpType.Delete && !string.IsNullOrEmpty(op.OldString) ? NormalizeOpToFile(op.OldString, fileHasCrlf) : null;
                        if (pre != null) break;
                        status = ReconstructionStatus.Unreconstructable;
                        if (msg == null) msg = $"{op.OpType} op #{i}: no pre-state content";
                        break;
                }
            }

            // Forward verification: apply ops forward to `pre` and see if we arrive at `postText`.
            // If not, mark Uncertain even if each individual op's find_string worked.
            if (status == ReconstructionStatus.Verified && pre != null)
            {
                var forwardReplayed = ForwardApply(pre, ops, fileHasCrlf);
                if (forwardReplayed == null)
                {
                    status = ReconstructionStatus.Uncertain;
                    msg = "forward-apply produced null (op chain inconsistent)";
                }
                else if (!string.Equals(forwardReplayed, postText, StringComparison.Ordinal))
                {
                    status = ReconstructionStatus.Uncertain;
                    msg = "forward-apply did not match observed post-state";
                }
            }

            return new ReconstructionResult(filePath, pre, postText, status, msg);
        }

        private static ReconstructionResult ReconstructFileMissingPostState(string filePath, List<EditOp> ops)
        {
            // File was deleted after the turn. If the only op was a Delete, its OldString holds the pre-content.
            var lastOp = ops[ops.Count - 1];
            // Only a final Delete explains the missing file: its post-state is no file (null, so
            // the checkpoint marks it Missing), and an empty OldString, or earlier ops of the turn
            // that changed the file before it was deleted, leave the pre-state unknown.
            // Otherwise the post-state is treated as empty and the pre-state as unknown.
            if (lastOp.OpType == EditOpType.Delete)
            {
                bool known = ops.Count == 1 && !string.IsNullOrEmpty(lastOp.OldString);
                return new ReconstructionResult(
                    filePath,
                    known ? lastOp.OldString : null,
                    null,
                    known ? ReconstructionStatus.Verified : ReconstructionStatus.Unreconstructable,
                    known ? null : "Delete op: no pre-state content");
            }

            return new ReconstructionResult(
                filePath,
                null,
                string.Empty,
                ReconstructionStatus.Uncertain,
                "file missing on disk after turn (deleted externally?)");
        }

        /// <summary>Apply ops forward on top of `preContent`. Returns null if any op's find_string is missing.</summary>
        private static string ForwardApply(string preContent, List<EditOp> ops, bool fileHasCrlf)
        {
            string cur = preContent;
            foreach (var op in ops)
            {
                if (cur == null) return null;
                switch (op.OpType)
                {
                    case EditOpType.StrReplace:
                    case EditOpType.Patch:
                    {
                        var oldStr = NormalizeOpToFile(op.OldString, fileHasCrlf);
                        var newStr = NormalizeOpToFile(op.NewString, fileHasCrlf);

                        if (string.IsNullOrEmpty(oldStr) && string.IsNullOrEmpty(newStr))
                            break;

                        if (string.IsNullOrEmpty(oldStr))
                        {
                            // Insertion before whole content
                            cur = newStr + cur;
                            break;
                        }

                        int idx = cur.IndexOf(oldStr, StringComparison.Ordinal);
                        if (idx < 0) return null;
                        cur = cur.Substring(0, idx) + newStr + cur.Substring(idx + oldStr.Length);
                        break;
                    }
                    case EditOpType.Write:
                        cur = NormalizeOpToFile(op.NewString, fileHasCrlf);
                        break;
                    case EditOpType.Create:
                        cur = NormalizeOpToFile(op.NewString, fileHasCrlf);
                        break;
                    case EditOpType.Delete:
                        cur = string.Empty;
                        break;
                }
            }
            return cur;
        }

        private static bool ContainsCrlf(string s)
        {
            return s != null && s.Length > 0 && s.IndexOf("\r\n", StringComparison.Ordinal) >= 0;
        }

        /// <summary>Convert op text's line-ending format to match target file if needed.</summary>
        private static string NormalizeOpToFile(string opStr, bool fileHasCrlf)
        {
            if (string.IsNullOrEmpty(opStr)) return opStr;
            bool opHasCrlf = ContainsCrlf(opStr);
            if (fileHasCrlf == opHasCrlf) return opStr;

            if (fileHasCrlf)
                return opStr.Replace("\r\n", "\n").Replace("\n", "\r\n");

            // Example: "a\r\nb" going into an LF file becomes "a\nb"; the same text into a CRLF
            // file is returned unchanged.
            return opStr.Replace("\r\n", "\n");
        }
    }
}
