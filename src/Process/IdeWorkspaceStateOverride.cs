using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorteFen.Process;

/// <summary>
/// Pre-writes per-app workspace state files BEFORE the launched app reads
/// them, so the app's startup logic sees "your workspace is <X>" and
/// skips the interactive workspace-picker prompt.
///
/// <para><b>Why this exists:</b> Headless launches lose the user's
/// clicked-folder context — the app starts in an "unknown workspace"
/// state and shows a prompt asking which folder to work in. With a
/// pre-populated state file, the app trusts our pre-decision and skips
/// the prompt.</para>
///
/// <para><b>Safety:</b> This writes only to the app's own state files.
/// If the state file is already populated with the same workspace, no
/// write happens. Failures log to Debug and return silently — the
/// downstream launch still proceeds; worst case the app shows its
/// normal picker.</para>
///
/// <para><b>What we write per app:</b></para>
/// <list type="number">
///   <item><description><b>Codex</b> (<c>.codex-global-state.json</c>):
///   Sets <c>active-workspace-roots</c> to <c>[workspacePath]</c>, so the
///   array is non-empty at startup and no workspace picker is needed.
///   Also adds the path to <c>electron-saved-workspace-roots</c> so the
///   "recently used" list contains our spawned workspace.</description></item>
///   <item><description><b>Claude Desktop</b> (<c>claude_desktop_config.json</c>):
///   Adds <c>workspacePath</c> to <c>preferences.localAgentModeTrustedFolders</c>.
///   Claude shows a one-time "Trust this folder?" dialog per workspace;
///   trusting silences it.</description></item>
/// </list>
///
/// <para><b>Both files are idempotent</b>: the read-modify-write
/// sequence checks "is workspacePath already configured as we'd
/// want?" BEFORE writing, and returns early if so. No-op cost is
/// just one JSON parse.</para>
///
/// <para>If a state file's schema changes, a malformed or non-object
/// root makes this a no-op and the app falls back to its default
/// behavior.</para>
/// </summary>
public static class IdeWorkspaceStateOverride
{
    /// <summary>
    /// Prefix match on the package family name, so any publisher-hash suffix after the underscore
    /// still routes here. Matching ignores case in TryOverride.
    /// </summary>
    private const string CodexAumidPrefix  = "OpenAI.Codex_";
    private const string ClaudeAumidPrefix = "Claude_";

    private static readonly JsonSerializerOptions IndentedJsonOptions = new(JsonSerializerOptions.Default)
    {
        // Pretty-printed JSON keeps the file human-readable for debugging.
        WriteIndented = true,
    };

    /// <summary>
    /// Top-level dispatcher. Routes to the per-app override by
    /// AUMID prefix. Unknown AUMIDs no-op silently.
    /// </summary>
    public static void TryOverride(string? appUserModelId, string? workspacePath)
    {
        // Both inputs must be non-blank. A missing AUMID or folder leaves every state file
        // untouched.
        if (string.IsNullOrWhiteSpace(appUserModelId))
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(workspacePath))
        {
            return;
        }

