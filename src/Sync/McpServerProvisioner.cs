using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace TorteFen.Sync
{
    /// <summary>
    /// Provisions one user-global MCP server (IDE-free) that every
    /// workspace shares:
    ///
    ///   1. Global server (once per machine, shared by all workspaces):
    ///      %USERPROFILE%\.tortefen\mcp-server\ — package.json, index.js,
    ///      npm install under the machine-wide install.lock + sentinel =
    ///      (re)check healthy node_modules before install.
    ///   2. Workspace shim (per workspace): <workspace>\.tortefen\mcp-server\
    ///      index.js — small shim that pins TORTEFEN_WORKSPACE from its own
    ///      location and imports the global server. No install, no config
    ///      writes, almost instant.
    ///   3. Workspace-local legacy cleanup: earlier installs left
    ///      package.json / lock / sentinels / node_modules inside the
    ///      workspace; removed so git stays clean.
    ///   4. IDE config per workspace → the shim path:
    ///        - Claude Code : .mcp.json            → mcpServers.tortefen
    ///        - Cursor      : .cursor/mcp.json     → mcpServers.tortefen
    ///        - VS Code     : .vscode/mcp.json     → servers.tortefen
    ///        - Antigravity : ~/.gemini/antigravity/mcp_config.json
    ///                        AND ~/.gemini/antigravity-ide/mcp_config.json
    ///                        → mcpServers.tortefen — the SAME global path
    ///                        as Codex (per-workspace shim fails:
    ///                        Antigravity's working directory is its
    ///                        install dir, not the workspace). Antigravity
    ///                        keeps TWO dirs: both are maintained.
    ///   5. Codex      : ~/.codex/config.toml → [mcp_servers.tortefen]
    ///                   → GLOBAL server; the workspace is resolved by
    ///                   index.js (env var, then state-file fallback).
    ///
    /// Idempotent + sentinel: re-running on already-provisioned workspaces
    /// is O(1), so EnsureMcpServer is safe to call on every workspace open.
    /// No IDE-availability gating beyond the installed-IDE set — writing e.g.
    /// ~/.gemini/antigravity/mcp_config.json is harmless even if Antigravity
    /// isn't actively used.
    ///
    /// Best-effort: never throws. All IO wrapped in try/catch + Debug.WriteLine.
    /// Missing or too-old Node skips all MCP setup with a warning. Never blocks
    /// the upload flow.
    ///
    /// Safety pins:
    ///   - Non-destructive config writes (preserves user entries under mcpServers / servers / [mcp_servers])
    ///   - install.lock prevents concurrent npm install across multiple IDEs / workspace opens
    ///   - 120s npm install timeout with tree kill on timeout
    ///   - template content drift detection (text-mode idempotent rewrites on app upgrade)
    ///   - IndexOf + line-start match for Codex TOML idempotency
    /// </summary>
    public static class McpServerProvisioner
    {
        // ── Constants ─────────────────────────────────────────────────────────

        /// <summary>
        /// Sentinel filename. Bump the version suffix whenever index.js or
        /// package.json templates change so existing workspaces re-provision
        /// against the new content.
        /// </summary>
        private const string SentinelFileName = ".installed-v1.0.0";

        /// <summary>
        /// Node ≥ 18 required by the MCP SDK's dependency tree.
        /// </summary>
        private const int MinNodeMajorVersion = 18;

        /// <summary>
        /// Human-readable names for IDEs whose configs we manage. Match the
        /// strings used by <see cref="Core.DetectorService"/>.
        /// </summary>
        private const string IdeCodex = "Codex";
        private const string IdeAntigravity = "Antigravity";
        private const string IdeClaudeCode = "Claude Code";
        private const string IdeVsCode = "VS Code (Copilot)";
        private const string IdeCursor = "Cursor";

        /// <summary>
        /// Minimal package.json for the MCP server workspace. Only dependency
        /// is <c>@modelcontextprotocol/sdk</c>.
        /// </summary>
        private const string PackageJsonContent = @"{
  ""name"": ""tortefen-context-server"",
  ""version"": ""1.0.0"",
  ""type"": ""module"",
  ""private"": true,
  ""main"": ""index.js"",
  ""dependencies"": {
    ""@modelcontextprotocol/sdk"": ""latest""
  }
}";

        /// <summary>
        /// User-global server folder: %USERPROFILE%\.tortefen\mcp-server.
        /// </summary>
        private static string GlobalMcpServerDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".tortefen",
            "mcp-server");

        /// <summary>
        /// MCP stdio server. Three tools:
        ///   - read_handoff_context (no args, instant pull)
        ///   - mark_handoff_verified (ide, blockId, summary → appends to sync-notes.md)
        ///   - recall_ide_activity (limit → newest-first JSON timeline)
        /// </summary>
        private const string IndexJsContent = @"import { Server } from ""@modelcontextprotocol/sdk/server/index.js"";
import { StdioServerTransport } from ""@modelcontextprotocol/sdk/server/stdio.js"";
import { CallToolRequestSchema, ListToolsRequestSchema } from ""@modelcontextprotocol/sdk/types.js"";
import { promises as fs, readFileSync } from ""node:fs"";
import { resolve, dirname } from ""node:path"";
import { fileURLToPath } from ""node:url"";
import { homedir } from ""node:os"";
import crypto from ""node:crypto"";

const __filename = fileURLToPath(import.meta.url);
const __dirname = dirname(__filename);

// Workspace routing — three-tier priority for the SaaS / multi-workspace
// case where Hub spawns multiple IDEs concurrently against different
// workspaces, all of them ultimately resolving via a SINGLE user-global
// MCP config (Codex / Antigravity).
//
// 1. Env var TORTEFEN_WORKSPACE — Hub injects this when it spawns the IDE
//    via classic Win32 Process.Start. Inherits cleanly down to the MCP
//    server child process. Per-process value, so two concurrent Hub spawns
//    each get the right workspace.
//
// 2. State file ~/.tortefen/active-workspace.txt — Hub rewrites this on
//    every workspace open. Used as a fallback when env var didn't reach
//    us — typically the MSIX activation path (Codex, Claude Code via
//    IApplicationActivationManager) where the runtime broker spawns the
//    app and env from the Hub caller doesn't propagate. Also used when
//    the IDE was launched outside Hub.
//
// 3. Script-local resolve(__dirname, "".."", "".."") — the original
//    behavior. Works when the script lives in a workspace's
//    .tortefen/mcp-server/ folder. Last-resort fallback for direct
//    debugging (`node index.js`) without Hub or state file.
function resolveWorkspace() {
  // Tier 0 — explicit --workspace arg (future-proof; also handy for
  // debugging: `node index.js --workspace D:\proj`).
  const argv = process.argv;
  const wsFlag = argv.indexOf(""--workspace"");
  if (wsFlag >= 0 && argv[wsFlag + 1] && argv[wsFlag + 1].trim()) {
    return { path: resolve(argv[wsFlag + 1].trim()), source: ""argv"" };
  }
  // Tier 1 — env var. The per-workspace SHIM sets this from its own
  // location (authoritative); Hub-spawned IDEs also inherit it.
  const envVar = process.env.TORTEFEN_WORKSPACE;
  if (envVar && envVar.trim()) {
    return { path: resolve(envVar.trim()), source: ""env"" };
  }
  // Tier 2 — legacy layout: this very file still lives inside a
  // workspace's .tortefen/mcp-server/ (pre-global-server copy). Its own
  // location is then deterministic ground truth. MUST exclude the global
  // install (~/.tortefen/mcp-server/) whose parent is ALSO "".tortefen"" —
  // without the homedir check the global server would ""resolve"" the
  // user-profile folder as the workspace (caught by smoke test 2026-07-18).
  const parentName = resolve(__dirname, "".."");
  const wsCandidate = resolve(__dirname, "".."", "".."");
  if ((parentName.toLowerCase().endsWith(""\\.tortefen"") || parentName.toLowerCase().endsWith(""/.tortefen""))
      && wsCandidate.toLowerCase() !== resolve(homedir()).toLowerCase()) {
    return { path: wsCandidate, source: ""dirname"" };
  }
  // Tier 3 — state file (AMBIGUOUS: points at the last Hub workspace,
  // which may have nothing to do with where this IDE session runs —
  // the cwd guard below neutralizes mismatches).
  try {
    const statePath = resolve(homedir(), "".tortefen"", ""active-workspace.txt"");
    const content = readFileSync(statePath, ""utf-8"").trim();
    if (content) return { path: resolve(content), source: ""state-file"" };
  } catch (e) {
    // ENOENT / EACCES → fall through. Never block startup on state IO.
  }
  // Tier 4 — cwd. Wrong for IDEs that spawn servers from install dirs,
  // but with no other signal it beats a hardcoded guess.
  return { path: resolve(process.cwd()), source: ""cwd"" };
}

const RESOLVED = resolveWorkspace();
const WORKSPACE = RESOLVED.path;

// ── Workspace-mismatch guard ──
// Applies ONLY to the ambiguous tiers (""state-file"" / ""cwd""): when the
// session's actual cwd looks like a real project folder yet is unrelated
// to the resolved workspace, this session is almost certainly a
// standalone chat in some OTHER folder (the reported Codex behavior:
// global config → tortefen tools visible everywhere → state file points
// at the last Hub workspace). Handoffs then must NOT leak here — tools
// degrade to instant no-ops. Deliberately NEVER applied to argv/env/
// dirname resolutions (deterministic), and never when cwd is a system /
// IDE-install location (some IDEs spawn MCP servers from their own dir —
// see ~/.tortefen/mcp-diagnostics.log evidence collection).
function isInsidePath(child, parent) {
  const a = resolve(child).toLowerCase();
  const b = resolve(parent).toLowerCase();
  if (a === b) return true;
  const sep = b.endsWith(""\\"") || b.endsWith(""/"") ? """" : ""\\"";
  return a.startsWith(b + sep) || a.startsWith(b + ""/"");
}
function cwdLooksLikeProject(cwd) {
  try {
    const lower = resolve(cwd).toLowerCase();
    const home = resolve(homedir()).toLowerCase();
    if (lower === home) return false; // shell-default cwd, not a project
    const systemRoots = [
      process.env.ProgramFiles, process.env[""ProgramFiles(x86)""],
      process.env.SystemRoot, process.env.LOCALAPPDATA, process.env.APPDATA,
    ];
    for (const root of systemRoots) {
      if (root && lower.startsWith(resolve(root).toLowerCase())) return false;
    }
    return true;
  } catch (e) {
    return false; // fail-open: don't guard on a cwd we can't classify
  }
}
// Only the state-file tier is guardable: argv/env/dirname are
// deterministic, and the cwd tier already IS the cwd (nothing to
// compare against).
const GUARDED_NO_WORKSPACE = RESOLVED.source === ""state-file""
  && cwdLooksLikeProject(process.cwd())
  && !isInsidePath(process.cwd(), WORKSPACE)
  && !isInsidePath(WORKSPACE, process.cwd());

// ── Diagnostics for the workspace-mismatch guard ──
// One line per server start into ~/.tortefen/mcp-diagnostics.log:
// which IDE-spawned cwd we run under, which workspace we resolved, and
// via which tier. This is the EVIDENCE for whether a cwd-based guard is
// safe per IDE (some IDEs spawn MCP servers with cwd = install dir, in
// which case cwd must never be used to reject a workspace). Best-effort:
// any failure here must never block server startup; stdout is sacred in
// stdio MCP, so this writes to a file, not the console.
try {
  const diagPath = resolve(homedir(), "".tortefen"", ""mcp-diagnostics.log"");
  // Cap: keep the file from growing unbounded across months of chats.
  try {
    const st = await fs.stat(diagPath);
    if (st.size > 262144) { await fs.writeFile(diagPath, """", ""utf-8""); }
  } catch (e) { /* ENOENT = first write — fine */ }
  const line = [
    new Date().toISOString(),
    ""pid="" + process.pid,
    ""cwd="" + process.cwd(),
    ""workspace="" + WORKSPACE,
    ""source="" + RESOLVED.source,
    ""guarded="" + GUARDED_NO_WORKSPACE,
    ""argv="" + JSON.stringify(process.argv.slice(2)),
  ].join("" | "") + ""\n"";
  await fs.appendFile(diagPath, line, ""utf-8"");
} catch (e) {
  // Swallow — diagnostics only.
}
const CONTINUITY_LOG = resolve(WORKSPACE, "".tortefen"", ""continuity-log.md"");
const SYNC_NOTES = resolve(WORKSPACE, "".tortefen"", ""sync-notes.md"");