        try
        {
            // Codex is tested first. An AUMID matching neither prefix falls through with no write.
            if (appUserModelId.StartsWith(CodexAumidPrefix, StringComparison.OrdinalIgnoreCase))
            {
                OverrideCodexActiveWorkspace(workspacePath);
            }
            else if (appUserModelId.StartsWith(ClaudeAumidPrefix, StringComparison.OrdinalIgnoreCase))
            {
                EnsureClaudeWorkspaceTrusted(workspacePath);
            }
        }
        catch (Exception ex)
        {
            // Belt-and-suspenders: the per-app overrides catch their own
            // errors; this layer keeps any remaining failure from
            // reaching the caller.
            Debug.WriteLine($"[IdeWorkspaceStateOverride] outer error for AUMID={appUserModelId}: {ex.Message}");
        }
    }

    // ========================================================================
    // Codex — electron-persisted global state file
    // ========================================================================

    private static void OverrideCodexActiveWorkspace(string workspacePath)
    {
        try
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(userProfile))
            {
                Debug.WriteLine("[IdeWorkspaceStateOverride] Codex: %USERPROFILE% empty, skipping");
                return;
            }

            // Codex keeps its state under the user profile, not AppData. The path is fixed and not
            // configurable here.
            string statePath = Path.Combine(userProfile, ".codex", ".codex-global-state.json");
            // A missing Codex file is created here. Claude's missing config is not, which is why
            // the two apps behave differently on a first run.
            if (!File.Exists(statePath))
            {
                // No prior Codex state means this is a fresh install /
                // first launch. We create a minimal state file holding
                // just the workspace-root entries so the very first
                // workspace the user sees is their clicked folder.
                try
                {
                    var dir = Path.GetDirectoryName(statePath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        // CreateDirectory is a no-op when the folder exists. It is needed on a
                        // first run, when the .codex folder may not be there yet.
                        Directory.CreateDirectory(dir);
                    }
                    var fresh = new JsonObject
                    {
                        ["active-workspace-roots"]      = new JsonArray(workspacePath),
                        ["electron-saved-workspace-roots"] = new JsonArray(workspacePath),
                    };
                    File.WriteAllText(statePath, fresh.ToJsonString(IndentedJsonOptions));
                    Debug.WriteLine($"[IdeWorkspaceStateOverride] Codex: created fresh state file with active={workspacePath}");
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[IdeWorkspaceStateOverride] Codex: fresh state write failed: {ex.Message}");
                }
                return;
            }

            // The raw text is kept unchanged so the backup holds the exact prior bytes, not a
            // re-serialized copy.
            string raw = File.ReadAllText(statePath);
            JsonNode? root;
            try
            {
                root = JsonNode.Parse(raw);
            }
            catch (JsonException ex)
            {
                // Malformed state file — don't risk corrupting it
                // further AND don't risk overwriting valid-but-broken
                // user state. Log and bail.
                Debug.WriteLine($"[IdeWorkspaceStateOverride] Codex: parse error - {ex.Message}, skipping (preserve user state)");
                return;
            }

            // A valid JSON array or scalar root is left alone, because there is nowhere to attach
            // the properties.
            if (root is not JsonObject obj)
            {
                Debug.WriteLine("[IdeWorkspaceStateOverride] Codex: state root is not a JSON object, skipping");
                return;
            }

            // Idempotency check: if active-workspace-roots is already
            // exactly [workspacePath], no write needed.
            if (obj.TryGetPropertyValue("active-workspace-roots", out JsonNode? existing))
            {
                // The no-op needs exactly one entry that equals the path, ignoring case. For
                // example, ["C:\\a","C:\\b"] with path C:\\a still gets rewritten to ["C:\\a"].
                // GetValue<string> throws on a non-string entry, and the outer catch then turns
                // that into a logged failure with no write.
                if (existing is JsonArray arr &&
                    arr.Count == 1 &&
                    string.Equals(arr[0]?.GetValue<string>(), workspacePath, StringComparison.OrdinalIgnoreCase))
                {
                    Debug.WriteLine($"[IdeWorkspaceStateOverride] Codex: active-workspace already {workspacePath}, no-op");
                    return;
                }
            }

            // Override active-workspace-roots to our single chosen path.
            // Pinning a single-element list ensures our path is
            // unambiguously the selected one, even if the user had
            // multiple roots configured.
            obj["active-workspace-roots"] = new JsonArray(workspacePath);

            // Also add to electron-saved-workspace-roots — Codex's
            // "recently used" list — so the picker lists our path
            // if the user brings it up later.
            if (obj.TryGetPropertyValue("electron-saved-workspace-roots", out JsonNode? saved) &&
                saved is JsonArray savedArr)
            {
                // The duplicate check ignores case to match Windows path semantics. The same
                // folder with different casing is therefore not appended twice.
                bool alreadyPresent = false;
                foreach (var entry in savedArr)
                {
                    if (string.Equals(entry?.GetValue<string>(), workspacePath, StringComparison.OrdinalIgnoreCase))
                    {
                        alreadyPresent = true;
                        break;
                    }
                }
                if (!alreadyPresent)
                {
                    savedArr.Add(workspacePath);
                }
            }
            else if (saved == null)
            {
                obj["electron-saved-workspace-roots"] = new JsonArray(workspacePath);
            }

            // Backup then write: a single .tortefen-bak file keeps the
            // prior contents as a small safety net.
            string backupPath = statePath + ".tortefen-bak";
            // The backup is written before the state file. Each run overwrites it, so it only
            // holds the contents from just before the latest change.
            try
            {
                File.WriteAllText(backupPath, raw);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[IdeWorkspaceStateOverride] Codex: backup write failed: {ex.Message}");
                // Continue — backup failure doesn't stop the override.
                // The user's state file is still intact (we didn't
                // write to it yet).
            }

            // This is not atomic. A crash mid-write can truncate the file, and the backup is what
            // would let it be recovered.
            File.WriteAllText(statePath, obj.ToJsonString(IndentedJsonOptions));
            Debug.WriteLine($"[IdeWorkspaceStateOverride] Codex: active-workspace-roots = [{workspacePath}] (was {DescribeOldActive(existing)})");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[IdeWorkspaceStateOverride] Codex: override failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// This is only used for the log line. It must never throw, so any failure turns into a
    /// placeholder string.
    /// </summary>
    private static string DescribeOldActive(JsonNode? existing)
    {
        try
        {
            if (existing is JsonArray arr)
            {
                if (arr.Count == 0)
                {
                    return "[]";
                }
                var items = new List<string>(arr.Count);
                foreach (var n in arr)
                {
                    // GetValue<string> throws on a non-string element such as a number. The catch
                    // below turns that into "<unreadable>".
                    items.Add(n?.GetValue<string>() ?? "null");
                }
                return "[" + string.Join(", ", items) + "]";
            }
            return existing?.ToJsonString() ?? "null";
        }
        catch
        {
            return "<unreadable>";
        }
    }

    // ========================================================================
    // Claude Desktop - config file trusted-folders list
    // ========================================================================

    private static void EnsureClaudeWorkspaceTrusted(string workspacePath)
    {
        try
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // An empty AppData path means no Claude config location can be built.
            if (string.IsNullOrEmpty(appData))
            {
                Debug.WriteLine("[IdeWorkspaceStateOverride] Claude: %APPDATA% empty, skipping");
                return;
            }

            string configPath = Path.Combine(appData, "Claude", "claude_desktop_config.json");
            if (!File.Exists(configPath))
            {
                // Claude's first run hasn't created the file yet; leave
                // its creation to Claude.
                Debug.WriteLine($"[IdeWorkspaceStateOverride] Claude: config file missing at {configPath}, skipping");
                return;
            }

            string raw = File.ReadAllText(configPath);
            JsonNode? root;
            try
            {
                root = JsonNode.Parse(raw);
            }
            catch (JsonException ex)
            {
                Debug.WriteLine($"[IdeWorkspaceStateOverride] Claude: parse error - {ex.Message}, skipping (preserve user state)");
                return;
            }

            if (root is not JsonObject obj)
            {
                Debug.WriteLine("[IdeWorkspaceStateOverride] Claude: config root is not a JSON object, skipping");
                return;
            }

            // Get-or-create preferences object.
            JsonObject preferences;
            // A "preferences" value that is present but not an object is replaced by an empty
            // object. Its earlier value survives only in the backup.
            if (obj.TryGetPropertyValue("preferences", out JsonNode? prefsNode) && prefsNode is JsonObject po)
            {
                preferences = po;
            }
            else
            {
                preferences = new JsonObject();
                obj["preferences"] = preferences;
            }

            // Same get-or-create for trusted folders array.
            JsonArray trusted;
            // The same rule applies here. A non-array trusted-folders value is replaced by a new
            // array.
            if (preferences.TryGetPropertyValue("localAgentModeTrustedFolders", out JsonNode? trustNode) &&
                trustNode is JsonArray ta)
            {
                trusted = ta;
            }
            else
            {
                trusted = new JsonArray();
                preferences["localAgentModeTrustedFolders"] = trusted;
            }

            // Idempotent check: if already trusted, no-op.
            foreach (var entry in trusted)
            {
                // The comparison ignores case. A non-string entry throws, and the outer catch then
                // skips the write.
                if (string.Equals(entry?.GetValue<string>(), workspacePath, StringComparison.OrdinalIgnoreCase))
                {
                    Debug.WriteLine($"[IdeWorkspaceStateOverride] Claude: {workspacePath} already trusted, no-op");
                    return;
                }
            }

            // Append the new entry.
            trusted.Add(workspacePath);

            // Backup then write (same pattern as Codex).
            string backupPath = configPath + ".tortefen-bak";
            try
            {
                // The backup holds the file from before both the preferences and trusted-folder
                // changes.
                File.WriteAllText(backupPath, raw);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[IdeWorkspaceStateOverride] Claude: backup write failed: {ex.Message}");
            }

            File.WriteAllText(configPath, obj.ToJsonString(IndentedJsonOptions));
            Debug.WriteLine($"[IdeWorkspaceStateOverride] Claude: trusted folders += {workspacePath}");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[IdeWorkspaceStateOverride] Claude: trust update failed: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