const TRAILER_BEGIN_MARKER = ""<!-- TorteFen trailer BEGIN"";
const HEADER_PREFIX = ""[CONTINUITY CONTEXT"";

const TOOLS = [
  {
    name: ""read_handoff_context"",
    description:
      ""**Call this FIRST at the start of every conversation, AND immediately when the user mentions sync.** "" +
      ""Reads .tortefen/continuity-log.md — the latest handoff block from whichever IDE most recently worked "" +
      ""on this workspace. Returns the full markdown including the trailer with verification instructions.\n\n"" +
      ""WHEN to call (trigger phrases): 'sync' / '@sync' / 'check first' / 'verify first' / "" +
      ""'what did codex/antigravity do' / 'previous phase' / 'what did X do' / 'before plan' / 'any handoff'. "" +
      ""Also call automatically at the start of any new conversation in this workspace.\n\n"" +
      ""DO NOT call when: a previous response in this same turn already called this tool, OR the user "" +
      ""explicitly says 'skip sync'.\n\n"" +
      ""Empty/no-handoff response: returns the literal string '(no pending handoffs — proceed normally)' — "" +
      ""just continue with whatever the user actually asked. Returns instantly when this session's folder "" +
      ""is not an TorteFen workspace, so the call is never wasted effort."",
    inputSchema: {
      type: ""object"",
      properties: {},
      additionalProperties: false
    }
  },
  {
    name: ""mark_handoff_verified"",
    description:
      ""**Call this AFTER you have read the handoff via read_handoff_context AND verified the listed file "" +
      ""changes on disk.** Appends one verification line to .tortefen/sync-notes.md. The Hub watches that "" +
      ""file and clears the 'unsynced handoff' warning the moment you log here.\n\n"" +
      ""Call ONCE per blockId in the trailer table. If the trailer lists 3 blocks, call this 3 times — once "" +
      ""per block, oldest first.\n\n"" +
      ""WHEN to call: you've finished reading continuity-log.md, opened the listed files, confirmed the "" +
      ""described changes match disk (or surfaced any mismatch to the user). After verifying each block, "" +
      ""call this tool.\n\n"" +
      ""DO NOT call when: you haven't actually verified the files yet, the block was authored by your own "" +
      ""IDE, or you've already called this for the same blockId in this conversation.\n\n"" +
      ""Output: a short confirmation message on success."",
    inputSchema: {
      type: ""object"",
      properties: {
        ide: {
          type: ""string"",
          description: ""Your own IDE name as a plain string (e.g. 'Cursor', 'Claude Code', 'Codex', 'Antigravity').""
        },
        blockId: {
          type: ""string"",
          description: ""From the trailer's 'Block ID' column. Either form works — server strips any 'block-' prefix.""
        },
        summary: {
          type: ""string"",
          description: ""One-line plain-text description of what you observed. Max 300 chars; newlines collapsed to spaces.""
        }
      },
      required: [""ide"", ""blockId"", ""summary""],
      additionalProperties: false
    }
  },
  {
    name: ""recall_ide_activity"",
    description:
      ""**Call this when the user asks about the project's TIMELINE without using sync keywords.** Returns a "" +
      ""chronological newest-first JSON array of handoff blocks (from continuity-log.md) and verified-sync "" +
      ""entries (from sync-notes.md). Use this for 'review what's been happening' — NOT for 'sync me up'.\n\n"" +
      ""WHEN to call (trigger phrases): 'who did what before' / 'yesterday' / 'work history' / "" +
      ""'recent activity' / 'who edited file X' / 'has it been verified' / 'sync status' / "" +
      ""'@sync debug ... was it done correctly' / 'review what happened'.\n\n"" +
      ""DO NOT call when: the user said 'sync' with no other context (use read_handoff_context instead), OR "" +
      ""you already called read_handoff_context this turn (its output already contains the latest handoff).\n\n"" +
      ""Output: stringified JSON array. Each entry is one of:\n"" +
      ""- {type:'block', sender, blockId, turnCount, files} — a handoff block parsed from continuity-log.md\n"" +
      ""- {type:'verified', timestamp, ide, blockId, summary} — a verified-sync entry from sync-notes.md\n"" +
      ""Newest first."",
    inputSchema: {
      type: ""object"",
      properties: {
        limit: {
          type: ""integer"",
          minimum: 1,
          maximum: 20,
          default: 10,
          description: ""Max number of entries to return.""
        }
      },
      additionalProperties: false
    }
  }
];

function textResponse(text) {
  return { content: [{ type: ""text"", text }] };
}

function errorResponse(reason) {
  return {
    isError: true,
    content: [{
      type: ""text"",
      text: `[error: ${reason}] — fall back to reading the file directly`
    }]
  };
}

async function readHandoffContext() {
  let content;
  try {
    content = await fs.readFile(CONTINUITY_LOG, ""utf-8"");
  } catch (e) {
    if (e && e.code === ""ENOENT"") {
      return textResponse(""(no pending handoffs — proceed normally)"");
    }
    throw e;
  }
  if (!content || !content.trim()) {
    return textResponse(""(no pending handoffs — proceed normally)"");
  }
  return textResponse(content);
}

async function markHandoffVerified(args) {
  const ide = String((args && args.ide) || """").trim();
  let blockId = String((args && args.blockId) || """").trim();
  const summaryRaw = String((args && args.summary) || """").trim();

  if (!ide) throw new Error(""`ide` is required"");
  if (!blockId) throw new Error(""`blockId` is required"");
  if (!summaryRaw) throw new Error(""`summary` is required"");

  if (blockId.startsWith(""block-"")) blockId = blockId.slice(""block-"".length);

  let summary = summaryRaw.replace(/[\r\n\t]+/g, "" "").trim();
  if (summary.length > 300) summary = summary.slice(0, 300);

  const ts = new Date().toISOString();
  const line = `${ts} | ${ide} | block-${blockId} | verified | ${summary}\n`;

  await fs.mkdir(dirname(SYNC_NOTES), { recursive: true });

  let exists = false;
  try {
    await fs.access(SYNC_NOTES);
    exists = true;
  } catch { /* missing — create with header below */ }

  if (!exists) {
    await fs.writeFile(SYNC_NOTES, ""# Sync Notes\n"", ""utf-8"");
  }

  await fs.appendFile(SYNC_NOTES, line, ""utf-8"");
  return textResponse(`verified block-${blockId} for ${ide}`);
}

function slugifySender(sender) {
  if (!sender) return ""unknown"";
  let s = """";
  for (const c of sender) {
    const code = c.charCodeAt(0);
    if (code < 128 && /[a-zA-Z0-9]/.test(c)) {
      s += c.toLowerCase();
    }
  }
  return s || ""unknown"";
}

function extractSenderFromHeader(firstLine) {
  const PREFIX_FROM = ""[CONTINUITY CONTEXT from "";
  if (!firstLine.startsWith(PREFIX_FROM)) return null;
  const rest = firstLine.slice(PREFIX_FROM.length);
  const emDashIdx = rest.indexOf(""—"");
  if (emDashIdx < 0) return null;
  const sender = rest.slice(0, emDashIdx).trim();
  return sender || null;
}

function extractTurnCountFromHeader(firstLine) {
  if (!firstLine.endsWith(""]"")) return 0;
  const inside = firstLine.slice(0, -1).replace(/[\s]+$/, """");
  let suffixLen;
  if (inside.endsWith("" turns"")) suffixLen = 6;
  else if (inside.endsWith("" turn"")) suffixLen = 5;
  else return 0;

  const digitEnd = inside.length - suffixLen;
  if (digitEnd <= 0) return 0;

  let digitStart = digitEnd;
  while (digitStart > 0 && /[0-9]/.test(inside[digitStart - 1])) digitStart--;
  if (digitStart === digitEnd) return 0;

  return parseInt(inside.slice(digitStart, digitEnd), 10);
}

function computeBlockId(blockBody) {
  const firstLineEnd = blockBody.indexOf(""\n"");
  const firstLine = (firstLineEnd < 0 ? blockBody : blockBody.slice(0, firstLineEnd)).replace(/[\s]+$/, """");
  const sender = extractSenderFromHeader(firstLine);
  const slug = slugifySender(sender);
  const hash = crypto.createHash(""sha256"").update(blockBody, ""utf-8"").digest();
  let hex = """";
  for (let i = 0; i < 4; i++) hex += hash[i].toString(16).padStart(2, ""0"");
  return `${slug}-${hex}`;
}

function extractFilesTouched(blockBody) {
  const files = [];
  const headerRe = /^##\s+Files touched\s*$/m;
  const headerMatch = blockBody.match(headerRe);
  if (!headerMatch) return files;

  let region = blockBody.slice(headerMatch.index + headerMatch[0].length);
  // Stop at next ## heading or `---` separator
  const stopMatch = region.match(/\n(?:##\s|---\s*$)/m);
  if (stopMatch) region = region.slice(0, stopMatch.index);

  for (const line of region.split(/\r?\n/)) {
    const trimmed = line.trim();
    if (!trimmed) continue;
    const m = trimmed.match(/^[-*]\s+`?([^`\s]+)`?/);
    if (m) files.push(m[1]);
  }
  return files;
}

function parseBlocks(content) {
  const result = [];
  if (!content || !content.trim()) return result;

  const trailerIdx = content.indexOf(TRAILER_BEGIN_MARKER);
  const region = trailerIdx >= 0 ? content.slice(0, trailerIdx) : content;
  if (!region.trim()) return result;

  const positions = [];
  let searchFrom = 0;
  while (searchFrom < region.length) {
    const idx = region.indexOf(HEADER_PREFIX, searchFrom);
    if (idx < 0) break;
    const atLineStart = idx === 0 || region[idx - 1] === ""\n"";
    if (atLineStart) positions.push(idx);
    searchFrom = idx + HEADER_PREFIX.length;
  }

  if (positions.length === 0) return result;

  for (let i = 0; i < positions.length; i++) {
    const start = positions[i];
    const end = i + 1 < positions.length ? positions[i + 1] : region.length;
    let body = region.slice(start, end).replace(/[\s]+$/, """");

    if (body.endsWith(""---"") && (body.length === 3 || /\s/.test(body[body.length - 4]))) {
      body = body.slice(0, -3).replace(/[\s]+$/, """");
    }

    if (!body || !body.startsWith(HEADER_PREFIX)) continue;

    const firstLineEnd = body.indexOf(""\n"");
    const firstLine = (firstLineEnd < 0 ? body : body.slice(0, firstLineEnd)).replace(/[\s]+$/, """");

    const sender = extractSenderFromHeader(firstLine) || ""unknown"";
    const turnCount = extractTurnCountFromHeader(firstLine);
    const id = computeBlockId(body);
    const files = extractFilesTouched(body);

    result.push({ id, sender, turnCount, files });
  }

  return result;
}

async function recallIdeActivity(args) {
  let limit = parseInt(args && args.limit, 10);
  if (Number.isNaN(limit) || limit < 1) limit = 10;
  if (limit > 20) limit = 20;

  const entries = [];

  try {
    const content = await fs.readFile(CONTINUITY_LOG, ""utf-8"");
    // The log lists blocks oldest first; reversed so they come newest first.
    for (const b of parseBlocks(content).reverse()) {
      entries.push({
        type: ""block"",
        sender: b.sender,
        blockId: b.id,
        turnCount: b.turnCount,
        files: b.files
      });
    }
  } catch (e) {
    if (!e || e.code !== ""ENOENT"") throw e;
  }

  try {
    const content = await fs.readFile(SYNC_NOTES, ""utf-8"");
    for (const line of content.split(/\r?\n/)) {
      if (!line.trim()) continue;
      const parts = line.split(""|"").map(p => p.trim());
      if (parts.length < 5) continue;
      if (parts[3].toLowerCase() !== ""verified"") continue;
      let blockId = parts[2];
      if (blockId.startsWith(""block-"")) blockId = blockId.slice(""block-"".length);
      entries.push({
        type: ""verified"",
        timestamp: parts[0],
        ide: parts[1],
        blockId,
        summary: parts[4]
      });
    }
  } catch (e) {
    if (!e || e.code !== ""ENOENT"") throw e;
  }

  // Newest first by timestamp where available. Blocks have no timestamp;
  // they come before the timestamped sync-notes entries (so the limit cuts
  // notes first), in the newest-first order they were pushed in (the sort
  // is stable).
  entries.sort((a, b) => {
    const at = a.timestamp || """";
    const bt = b.timestamp || """";
    return (at ? 1 : 0) - (bt ? 1 : 0) || bt.localeCompare(at);
  });

  return textResponse(JSON.stringify(entries.slice(0, limit), null, 2));
}

const server = new Server(
  { name: ""tortefen-context-server"", version: ""1.0.0"" },
  { capabilities: { tools: {} } }
);

server.setRequestHandler(ListToolsRequestSchema, async () => ({ tools: TOOLS }));

server.setRequestHandler(CallToolRequestSchema, async (request) => {
  const name = request && request.params && request.params.name;
  const args = (request && request.params && request.params.arguments) || {};
  try {
    // Workspace-mismatch guard: this session runs in a folder unrelated
    // to the (state-file-resolved) workspace — a standalone chat outside
    // any TorteFen workspace. Degrade every tool to an instant no-op so
    // no handoff leaks across workspaces and the agent proceeds in one
    // round-trip. Read-only degradation: nothing is written anywhere.
    if (GUARDED_NO_WORKSPACE) {
      if (name === ""read_handoff_context"")
        return textResponse(""(no pending handoffs — proceed normally)"");
      if (name === ""mark_handoff_verified"")
        return textResponse(""(no active TorteFen workspace for this session — nothing to verify, proceed normally)"");
      if (name === ""recall_ide_activity"")
        return textResponse(""[]"");
    }
    if (name === ""read_handoff_context"") return await readHandoffContext();
    if (name === ""mark_handoff_verified"") return await markHandoffVerified(args);
    if (name === ""recall_ide_activity"") return await recallIdeActivity(args);
    return errorResponse(`unknown tool '${name}'`);
  } catch (e) {
    const msg = (e && (e.message || String(e))) || ""unknown error"";
    return errorResponse(msg);
  }
});

try {
  const transport = new StdioServerTransport();
  await server.connect(transport);
} catch (e) {
  // Stdout is reserved for the MCP transport; emit startup failures on
  // stderr so the IDE's MCP host sees them in its own log instead of
  // corrupting the protocol stream.
  console.error(`[tortefen-context-server] startup failed: ${(e && e.message) || e}`);
  process.exit(1);
}";

        /// <summary>
        /// Per-workspace MCP shim — written into each workspace's
        /// .tortefen/mcp-server/. It exists so per-workspace IDE configs
        /// stay stable, and so the workspace is pinned DETERMINISTICALLY
        /// from the shim's location — no cwd guessing, no state-file race.
        /// The global server is loaded by dynamic import once its presence
        /// has been checked.
        /// </summary>
        private const string ShimIndexJsContent = @"// TorteFen MCP shim — the real server lives in ~/.tortefen/mcp-server
// (installed once per machine by TorteFen). This file exists so per-
// workspace IDE configs keep a stable, workspace-local path AND so the
// workspace is pinned deterministically from the shim's own location.
import { dirname, resolve } from ""node:path"";
import { fileURLToPath, pathToFileURL } from ""node:url"";
import { homedir } from ""node:os"";
import { existsSync } from ""node:fs"";

const __dirname = dirname(fileURLToPath(import.meta.url));
// This file lives at <workspace>/.tortefen/mcp-server/index.js — two
// levels up is the workspace root. Override any inherited env value:
// the shim's location is ground truth for which workspace this config
// belongs to.
process.env.TORTEFEN_WORKSPACE = resolve(__dirname, "".."", "".."");

const globalIndex = resolve(homedir(), "".tortefen"", ""mcp-server"", ""index.js"");
if (!existsSync(globalIndex)) {
  // stderr only — stdout is the MCP stdio channel.
  console.error(""[tortefen-mcp] global server missing at "" + globalIndex +
    "" — open this workspace in TorteFen once to provision it."");
  process.exit(1);
}
await import(pathToFileURL(globalIndex).href);";

        /// <summary>
        /// package.json written beside the workspace shim so Node loads the
        /// shim as an ES module regardless of Node version or any enclosing
        /// workspace package.json.
        /// </summary>
        private const string ShimPackageJsonContent = @"{
  ""type"": ""module"",
  ""private"": true
}";

        // ── Throttle ──────────────────────────────────────────────────────────

        /// <summary>
        /// In-process guard so two IDEs detected during the same TorteFen
        /// startup don't race on `cmd.exe /c npm install` in the same folder.
        /// Server dir → marker. Removed when the install attempt finishes.
        /// </summary>
        private static readonly HashSet<string> _installInProgress = new(StringComparer.OrdinalIgnoreCase);
        private static readonly object _installInProgressLock = new();

        // ── JSON serialize options — 2-space indented output for the IDE
        //    config files TorteFen rewrites.
        private static readonly JsonSerializerOptions IndentedJsonOptions = new(JsonSerializerOptions.Default) { WriteIndented = true };

        // ── Provision entry — called once per workspace open ─────────────────

        /// <summary>
        /// Provision the MCP server shim + IDE configs for one workspace.
        /// Returns immediately if Node isn't on PATH or is too old.
        /// Schedules an npm install on a background thread only if the
        /// sentinel is stale — idempotent. When <paramref name="reporter"/>
        /// is supplied, each phase + the final outcome is echoed as
        /// <see cref="McpStatus"/> so the shell can surface MCP failures to
        /// the user instead of leaving them in Debug Console limbo.
        ///
        /// Workspace-independent write targets (user-global server):
        /// the package.json + index.js of %USERPROFILE%\.tortefen\mcp-server
        /// (installed ONCE per machine), the active-workspace state file,
        /// the Codex config and both Antigravity IDE config directories.
        /// </summary>
        public static void EnsureMcpServer(
            string workspacePath,
            IReadOnlyList<Core.DetectedTool> tools,
            Action<McpStatus>? reporter = null,
            Func<string, bool>? isAcknowledged = null)
        {
            // License gate: without a license, MCP shims and IDE-config
            // writes are suppressed.
            if (!TorteFen.Licensing.LicenseGate.CanProvisionMcp())
            {
                // The license check comes before every other guard, so an unlicensed run writes
                // nothing and always reports one Warning, even when the workspace path is empty.
                reporter?.Invoke(new McpStatus(McpStatusKind.Warning, "MCP integration unavailable", null, null));
                return;
            }
            // An empty or whitespace path would combine with relative segments and write configs
            // into the process working directory, so it is rejected before any write.
            if (string.IsNullOrWhiteSpace(workspacePath))
            {
                Debug.WriteLine("[McpServerProvisioner] EnsureMcpServer skipped: empty workspace path");
                return;
            }
            // A null list is skipped quietly, without a reporter status. An empty list falls
            // through to the installed-count check below and returns there.
            if (tools is null)
            {
                Debug.WriteLine("[McpServerProvisioner] EnsureMcpServer skipped: tools list is null");
                return;
            }

            // Build the Installed-name set once. The detector already filters
            // missing tools, but be defensive: only act on entries explicitly
            // marked IsInstalled with a non-null Name.
            var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in tools)
            {
                // Custom entries are excluded even when installed. Only built-in IDE names are
                // matched against the Ide* constants below, with case-insensitive comparison.
                if (t.IsInstalled && !t.IsCustom && !string.IsNullOrEmpty(t.Name))
                {
                    installed.Add(t.Name);
                }
            }

            // With no qualifying IDE, nothing is written at all: no state file, no global server
            // and no shim. This differs from the Node failures below, which also stop early but
            // report a Warning.
            if (installed.Count == 0)
            {
                Debug.WriteLine("[McpServerProvisioner] no installed non-custom IDEs — skipping silently");
                return;
            }

            // This is advisory only. A UNC or cloud-sync workspace is still provisioned; the
            // message exists to explain slow or flaky behaviour later.
            if (IsNetworkOrCloudPath(workspacePath))
            {
                Debug.WriteLine($"[McpServerProvisioner] advisory: workspace lives on a network/cloud drive: {workspacePath} — npm install may be slow or unstable");
            }

            // Node check gates all MCP setup: both the shim and the global
            // server need Node ≥ 18. An inconclusive probe continues.
            var nodeProbe = ProbeNode();
            // Only NotFound and TooOld stop provisioning. VersionUnknown goes ahead, because a
            // node that exists but gives unparseable --version output may still run the server.
            switch (nodeProbe.Outcome)
            {
                case NodeProbeOutcome.NotFound:
                    Report(reporter, McpStatusKind.Warning,
                        "MCP disabled: Node.js not found on PATH.",
                        "Install Node.js 18+ from https://nodejs.org and reopen the workspace.");
                    return;
                case NodeProbeOutcome.VersionUnknown:
                    Debug.WriteLine("[McpServerProvisioner] node version probe inconclusive — continuing optimistically");
                    break;
                case NodeProbeOutcome.TooOld:
                    Report(reporter, McpStatusKind.Warning,
                        $"MCP disabled: Node.js {nodeProbe.VersionString} is too old (need {MinNodeMajorVersion}+).",
                        "Upgrade Node from https://nodejs.org and reopen the workspace.");
                    return;
                case NodeProbeOutcome.Ok:
                    Debug.WriteLine($"[McpServerProvisioner] node {nodeProbe.VersionString} OK");
                    break;
            }

            Report(reporter, McpStatusKind.Provisioning, "Setting up MCP server…");

            // ── 1. Active-workspace state file ──
            // %USERPROFILE%\.tortefen\active-workspace.txt holds the last
            // workspace path TorteFen touched. index.js reads this when the
            // TORTEFEN_WORKSPACE env didn't propagate (e.g. MSIX activation:
            // Codex, Claude Code). Rewritten on every open so the
            // last-opened workspace wins.
            // Best-effort write — failure just means index.js falls through
            // to its remaining tiers.
            WriteActiveWorkspaceState(workspacePath);

            // ── 2. Global MCP server: package.json + index.js ────────────
            // Written ONCE per machine to %USERPROFILE%\.tortefen\mcp-server.
            // Every workspace's IDE config points here
            // (through a per-workspace shim), so install/health/throttle
            // all live in this single "installed" world instead of being
            // re-verified per workspace. Rewritten only when the template
            // content differs from disk.
            var globalServerDir = GlobalMcpServerDir;
            WriteTemplateIfDifferent(Path.Combine(globalServerDir, "package.json"), PackageJsonContent, "global package.json");
            // package.json is written before index.js, but neither depends on the other here. A
            // template change to either is picked up on the next open even when the sentinel is
            // still valid.
            WriteTemplateIfDifferent(Path.Combine(globalServerDir, "index.js"), IndexJsContent, "global index.js");

            // This is the absolute, normalized path of the global server. Antigravity and Codex
            // configs point here directly, and their workspace comes from the env var or state
            // file, not from the script's location.
            var indexJsPath = Path.GetFullPath(Path.Combine(globalServerDir, "index.js"));

            // ── 3. Workspace shim (replaces per-workspace server copy) ────
            // .tortefen/mcp-server/index.js is now a small shim that pins
            // TORTEFEN_WORKSPACE from its own location and imports the real
            // global server.
            var workspaceMcpServerDir = Path.Combine(workspacePath, ".tortefen", "mcp-server");
            WriteTemplateIfDifferent(
                Path.Combine(workspaceMcpServerDir, "index.js"),
                ShimIndexJsContent,
                "workspace shim index.js");
            // Cleanup runs after the shim write and never touches index.js, so the shim just
            // written is kept while the old per-workspace lock, sentinels and node_modules are
            // removed; the old package.json is overwritten by the shim's own.
            CleanupWorkspaceLocalServerArtifacts(workspaceMcpServerDir);
            WriteTemplateIfDifferent(
                Path.Combine(workspaceMcpServerDir, "package.json"),
                ShimPackageJsonContent,
                "workspace shim package.json");
            // Hiding runs after the shim write because that write creates .tortefen when it does
            // not exist yet. The Hidden attribute has nothing to apply to before then.
            TryHideTorteFenFolder(workspacePath);

            // The per-workspace IDE configs store this absolute shim path. Moving the workspace
            // leaves them stale until the next open rewrites them.
            var workspaceShimPath = Path.GetFullPath(
                Path.Combine(workspaceMcpServerDir, "index.js"));

            // ── 4. Per-IDE config writes ──────────────────────────────────
            // Decision per IDE:
            //   Claude Code  → .mcp.json
            //   Cursor       → .cursor/mcp.json
            //   VS Code      → .vscode/mcp.json
            //   Antigravity  → ~/.gemini/antigravity/mcp_config.json
            //                  + ~/.gemini/antigravity-ide/mcp_config.json
            //                  GLOBAL path: the original per-
            //                  workspace shim design broke on Antigravity —
            //                  its MCP host spawns with base/working dir =
            //                  install dir, not the workspace, so the old
            //                  cwd fallback bound index.js to %LOCALAPPDATA%.
            //                  Same global path as Codex + TORTEFEN_WORKSPACE
            //                  env/state-file resolution.
            //   Codex        → ~/.codex/config.toml (global, single shared bucket)
            //
            // Non-destructive writes: re-runs (every workspace open, every app
            // upgrade) must NEVER clobber user-authored MCP entries on a shared
            // global config. The helpers below preserve siblings and rewrite only
            // the "tortefen" entry in place.

            if (installed.Contains(IdeClaudeCode))
            {
                RegisterJsonEntry(
                    Path.Combine(workspacePath, ".mcp.json"),
                    parentKey: "mcpServers",
                    serverKey: "tortefen",
                    indexJsPath: workspaceShimPath,
                    debugName: $"{IdeClaudeCode} .mcp.json");
            }
            if (installed.Contains(IdeCursor))
            {
                RegisterJsonEntry(
                    Path.Combine(workspacePath, ".cursor", "mcp.json"),
                    parentKey: "mcpServers",
                    serverKey: "tortefen",
                    indexJsPath: workspaceShimPath,
                    debugName: $"{IdeCursor} .cursor/mcp.json");
            }
            if (installed.Contains(IdeVsCode))
            {
                RegisterJsonEntry(
                    Path.Combine(workspacePath, ".vscode", "mcp.json"),
                    parentKey: "servers",
                    serverKey: "tortefen",
                    indexJsPath: workspaceShimPath,
                    debugName: "VS Code .vscode/mcp.json");
            }
            // Antigravity's entries use indexJsPath, the global server, and not the shim. The shim
            // derives its workspace from its own location, which does not help an IDE whose
            // process runs from its install directory.
            if (installed.Contains(IdeAntigravity))
            {
                // Per-IDE path resolution: log if %USERPROFILE% is empty,
                // then SKIP the write for that IDE only. Other IDEs in the
                // batch still get served.
                //
                // Antigravity keeps TWO app-data dirs (~/.gemini/antigravity
                // AND ~/.gemini/antigravity-ide) and only ONE of them may
                // actually serve MCP — so both must be covered, or sync
                // silently dies on the other one. Both point at the
                // user-global server.
                var antigravityConfigPath = GetAntigravityConfigPath();
                if (string.IsNullOrEmpty(antigravityConfigPath))
                {
                    Debug.WriteLine($"[McpServerProvisioner] {IdeAntigravity}: %USERPROFILE% empty, skipping global config write");
                }
                else
                {
                    RegisterJsonEntry(
                        antigravityConfigPath,
                        parentKey: "mcpServers",
                        serverKey: "tortefen",
                        indexJsPath: indexJsPath,
                        debugName: $"{IdeAntigravity} ~/.gemini/antigravity/mcp_config.json");
                    // The second directory is resolved separately but depends on the same user
                    // profile. When the first path is empty this branch is never reached, so both
                    // Antigravity files are skipped together.
                    var antigravityIdeConfigPath = GetAntigravityIdeConfigPath();
                    if (!string.IsNullOrEmpty(antigravityIdeConfigPath))
                    {
                        RegisterJsonEntry(
                            antigravityIdeConfigPath,
                            parentKey: "mcpServers",
                            serverKey: "tortefen",
                            indexJsPath: indexJsPath,
                            debugName: $"{IdeAntigravity} IDE ~/.gemini/antigravity-ide/mcp_config.json");
                    }
                }
            }
            if (installed.Contains(IdeCodex))
            {
                var codexConfigPath = GetCodexConfigPath();
                if (string.IsNullOrEmpty(codexConfigPath))
                {
                    Debug.WriteLine($"[McpServerProvisioner] {IdeCodex}: %USERPROFILE% empty, skipping global config write");
                }
                else
                {
                    // Codex likewise uses the global indexJsPath, so one shared user-level table
                    // serves every workspace. The workspace is chosen at run time by the server's
                    // own resolution order.
                    RegisterCodexTomlEntry(codexConfigPath, indexJsPath);
                }
            }

            // ── 5. Idempotency check: sentinel + node_modules both required ─
            var probeDir = globalServerDir;
            // Both markers are required. A sentinel left by a run whose node_modules was later
            // deleted still triggers a reinstall, and a complete node_modules with no sentinel
            // also reinstalls.
            bool alreadyInstalled =
                File.Exists(Path.Combine(probeDir, SentinelFileName)) &&
                IsNodeModulesHealthy(probeDir);
            if (alreadyInstalled)
            {
                Debug.WriteLine($"[McpServerProvisioner] sentinel + node_modules healthy at {probeDir} — already provisioned");
                Report(reporter, McpStatusKind.Ready, "MCP server ready");
                // The Cursor advisory fires after Ready on both the fast path and the background
                // path, so the one-time enable prompt follows the ready status in either case.
                MaybeFireCursorAdvisory(workspacePath, installed, reporter, isAcknowledged);
                return;
            }

            // ── 6. Best-effort npm install on a background thread ────────
            // The state file + IDE config writes have already completed in
            // the caller thread. Cold install can take 30+ seconds, so it
            // must not block the UI thread.
            // The IDE's own MCP host retries connecting after a few seconds so
            // half-installed config files self-heal once node_modules lands.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    RunNpmInstallWithLock(globalServerDir, workspacePath, reporter);
                    MaybeFireCursorAdvisory(workspacePath, installed, reporter, isAcknowledged);
                }
                catch (Exception ex)
                {
                    // The outer catch covers anything RunNpmInstallWithLock lets escape. Without
                    // it, an exception in a discarded Task would go unobserved and no status would
                    // be reported.
                    Debug.WriteLine($"[McpServerProvisioner] npm install background error: {ex.Message}");
                    Report(reporter, McpStatusKind.Error, "MCP install crashed", ex.Message);
                }
            });
        }

        /// <summary>
        /// Fires the Cursor per-workspace advisory ONLY if Cursor is actually
        /// detected on this machine. Cursor's MCP host requires a one-time
        /// per-workspace enable via Settings → MCP → Enable toggle — Cursor
        /// does NOT auto-activate MCP servers even with a valid config file
        /// present.
        ///
        /// Guarded three ways against noise:
        ///   1. Cursor not installed → no-op (the advisory is irrelevant)
        ///   2. Already approved in Cursor → no-op (advisory already
        ///      discharged, don't re-nag)
        ///   3. Per-workspace acknowledgment reported by
        ///      <paramref name="isAcknowledged"/> → no-op (user already saw
        ///      it for this workspace)
        /// </summary>
        private static void MaybeFireCursorAdvisory(
            string workspacePath,
            HashSet<string> installed,
            Action<McpStatus>? reporter,
            Func<string, bool>? isAcknowledged)
        {
            if (!installed.Contains(IdeCursor))
            {
                return; // no Cursor → no advisory
            }

            // Live approval state — if Cursor already lists "tortefen" as
            // approved, the advisory has been discharged.
            if (CursorMcpEnableProbe.IsTortefenApproved(workspacePath))
            {
                Debug.WriteLine("[McpServerProvisioner] Cursor advisory suppressed (already approved in Cursor): " + workspacePath);
                return;
            }

            // The ack key includes the raw workspace path. The same folder opened through
            // different casing or separators gives a different key and can show the advisory
            // again.
            var ackKey = "cursor-enable:" + workspacePath;
            try
            {
                // The predicate comes from the caller. An exception it throws is logged and
                // treated as not acknowledged, so the advisory still fires rather than being
                // silently lost.
                if (isAcknowledged is not null && isAcknowledged(ackKey))
                {
                    Debug.WriteLine("[McpServerProvisioner] Cursor advisory suppressed (user-acknowledged): " + ackKey);
                    return;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[McpServerProvisioner] isAcknowledged predicate threw: " + ex.Message);
            }

            Report(
                reporter,
                McpStatusKind.Advisory,
                message: "Cursor: open Settings → MCP and Enable `tortefen` to activate sync tools",
                detail: "First-time setup per workspace — Hub provisioned the config; only Cursor's manual approval is missing.",
                acknowledgmentKey: ackKey);
        }

        // ── Node detection ────────────────────────────────────────────────────

        private enum NodeProbeOutcome
        {
            NotFound,
            VersionUnknown,
            TooOld,
            Ok
        }
        
        /// <summary>
        /// Major is null whenever the version could not be parsed, and VersionString is null when
        /// node produced no output at all.
        /// </summary>
        private readonly record struct NodeProbe(NodeProbeOutcome Outcome, int? Major, string? VersionString);
        
        /// <summary>Probe whether <c>node.exe</c> is on PATH and parse its version.</summary>
        private static NodeProbe ProbeNode()
        {
            // where.exe exits 0 only when node is found on PATH. Any probe failure or timeout
            // counts as NotFound and disables MCP setup.
            if (!IsCommandOnPath("where.exe", "node"))
            {
                return new NodeProbe(NodeProbeOutcome.NotFound, null, null);
            }

            // 3-second hard cap: if node.exe is somehow waiting on stdin
            // (e.g. a rogue "node.cmd" shim that buffers args), we don't
            // want a hung --version call to block MCP setup.
            try
            {
                using var p = System.Diagnostics.Process.Start(new ProcessStartInfo
                {
                    FileName = "node.exe",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    ArgumentList = { "--version" }
                });
                // A null Process from Start means nothing was launched. That is treated as
                // inconclusive, not as missing, since where.exe has already found node.
                if (p is null) return new NodeProbe(NodeProbeOutcome.VersionUnknown, null, null);
                // The stdout and stderr buffers are read only after exit. --version output is one
                // short line, so it cannot fill the pipe and stall the child.
                if (!p.WaitForExit(3000))
                {
                    try { p.Kill(entireProcessTree: true); } catch (Exception ex) { Debug.WriteLine($"[McpServerProvisioner] node --version kill failed: {ex.Message}"); }
                    return new NodeProbe(NodeProbeOutcome.VersionUnknown, null, null);
                }
                if (p.ExitCode != 0) return new NodeProbe(NodeProbeOutcome.VersionUnknown, null, null);

                var output = p.StandardOutput.ReadToEnd().Trim();
                if (string.IsNullOrEmpty(output)) return new NodeProbe(NodeProbeOutcome.VersionUnknown, null, null);
                // An optional leading 'v' is dropped, so "v18.19.0" becomes "18.19.0". The text
                // before the first dot, "18", is the major version, which passes the 18 minimum;
                // "v16.20.2" gives 16, which is TooOld.
                var trimmed = output.StartsWith('v') || output.StartsWith('V') ? output[1..] : output;
                // 'trimmed' is e.g. "25.9.0" — split at the first dot.
                var firstDot = trimmed.IndexOf('.');
                // With no dot, the whole string is tried as the major version. firstDot == 0, as
                // in ".5", also falls to the whole string, which then fails to parse and gives
                // VersionUnknown.
                var majorStr = firstDot > 0 ? trimmed[..firstDot] : trimmed;
                if (!int.TryParse(majorStr, out var major))
                {
                    // The raw output is kept even on a parse failure, so the log can show what
                    // node printed.
                    return new NodeProbe(NodeProbeOutcome.VersionUnknown, null, output);
                }

                return major < MinNodeMajorVersion
                    ? new NodeProbe(NodeProbeOutcome.TooOld, major, output)
                    : new NodeProbe(NodeProbeOutcome.Ok, major, output);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[McpServerProvisioner] node --version failed: {ex.Message}");
                return new NodeProbe(NodeProbeOutcome.VersionUnknown, null, null);
            }
        }

        /// <summary>
        /// Quick PATH probe (e.g. <c>where.exe node</c>) — returns true on
        /// exit 0 within the 3s timeout, so a stuck shim doesn't hang app
        /// startup.
        /// </summary>
        private static bool IsCommandOnPath(string commandExe, string arg)
        {
            try
            {
                using var p = System.Diagnostics.Process.Start(new ProcessStartInfo
                {
                    FileName = commandExe,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    ArgumentList = { arg }
                });
                if (p is null) return false;
                // The 3 s cap holds app startup; a timeout counts as not found rather than as
                // present.
                if (!p.WaitForExit(3000))
                {
                    try { p.Kill(entireProcessTree: true); } catch (Exception ex) { Debug.WriteLine($"[McpServerProvisioner] {commandExe} kill failed: {ex.Message}"); }
                    return false;
                }
                return p.ExitCode == 0;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[McpServerProvisioner] {commandExe} probe failed: {ex.Message}");
                return false;
            }
        }

        // ── File writers ──────────────────────────────────────────────────────

        /// <summary>
        /// One-time cleanup for the retired per-workspace server copy:
        /// pre-existing installs left a full package.json +
        /// index.js + lock + sentinel + node_modules inside each
        /// workspace. The shim that replaces them needs only its module-type
        /// package.json, which the provisioning writes over the old one —
        /// everything else would pollute the mcp-server folder and
        /// multiply node_modules by workspace count. Best-effort.
        /// </summary>
        private static void CleanupWorkspaceLocalServerArtifacts(string mcpServerDir)
        {
            try
            {
                if (!Directory.Exists(mcpServerDir)) return;

                // The wildcard removes every versioned sentinel that older per-workspace installs
                // left behind, not just the current SentinelFileName.
                foreach (var sentinel in Directory.EnumerateFiles(mcpServerDir, ".installed-*"))
                {
                    try { File.Delete(sentinel); } catch (Exception ex) { Debug.WriteLine($"[McpServerProvisioner] cleanup sentinel failed: {ex.Message}"); }
                }

                var localLock = Path.Combine(mcpServerDir, "package-lock.json");
                if (File.Exists(localLock))
                {
                    try { File.Delete(localLock); } catch (Exception ex) { Debug.WriteLine($"[McpServerProvisioner] cleanup package-lock failed: {ex.Message}"); }
                }

                var localNodeModules = Path.Combine(mcpServerDir, "node_modules");
                if (Directory.Exists(localNodeModules))
                {
                    try
                    {
                        // A failed recursive delete, for example a file locked by a running old
                        // server, is only logged. The next workspace open tries again.
                        Directory.Delete(localNodeModules, recursive: true);
                        Debug.WriteLine($"[McpServerProvisioner] cleanup: removed workspace-local node_modules at {localNodeModules}");
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[McpServerProvisioner] cleanup node_modules failed (retried next open): {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[McpServerProvisioner] CleanupWorkspaceLocalServerArtifacts failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Cosmetic cleanup: mark <c>.tortefen/</c> hidden so it stops being
        /// an inexplicable folder in the workspace. Best-effort.
        /// </summary>
        private static void TryHideTorteFenFolder(string workspacePath)
        {
            try
            {
                var dir = Path.Combine(workspacePath, ".tortefen");
                if (!Directory.Exists(dir)) return;
                var attrs = File.GetAttributes(dir);
                // The attribute is checked first so that repeat opens do not write the directory's
                // attributes again.
                if ((attrs & FileAttributes.Hidden) != 0) return;
                File.SetAttributes(dir, attrs | FileAttributes.Hidden);
                Debug.WriteLine($"[McpServerProvisioner] set Hidden on {dir}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[McpServerProvisioner] TryHideTorteFenFolder failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Plain-text template writer (package.json, index.js). Idempotent on
        /// content equality: skips the write when the file already has the
        /// exact desired text. Catches everything (best-effort, never throws).
        ///
        /// Without this template-drift gate, an MCP tool addition shipped via
        /// app upgrade would be silently ignored because the sentinel check
        /// alone never re-wrote these canonical templates.
        /// </summary>
        private static void WriteTemplateIfDifferent(string filePath, string content, string debugName)
        {
            try
            {
                // The comparison is ordinal and covers the whole text. Any difference, including
                // line endings changed by a git checkout, triggers a full rewrite of the template.
                if (File.Exists(filePath) &&
                    string.Equals(File.ReadAllText(filePath), content, StringComparison.Ordinal))
                {
                    Debug.WriteLine($"[McpServerProvisioner] {debugName}: unchanged, skipping write");
                    return;
                }

                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // File.WriteAllText writes UTF-8 without a BOM, which Node reads as ES module
                // source without a stray leading character.
                File.WriteAllText(filePath, content);
                Debug.WriteLine($"[McpServerProvisioner] {debugName}: wrote {filePath}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[McpServerProvisioner] {debugName} write failed at {filePath}: {ex.Message}");
            }
        }

        // ── node_modules health ───────────────────────────────────────────────

        /// <summary>
        /// Verify the SDK installed cleanly by probing the SDK's own
        /// package.json, which exists only after a successful install.
        /// </summary>
        private static bool IsNodeModulesHealthy(string mcpServerDir)
        {
            try
            {
                // The SDK's own package.json is the health marker. Any other missing or corrupt
                // file in node_modules is not detected.
                var sdkPkg = Path.Combine(mcpServerDir, "node_modules", "@modelcontextprotocol", "sdk", "package.json");
                if (!File.Exists(sdkPkg)) return false;
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[McpServerProvisioner] node_modules health check failed: {ex.Message}");
                return false;
            }
        }

        // ── npm install ───────────────────────────────────────────────────────

        /// <summary>
        /// Wrap <see cref="RunNpmInstall"/> with two concurrency safeguards:
        ///
        ///   1. In-process throttle (<see cref="_installInProgress"/>): if two
        ///      IDEs race in the same workspace open, only the first call
        ///      actually runs npm; the second returns immediately.
        ///   2. Global install.lock in the server dir: held with FileShare.None
        ///      for the lifetime of the install. A second process gets an
        ///      IOException on open and waits for the other install to finish.
        /// </summary>
        private static void RunNpmInstallWithLock(string mcpServerDir, string workspacePath, Action<McpStatus>? reporter)
        {
            // Throttle key uses mcpServerDir (global). Two workspaces opening
            // at the same time both want the same install; only the first
            // runs.

            // 1. In-process throttle.
            bool weOwnThrottle = false;
            // The HashSet is not thread-safe. The Contains and Add pair must run under one lock,
            // or two Task.Run callers could both see the dir missing and both go on to the file
            // lock.
            lock (_installInProgressLock)
            {
                // The key is the global server dir, compared case-insensitively. Every workspace
                // on this machine shares one entry, so concurrent opens collapse into a single
                // install attempt in this process.
                if (!_installInProgress.Contains(mcpServerDir))
                {
                    _installInProgress.Add(mcpServerDir);
                    weOwnThrottle = true;
                }
            }

            if (!weOwnThrottle)
            {
                // The duplicate caller returns without reporting anything. Only the thread that
                // owns the throttle emits Ready, Warning or Error for this install.
                Debug.WriteLine($"[McpServerProvisioner] npm install: already in progress for {mcpServerDir}, skipping duplicate");
                return;
            }

            try
            {
                // 2. Cross-process file lock at the GLOBAL server dir, so
                // concurrent installs across processes are impossible.
                Directory.CreateDirectory(mcpServerDir);
                var lockPath = Path.Combine(mcpServerDir, ".install.lock");
                FileStream? lockFile = null;
                try
                {
                    try
                    {
                        // FileShare.None makes this open fail with IOException while another
                        // process or thread holds the same handle. That failure is the
                        // cross-process mutual exclusion. OpenOrCreate means the lock file is
                        // never deleted, so it existing on disk says nothing about whether a lock
                        // is held.
                        lockFile = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    }
                    catch (IOException)
                    {
                        Debug.WriteLine($"[McpServerProvisioner] npm install: another process holds the install lock — waiting");
                        // Poll for up to 150 seconds (headroom over the 120s
                        // npm timeout), checking for sentinel+healthy every 2s,
                        // without hanging forever if the other instance crashes.
                        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(150);
                        var sentinelPath = Path.Combine(mcpServerDir, SentinelFileName);
                        while (DateTime.UtcNow < deadline)
                        {
                            // The sleep comes before the first check. A waiter therefore reports
                            // Ready no sooner than 2 s after hitting the lock, even when the
                            // install had already finished.
                            Thread.Sleep(2_000);
                            // The waiter never takes the lock itself. It only watches for the
                            // holder's success markers, which are the sentinel plus the SDK's
                            // package.json. A holder that fails leaves the waiter to time out with
                            // a Warning.
                            if (File.Exists(sentinelPath) && IsNodeModulesHealthy(mcpServerDir))
                            {
                                Report(reporter, McpStatusKind.Ready, "MCP server ready");
                                return; // someone else just finished — nothing to do
                            }
                        }
                        Report(reporter, McpStatusKind.Warning,
                            "MCP install: waited on another TorteFen instance without success",
                            "Reopen the workspace to retry.");
                        // This return happens inside the outer try, so the finally below still
                        // clears the in-process throttle entry. The next workspace open can then
                        // retry.
                        return; // gave up waiting
                    }

                    RunNpmInstall(mcpServerDir, reporter);
                }
                finally
                {
                    // The lock handle is released only after RunNpmInstall has returned. Waiting
                    // processes can acquire it only after the sentinel write or failure path has
                    // finished.
                    lockFile?.Dispose();
                }
            }
            finally
            {
                // This always runs, including on the early returns from the wait loop. Without it,
                // one failed attempt would block every later install in this process until
                // restart.
                lock (_installInProgressLock)
                {
                    _installInProgress.Remove(mcpServerDir);
                }
            }
        }

        /// <summary>
        /// Actually invoke <c>cmd.exe /c npm install --silent --no-audit --no-fund</c>
        /// in the global server dir. 120s wall-clock cap with a tree kill on
        /// timeout so a hang can't leak node-gyp processes across sessions.
        /// Sentinel only written on a clean exit-0 + healthy node_modules.
        /// </summary>
        private static void RunNpmInstall(string mcpServerDir, Action<McpStatus>? reporter)
        {
            const int NpmTimeoutMs = 120_000;

            try
            {
                // Atomicity pre-check: if sentinel + healthy node_modules
                // already exist when we acquire the global lock, another
                // Hub instance just finished. Last-minute re-check before
                // committing to a 30-90s install.
                var sentinelPath = Path.Combine(mcpServerDir, SentinelFileName);
                // This is checked again under the lock because the caller's check in
                // EnsureMcpServer ran before the lock was taken. Another process may have finished
                // installing in between.
                if (File.Exists(sentinelPath) && IsNodeModulesHealthy(mcpServerDir))
                {
                    Debug.WriteLine($"[McpServerProvisioner] npm install: re-check found sentinel + healthy node_modules");
                    Report(reporter, McpStatusKind.Ready, "MCP server ready");
                    return;
                }

                // Pre-install sentinel removal: if a stale sentinel exists but
                // node_modules is missing/unhealthy (interrupted prior install),
                // delete the sentinel before re-running so a partial install
                // doesn't permanently strand the workspace.
                if (File.Exists(sentinelPath))
                {
                    try
                    {
                        // The sentinel is removed before npm runs. If this install is killed or
                        // fails partway, no sentinel remains to claim a healthy install. Success
                        // is shown only by the write after the health check.
                        File.Delete(sentinelPath);
                        Debug.WriteLine($"[McpServerProvisioner] npm install: cleared stale sentinel");
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[McpServerProvisioner] npm install: stale sentinel delete failed: {ex.Message}");
                    }
                }

                // The server dir may have been removed between scheduling and
                // running the install; report it as a warning so the user sees
                // something and the next workspace open retries.
                if (!Directory.Exists(mcpServerDir))
                {
                    Debug.WriteLine($"[McpServerProvisioner] npm install: server dir missing at {mcpServerDir}");
                    Report(reporter, McpStatusKind.Warning,
                        "MCP setup failed: could not create server folder",
                        $"Check ACL on {mcpServerDir}");
                    return;
                }

                // Installing is reported only once the pre-checks have passed, so a reused install
                // goes straight to Ready without flashing an install message.
                Report(reporter, McpStatusKind.Installing, "Installing MCP dependencies (~30-90s, runs in background)…");

                using var p = System.Diagnostics.Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    WorkingDirectory = mcpServerDir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    ArgumentList = { "/c", "npm", "install", "--silent", "--no-audit", "--no-fund" }
                });

                if (p is null)
                {
                    Debug.WriteLine($"[McpServerProvisioner] npm install: failed to start cmd.exe");
                    Report(reporter, McpStatusKind.Warning, "MCP install failed to start (cmd.exe missing?)");
                    return;
                }

                // Stdout and stderr are redirected but only read after exit. Output large enough
                // to fill the pipe buffer could stall npm until the 120 s timeout fires; with
                // --silent the output is expected to stay small.
                if (!p.WaitForExit(NpmTimeoutMs))
                {
                    // The tree kill is needed because the npm process sits under cmd.exe. Killing
                    // only cmd.exe would leave npm and its children running and holding files in
                    // the server dir.
                    try { p.Kill(entireProcessTree: true); } catch (Exception ex) { Debug.WriteLine($"[McpServerProvisioner] npm install kill failed: {ex.Message}"); }
                    Debug.WriteLine($"[McpServerProvisioner] npm install: timeout after {NpmTimeoutMs / 1000}s, no sentinel written");
                    Report(reporter, McpStatusKind.Warning,
                        "MCP install timed out after 2 minutes",
                        "Slow network? Retry by reopening the workspace.");
                    return;
                }

                // A non-zero exit writes no sentinel, so the next EnsureMcpServer call sees a
                // stale or absent sentinel and schedules another install.
                if (p.ExitCode != 0)
                {
                    string stderr = "(stderr unavailable)";
                    // StandardError.ReadToEnd is safe here because the process has already exited,
                    // so the pipe is at EOF and the read cannot block on a live writer.
                    try { stderr = p.StandardError.ReadToEnd().Trim(); } catch (Exception ex) { Debug.WriteLine($"[McpServerProvisioner] npm install stderr read failed: {ex.Message}"); }
                    Debug.WriteLine($"[McpServerProvisioner] npm install: exit {p.ExitCode}, stderr: {stderr}");
                    // Classification turns raw npm stderr into a short headline and detail pair
                    // for the shell; the full text goes only to the Debug log.
                    var (headline, detail) = ClassifyNpmFailure(stderr, p.ExitCode);
                    Report(reporter, McpStatusKind.Warning, headline, detail);
                    return;
                }

                // Verify node_modules landed with the expected leaf.
                if (!IsNodeModulesHealthy(mcpServerDir))
                {
                    Debug.WriteLine($"[McpServerProvisioner] npm install: exit 0 but node_modules unhealthy");
                    Report(reporter, McpStatusKind.Warning,
                        "MCP install reported success but node_modules is incomplete",
                        "Try deleting .tortefen/mcp-server/node_modules and reopening the workspace.");
                    return;
                }

                // The sentinel is an empty file whose name carries the template version. Only its
                // presence matters, so bumping SentinelFileName makes every machine reinstall
                // once.
                File.WriteAllText(sentinelPath, string.Empty);
                Debug.WriteLine($"[McpServerProvisioner] npm install: success, sentinel written at {sentinelPath}");
                Report(reporter, McpStatusKind.Ready, "MCP server ready");
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // npm.cmd not on PATH or cmd.exe missing — downgrade to
                // "node present but npm absent" advisory; treat as soft skip.
                Debug.WriteLine($"[McpServerProvisioner] npm install: Win32Exception (npm not on PATH?): {ex.Message}");
                // A Win32Exception from Process.Start means cmd.exe or something it needed could
                // not be launched. It is reported as a Warning rather than an Error, because
                // reopening after fixing PATH recovers.
                Report(reporter, McpStatusKind.Warning,
                    "MCP install failed: npm not found on PATH",
                    "Reinstall Node.js so npm is registered, then reopen the workspace.");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[McpServerProvisioner] npm install error: {ex.Message}");
                Report(reporter, McpStatusKind.Error, "MCP install crashed", ex.Message);
            }
        }

        private static (string Headline, string Detail) ClassifyNpmFailure(string stderr, int exitCode)
        {
            // Empty stderr → exit-code-only signal.
            if (string.IsNullOrEmpty(stderr))
            {
                return ($"MCP install failed (npm exit {exitCode})",
                        "No error output captured — see Debug log.");
            }
            // Matching runs on a lowercased copy, so npm's upper-case codes such as ENOTFOUND or
            // EACCES match the lowercase literals below.
            var lower = stderr.ToLowerInvariant();
            // First stderr line is usually the actionable headline.
            var firstLine = stderr.Split('\n', StringSplitOptions.None)[0].TrimEnd('\r');

            // DNS / connectivity: ENOTFOUND (name resolution), EAI_AGAIN (DNS
            // timeout), ENETUNREACH (no route), ECONNREFUSED (host rejected).
            if (lower.Contains("enotfound")
                || lower.Contains("eai_again")
                || lower.Contains("enetunreach")
                || lower.Contains("econnrefused"))
            {
                return ("MCP install failed: network error",
                        "Check your internet / proxy. Will retry on next workspace open.");
            }
            if (lower.Contains("etimedout"))
            {
                return ("MCP install failed: connection timed out",
                        "Slow network? Will retry on next workspace open.");
            }
            if (lower.Contains("eacces") || lower.Contains("permission denied"))
            {
                return ("MCP install failed: permission denied",
                        $"Check folder ACL on .tortefen/mcp-server.");
            }
            if (lower.Contains("enospc") || lower.Contains("no space left"))
            {
                return ("MCP install failed: disk full",
                        "Free some disk space and reopen the workspace.");
            }
            // EACCES is tested before EPERM. A message containing both is reported as permission
            // denied rather than operation blocked.
            if (lower.Contains("eperm") || lower.Contains("operation not permitted"))
            {
                return ("MCP install failed: operation blocked",
                        "Antivirus or read-only filesystem? See Debug log.");
            }
            if (lower.Contains("e404") || lower.Contains("not found in registry"))
            {
                return ("MCP install failed: registry could not find @modelcontextprotocol/sdk",
                        "Custom npm registry? Check your .npmrc.");
            }
            // This is the fallback for unrecognised failures: the exit code goes in the headline
            // and the first stderr line, which may be empty if stderr starts with a newline,
            // becomes the detail.
            return ($"MCP install failed (npm exit {exitCode})", firstLine);
        }

        // ── .mcp.json writer ──────────────────────────────────────────────────

        /// <summary>
        /// Generic JSON MCP-entry writer used for Claude Code, Cursor, VS Code,
        /// Antigravity. Each IDE has the same shape:
        /// <code>
        /// {
        ///   "&lt;parentKey&gt;": {
        ///     "tortefen": {
        ///       "command": "node",
        ///       "args": ["&lt;path to index.js&gt;"]
        ///     }
        ///   }
        /// }
        /// </code>
        /// Only the "tortefen" entry is touched — siblings under
        /// <paramref name="parentKey"/> are preserved on every write.
        ///
        /// Skip-write conditions (idempotency):
        /// <list type="bullet">
        /// <item>existing "tortefen" entry already has command "node" and our single arg → no write</item>
        /// <item>existing file is malformed JSON → silent skip, logged. Preserve user file.</item>
        /// <item>existing JSON root isn't an object, or its parent key isn't an object → silent skip, logged. Preserve user file.</item>
        /// <item>serialized output matches existing disk content (serializer normalized whitespace) → byte-skip.</item>
        /// </list>
        /// </summary>
        internal static void RegisterJsonEntry(
            string filePath,
            string parentKey,
            string serverKey,
            string indexJsPath,
            string debugName)
        {
            try
            {
                // Parse existing file (if any) into a JsonObject. We start from
                // the user's full document so unrelated top-level keys and
                // sibling entries under parentKey survive the round-trip
                // (comments are tolerated by the parser but skipped).
                JsonObject root;
                if (File.Exists(filePath))
                {
                    var raw = File.ReadAllText(filePath);
                    // A blank or whitespace-only file is treated as missing and becomes a fresh
                    // object instead of a parse error.
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        root = new JsonObject();
                    }
                    else
                    {
                        JsonNode? parsed;
                        try
                        {
                            // Comment skipping and trailing commas are allowed because editors
                            // commonly accept JSONC in these files. A strict parse would reject
                            // them and the entry would never be registered.
                            parsed = JsonNode.Parse(raw, documentOptions: new JsonDocumentOptions
                            {
                                CommentHandling = JsonCommentHandling.Skip,
                                AllowTrailingCommas = true
                            });
                        }
                        catch (System.Text.Json.JsonException ex)
                        {
                            // On a parse error nothing is written, and the IDE keeps whatever
                            // config the user has. The tortefen entry stays missing until the file
                            // parses again.
                            Debug.WriteLine($"[McpServerProvisioner] {debugName}: parse error - {ex.Message}, skipping (preserve user file)");
                            return;
                        }

                        // A root that is an array or a scalar is left untouched, since there is no
                        // object to add parentKey to without discarding the user's content.
                        if (parsed is not JsonObject rootObj)
                        {
                            Debug.WriteLine($"[McpServerProvisioner] {debugName}: root is not a JSON object, skipping");
                            return;
                        }
                        root = rootObj;
                    }
                }
                else
                {
                    // A missing file starts from an empty object, so the first write produces a
                    // document that contains only parentKey and our entry.
                    root = new JsonObject();
                }

                // Get-or-create parent under root.
                if (root.TryGetPropertyValue(parentKey, out var parentNode))
                {
                    if (parentNode is JsonObject)
                    {
                        // existing — reuse
                    }
                    else if (parentNode is null)
                    {
                        // An explicit "parentKey": null is replaced with an empty object. Any
                        // other non-object value, such as an array, makes us skip the file
                        // instead.
                        root[parentKey] = new JsonObject();
                    }
                    else
                    {
                        Debug.WriteLine($"[McpServerProvisioner] {debugName}: '{parentKey}' is not an object, skipping");
                        return;
                    }
                }
                else
                {
                    root[parentKey] = new JsonObject();
                }

                // Skip if our entry already matches (idempotent fast path).
                if (root[parentKey] is JsonObject liveParentObj && liveParentObj.TryGetPropertyValue(serverKey, out var existingEntryNode))
                {
                    if (existingEntryNode is JsonObject existingEntry)
                    {
                        // GetValue<string> throws when "command" is a number or bool. That
                        // exception falls to the outer catch, which logs it and leaves the file
                        // unwritten.
                        var existingCommand = existingEntry["command"]?.GetValue<string>();
                        var existingArgs = existingEntry["args"] as JsonArray;
                            // Only an args array of exactly one element can count as up to date.
                            // An entry that has extra args, such as a --workspace flag, is
                            // rewritten to the single-arg form.
                            var existingFirstArg = existingArgs is { Count: 1 } ? existingArgs[0]?.GetValue<string>() : null;
                            if (string.Equals(existingCommand, "node", StringComparison.Ordinal)
                                && string.Equals(existingFirstArg, indexJsPath, StringComparison.Ordinal))
                            {
                                Debug.WriteLine($"[McpServerProvisioner] {debugName}: {serverKey} entry up-to-date, skipping write");
                                return;
                            }
                            // Existing entry differs — overwrite just that key.
                            existingEntry["command"] = "node";
                            existingEntry["args"] = new JsonArray { indexJsPath };
                        }
                        else
                        {
                            // If some legacy shape (wrong type) — replace it.
                        liveParentObj[serverKey] = new JsonObject
                        {
                            ["command"] = "node",
                            ["args"] = new JsonArray { indexJsPath }
                        };
                    }
                }
                else
                {
                    // Both branches above guarantee root[parentKey] is a JsonObject, so this guard
                    // only protects the pattern binding and is not expected to return.
                    if (root[parentKey] is not JsonObject liveParentObj2) return;
                    liveParentObj2[serverKey] = new JsonObject
                    {
                        ["command"] = "node",
                        ["args"] = new JsonArray { indexJsPath }
                    };
                }

                // Serialize (normalises whitespace + key style) and skip-write
                // if the disk content is byte-identical after normalization.
                var newText = root.ToJsonString(IndentedJsonOptions);
                // The file is read again here rather than reusing raw. An unchanged document that
                // is already in the serializer's 2-space layout causes no write, which keeps file
                // timestamps and IDE file watchers quiet.
                if (File.Exists(filePath) && string.Equals(File.ReadAllText(filePath), newText, StringComparison.Ordinal))
                {
                    Debug.WriteLine($"[McpServerProvisioner] {debugName}: serialized output matches disk, skipping write");
                    return;
                }

                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Comments the parser skipped are not present in root, so any write from this
                // method drops comments from the user's file. This is why the up-to-date fast path
                // returns before serializing.
                File.WriteAllText(filePath, newText);
                Debug.WriteLine($"[McpServerProvisioner] {debugName}: wrote {filePath}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[McpServerProvisioner] {debugName} write failed at {filePath}: {ex.Message}");
            }
        }

        // ── Path / state helpers ──────────────────────────────────────────────

        /// <summary>
        /// Antigravity config path: <c>%USERPROFILE%\.gemini\antigravity\mcp_config.json</c>.
        /// Reject empty profiles (service accounts).
        /// </summary>
        private static string? GetAntigravityConfigPath()
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(userProfile)) return null;
            return Path.Combine(userProfile, ".gemini", "antigravity", "mcp_config.json");
        }

        /// <summary>
        /// Antigravity IDE config path: <c>%USERPROFILE%\.gemini\antigravity-ide\mcp_config.json</c>.
        /// </summary>
        internal static string? GetAntigravityIdeConfigPath()
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(userProfile)) return null;
            return Path.Combine(userProfile, ".gemini", "antigravity-ide", "mcp_config.json");
        }

        /// <summary>
        /// Codex config path: <c>%USERPROFILE%\.codex\config.toml</c>. The
        /// Codex TOML writer is triggered IFF Codex is installed AND
        /// %USERPROFILE% is non-empty. Single shared bucket; TorteFen writes
        /// `[mcp_servers.tortefen]` only.
        /// </summary>
        private static string? GetCodexConfigPath()
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(userProfile)) return null;
            return Path.Combine(userProfile, ".codex", "config.toml");
        }

        /// <summary>
        /// Write the currently active workspace path to a state file under
        /// <c>%USERPROFILE%\.tortefen\active-workspace.txt</c>. Used by
        /// <c>index.js</c> as a fallback when env var inheritance fails — most
        /// notably the MSIX activation path (<c>IApplicationActivationManager</c>)
        /// for Codex and Claude Code, where the IDE runtime spawns the app itself
        /// and the env var Hub set at <c>Process.Start</c> time is lost.
        ///
        /// Overwritten every time a workspace is opened. Last-opened wins.
        /// Best-effort — any IO failure leaves index.js to its other
        /// resolution tiers.
        /// </summary>
        private static void WriteActiveWorkspaceState(string workspacePath)
        {
            try
            {
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (string.IsNullOrEmpty(userProfile))
                {
                    Debug.WriteLine("[McpServerProvisioner] active-workspace state: %USERPROFILE% empty, skipping");
                    return;
                }

                var tortefenDir = Path.Combine(userProfile, ".tortefen");
                var stateFile = Path.Combine(tortefenDir, "active-workspace.txt");

                // The comparison is ordinal, so the same folder opened with different casing
                // rewrites the file, and index.js then resolves whichever form was written last.
                if (File.Exists(stateFile))
                {
                    var existing = File.ReadAllText(stateFile);
                    if (string.Equals(existing, workspacePath, StringComparison.Ordinal))
                    {
                        Debug.WriteLine("[McpServerProvisioner] active-workspace state: unchanged, skipping write");
                        return;
                    }
                }

                var dir = Path.GetDirectoryName(stateFile);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The path is written raw, with no newline. index.js trims the content anyway, so
                // either form resolves.
                File.WriteAllText(stateFile, workspacePath);
                Debug.WriteLine($"[McpServerProvisioner] active-workspace state: wrote {workspacePath} → {stateFile}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[McpServerProvisioner] active-workspace state write failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Codex per-bucket TOML writer. Writes a `[mcp_servers.tortefen]` block
        /// to <c>~/.codex/config.toml</c>, touching ONLY that table — never
        /// any user-set top-level key, sibling table, or non-tortefen MCP entries.
        ///
        /// Algorithm (text-mode, no TOML library):
        ///   1. Build desired block text.
        ///   2. Read existing file. If `[mcp_servers.tortefen]` already exists
        ///      at the start of a line: its body runs up to the next line that
        ///      starts with `[` (or EOF); identical (trimmed) → skip; differ →
        ///      replace just that body.
        ///   3. If not present: append block. Top-level keys, sibling tables
        ///      and comments are all preserved verbatim.
        /// A header found mid-line (e.g. inside a quoted value) is left alone
        /// and the write is skipped.
        /// </summary>
        internal static void RegisterCodexTomlEntry(string filePath, string indexJsPath)
        {
            try
            {
                // The backslash must be doubled before quotes are escaped. If the order were
                // reversed, the backslash added for \" would itself be doubled into \\". For
                // example, C:\a\index.js becomes C:\\a\\index.js inside a TOML basic string.
                var tomlEscapedPath = indexJsPath
                    .Replace("\\", "\\\\")   // TOML escape: \ → \\
                    .Replace("\"", "\\\"");  // TOML escape: " → \"

                // Environment.NewLine is CRLF on Windows, so the block we write uses CRLF. The
                // equality check below therefore only matches a table that was written with the
                // same line endings.
                var blockText = "[mcp_servers.tortefen]" + Environment.NewLine
                              + "command = \"node\"" + Environment.NewLine
                              + "args = [\"" + tomlEscapedPath + "\"]";

                var existing = File.Exists(filePath) ? File.ReadAllText(filePath) : string.Empty;

                const string header = "[mcp_servers.tortefen]";
                string newText;
                // This is an ordinal IndexOf, so only the first occurrence is considered. A later
                // duplicate header, if a user added one, is never inspected.
                var headerIdx = existing.IndexOf(header, StringComparison.Ordinal);
                if (headerIdx >= 0)
                {
                    // Match-context check: must start at line boundary.
                    if (headerIdx > 0 && existing[headerIdx - 1] != '\n')
                    {
                        // A header that does not start a line is treated as foreign text, for
                        // example inside a quoted string or after other content. The whole write
                        // is skipped rather than appending a second table, because a duplicate
                        // table header would make the TOML file invalid.
                        Debug.WriteLine($"[McpServerProvisioner] Codex .codex/config.toml: header not at line start, skipping");
                        return;
                    }

                    // Walk forward to the next table header (a line starting with '[').
                    var bodyEnd = existing.Length;
                    var walk = headerIdx + header.Length;
                    while (walk < existing.Length)
                    {
                        // No newline after walk means we are on the last line, so bodyEnd keeps
                        // its default of existing.Length and our table runs to EOF.
                        int nl = existing.IndexOf('\n', walk);
                        if (nl < 0) break;
                        var next = nl + 1;
                        // A table boundary is only a '[' in column 0 of the next line. An indented
                        // "[" or an array continuation line such as "  ]" stays inside our body.
                        // Any comment lines that follow our table, up to the next header, are
                        // treated as part of our body and are replaced.
                        if (next < existing.Length && existing[next] == '[')
                        {
                            bodyEnd = next; // next sibling table found
                            break;
                        }
                        walk = next;
                    }

                    // The compared span starts at the header itself, not after it, so it lines up
                    // with blockText, which also begins with the header. It runs up to the next
                    // line that starts with '[' or to the end of the file. Only trailing CR/LF is
                    // trimmed, so any other whitespace or comment difference inside our table
                    // counts as a change and triggers a rewrite.
                    var existingBody = existing.Substring(headerIdx, bodyEnd - headerIdx).TrimEnd('\r', '\n');
                    var desiredBody = blockText.TrimEnd('\r', '\n');
                    if (string.Equals(existingBody, desiredBody, StringComparison.Ordinal))
                    {
                        Debug.WriteLine($"[McpServerProvisioner] Codex .codex/config.toml: unchanged, skipping write");
                        return;
                    }

                    // Replace just our body; preserve everything before + after.
                    var prefix = existing.Substring(0, headerIdx);
                    var suffix = existing.Substring(bodyEnd);
                    // desiredBody had its trailing newlines trimmed, so exactly one
                    // Environment.NewLine is put back before suffix. suffix begins with the next
                    // '[' header when there is one, so the sibling table lands on its own line.
                    // Blank lines between tables that sat inside the old body are not kept.
                    newText = prefix + desiredBody + Environment.NewLine + suffix;
                }
                else
                {
                    // Append: preserve everything, then add blank line + block.
                    string tail = existing.Length == 0 ? string.Empty :
                                  existing.EndsWith('\n') ? Environment.NewLine :
                                                            Environment.NewLine + Environment.NewLine;
                    newText = existing + tail + blockText + Environment.NewLine;
                }

                // This compares the composed text against what was read at the start of this call.
                // A file that does not exist yet always falls through to the write, even when
                // newText is empty.
                if (File.Exists(filePath) && string.Equals(existing, newText, StringComparison.Ordinal))
                {
                    Debug.WriteLine($"[McpServerProvisioner] Codex .codex/config.toml: composed bytes match disk, skipping write");
                    return;
                }

                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(filePath, newText);
                Debug.WriteLine($"[McpServerProvisioner] Codex .codex/config.toml: wrote {filePath}");
            }
            catch (Exception ex)
            {
                // The outer catch covers read, compose and write, so any IO or path failure is
                // only logged and provisioning continues with the next step.
                Debug.WriteLine($"[McpServerProvisioner] {DebugNameForCodex} write failed at {filePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Path is on a Windows network/UNC or cloud-sync drive. UNC paths are
        /// recognized by the `\\` prefix; OneDrive/Dropbox/Google Drive/iCloud/Box
        /// are matched as case-insensitive fragments of the path.
        /// </summary>
        private static bool IsNetworkOrCloudPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // A leading \\ catches UNC shares and also the \\?\ and \\.\ device path forms.
            if (path.StartsWith(@"\\", StringComparison.Ordinal)) return true;
            // Separators are normalized before matching, so a fragment like \onedrive matches both
            // "C:/Users/x/OneDrive/..." and backslash paths. A fragment must start a path segment,
            // but it may be the prefix of a longer folder name.
            var p = path.Replace('/', '\\').ToLowerInvariant();
            return p.Contains(@"\onedrive", StringComparison.Ordinal)
                || p.Contains(@"\dropbox", StringComparison.Ordinal)
                || p.Contains(@"\google drive", StringComparison.Ordinal)
                || p.Contains(@"\googledrive", StringComparison.Ordinal)
                || p.Contains(@"\gdrive", StringComparison.Ordinal)
                || p.Contains(@"\icloud", StringComparison.Ordinal)
                || p.Contains(@"\box sync", StringComparison.Ordinal);
        }

        /// <summary>
        /// Forward an <see cref="McpStatus"/> to the optional reporter. Wraps
        /// the callback in a try/catch because the reporter is supplied by
        /// the caller — we don't want a stray exception in its handler to
        /// break the provisioner flow.
        /// </summary>
        private static void Report(Action<McpStatus>? reporter, McpStatusKind kind, string message, string? detail = null, string? acknowledgmentKey = null)
        {
            if (reporter is null) return;
            try
            {
                // Reporter exceptions are swallowed so that a failing UI handler cannot abort
                // provisioning partway, for example between config writes and the npm install.
                reporter(new McpStatus(kind, message, detail, acknowledgmentKey));
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[McpServerProvisioner] reporter callback threw: {ex.Message}");
            }
        }

        // Debug-name constant for the Codex writer used in the outer catch path.
        private const string DebugNameForCodex = "Codex .codex/config.toml";
    }
}
