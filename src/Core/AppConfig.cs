using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorteFen.Core;

/// <summary>
/// User settings stored as JSON at ~/.tortefen/config.json. The methods that change lists or
/// dictionaries, and Save, run under _lock.
/// </summary>
public sealed class AppConfig
{
    private const int MaxRecentWorkspaces = 10;
    private readonly object _lock = new();

    private static readonly string ConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tortefen");
    private static readonly string ConfigPath = Path.Combine(ConfigDir, "config.json");

    [JsonPropertyName("recentWorkspaces")]
    public List<string> RecentWorkspaces { get; set; } = new();

    [JsonPropertyName("lastWorkspacePath")]
    public string? LastWorkspacePath { get; set; }

    [JsonPropertyName("minimizeToTray")]
    public bool MinimizeToTray { get; set; } = false;

    // Valid range bounds for the replay panel width. The setter clamps so a
    // corrupt or hand-edited value in config.json can't break the layout.
    public const int MinReplayPanelWidth = 160;
    public const int MaxReplayPanelWidth = 480;
    public const int DefaultReplayPanelWidth = 240;

    private int _replayPanelWidth = DefaultReplayPanelWidth;

    [JsonPropertyName("replayPanelWidth")]
    public int ReplayPanelWidth
    {
        get => _replayPanelWidth;
        // Clamping also applies during deserialization, because System.Text.Json assigns through
        // this setter. For example, 1000 becomes 480.
        set => _replayPanelWidth = Math.Clamp(value, MinReplayPanelWidth, MaxReplayPanelWidth);
    }

    [JsonPropertyName("isReplayPanelOpen")]
    public bool IsReplayPanelOpen { get; set; } = true;

    /// <summary>
    /// Soft cap on replay storage.
    /// </summary>
    [JsonPropertyName("replayStorageCapMb")]
    public int ReplayStorageCapMb { get; set; } = 500;

    /// <summary>
    /// Per-file size ceiling for snapshot capture.
    /// </summary>
    [JsonPropertyName("snapshotMaxFileSizeMb")]
    public int SnapshotMaxFileSizeMb { get; set; } = 10;

    /// <summary>
    /// Whether snapshot capture honors .gitignore.
    /// </summary>
    [JsonPropertyName("snapshotRespectGitignore")]
    public bool SnapshotRespectGitignore { get; set; } = true;

    [JsonPropertyName("snapshotIncludeBinaries")]
    public bool SnapshotIncludeBinaries { get; set; }

    [JsonPropertyName("autoSnapshotEnabled")]
    public bool AutoSnapshotEnabled { get; set; } = true;

    [JsonPropertyName("autoSnapshotIntervalMinutes")]
    public int AutoSnapshotIntervalMinutes { get; set; } = 30;

    [JsonPropertyName("autoSnapshotRetentionDays")]
    public int AutoSnapshotRetentionDays { get; set; } = 30;

    [JsonPropertyName("autoSnapshotKeepAll")]
    public bool AutoSnapshotKeepAll { get; set; }

    [JsonPropertyName("replayTurnSnapshotEnabled")]
    public bool ReplayTurnSnapshotEnabled { get; set; } = true;

    /// <summary>
    /// 0 disables cleanup entirely.
    /// </summary>
    [JsonPropertyName("backupRetentionDays")]
    public int BackupRetentionDays { get; set; } = 30;

    /// <summary>
    /// The agent CLI's own message-volume cap — a chunk count, not a turn count.
    /// </summary>
    [JsonPropertyName("syncMessagesReadLimit")]
    public int SyncMessagesReadLimit { get; set; } = 30;

    /// <summary>
    /// How many recent turn files capture keeps verbatim.
    /// </summary>
    [JsonPropertyName("syncRecentTurnsCap")]
    public int SyncRecentTurnsCap { get; set; } = 5;

    /// <summary>
    /// How many latest blocks are kept as a retained tail when the
    /// conversation is collapsed into a summary.
    /// </summary>
    [JsonPropertyName("syncContinuityRetainedBlocks")]
    public int SyncContinuityRetainedBlocks { get; set; } = 15;

    /// <summary>
    /// Keys the user has already acknowledged in the MCP server advisory
    /// (compared case-insensitively).
    /// </summary>
    [JsonPropertyName("mcpAcknowledgments")]
    public List<string> McpAcknowledgmentsList { get; set; } = new();

    /// <summary>
    /// A lazily built case-insensitive view of the list. It is not reset when
    /// McpAcknowledgmentsList is replaced, so it has to be built after loading.
    /// </summary>
    [JsonIgnore]
    private HashSet<string>? _mcpAckSet;

    public bool HasMcpAcknowledgment(string key)
    {
        // Null and empty keys never count as acknowledged, and whitespace-only keys are never
        // stored.
        if (string.IsNullOrEmpty(key)) return false;
        lock (_lock)
        {
            EnsureMcpAckSetLocked();
            return _mcpAckSet!.Contains(key);
        }
    }

    public void AddMcpAcknowledgment(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        lock (_lock)
        {
            EnsureMcpAckSetLocked();
            // The list gets the key only when the set is new to it, so duplicates that differ in
            // case never reach the saved JSON.
            if (_mcpAckSet!.Add(key))
            {
                McpAcknowledgmentsList.Add(key);
                System.Diagnostics.Debug.WriteLine($"[AppConfig] MCP advisory acknowledged: {key}");
            }
        }
    }

    private void EnsureMcpAckSetLocked()
    {
        if (_mcpAckSet != null) return;
        _mcpAckSet = new HashSet<string>(McpAcknowledgmentsList, StringComparer.OrdinalIgnoreCase);
    }

    [JsonPropertyName("customToolPaths")]
    public Dictionary<string, string> CustomToolPaths { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("theme")]
    public string Theme { get; set; } = "dark";

    public static AppConfig Load()
    {
        try
        {
            Directory.CreateDirectory(ConfigDir);
            if (!File.Exists(ConfigPath))
            {
                Debug.WriteLine($"[AppConfig] No file at {ConfigPath}, starting fresh (dir ensured at {ConfigDir})");
                return new AppConfig();
            }
            var json = File.ReadAllText(ConfigPath);
            var cfg = JsonSerializer.Deserialize<AppConfig>(json);
            if (cfg is null)
            {
                Debug.WriteLine("[AppConfig] Deserialize returned null, starting fresh");
                return new AppConfig();
            }
            // Deserialization builds a dictionary with the default case-sensitive comparer.
            // Rebuilding it restores case-insensitive tool names; of keys that differ only in case,
            // the later one is kept.
            cfg.CustomToolPaths = new Dictionary<string, string>(
                cfg.CustomToolPaths.GroupBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()),
                StringComparer.OrdinalIgnoreCase);
            // Silent validation, not user-facing warnings — a corrupt or
            // hand-edited config.json shouldn't be able to break UI feature behavior.
            cfg.SyncMessagesReadLimit = Math.Clamp(cfg.SyncMessagesReadLimit, 10, 500);
            cfg.SyncRecentTurnsCap = Math.Clamp(cfg.SyncRecentTurnsCap, 1, 50);
            cfg.SyncContinuityRetainedBlocks = Math.Clamp(cfg.SyncContinuityRetainedBlocks, 5, 100);
            cfg.BackupRetentionDays = Math.Clamp(cfg.BackupRetentionDays, 0, 365);
            Debug.WriteLine($"[AppConfig] Loaded from {ConfigPath} (last={cfg.LastWorkspacePath}, " +
                $"recent={cfg.RecentWorkspaces.Count}, custom={cfg.CustomToolPaths.Count})");
            return cfg;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[AppConfig] Load failed: {ex.Message} — starting fresh");
            return new AppConfig();
        }
    }

    public void Save()
    {
        // The lock keeps the list and dictionary mutators from changing collections while they are
        // serialized. Write failures are only logged.
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(ConfigDir);
                var opts = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(this, opts);
                File.WriteAllText(ConfigPath, json);
                Debug.WriteLine($"[AppConfig] Saved to {ConfigPath}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[AppConfig] Save failed: {ex.Message}");
            }
        }
    }

    public void AddRecentWorkspace(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        // Normalize so "repo/" and "repo\" don't both end up listed.
        var normalized = NormalizeWorkspacePath(path);
        if (string.IsNullOrWhiteSpace(normalized))
            return;

        lock (_lock)
        {
            LastWorkspacePath = normalized;
            RecentWorkspaces.RemoveAll(p => string.Equals(p, normalized, StringComparison.OrdinalIgnoreCase));
            RecentWorkspaces.Insert(0, normalized);
            // Keeps the 10 most recent entries, newest at index 0. Inserting an 11th entry drops
            // the oldest.
            if (RecentWorkspaces.Count > MaxRecentWorkspaces)
                RecentWorkspaces.RemoveRange(MaxRecentWorkspaces, RecentWorkspaces.Count - MaxRecentWorkspaces);
        }
    }

    public static string NormalizeWorkspacePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return path;
        try
        {
            // Relative paths resolve against the current directory. On a bad path the input is
            // returned as is instead of throwing.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// The path is compared as given, without normalization, so callers should pass the stored
    /// form.
    /// </summary>
    public void RemoveRecentWorkspace(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        lock (_lock)
        {
            var removed = RecentWorkspaces.RemoveAll(p =>
                string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            if (string.Equals(LastWorkspacePath, path, StringComparison.OrdinalIgnoreCase))
                LastWorkspacePath = null;
            if (removed > 0)
                Debug.WriteLine($"[AppConfig] Removed recent workspace: {path}");
        }
    }

    public void AddCustomTool(string name, string exePath)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(exePath))
            return;
        lock (_lock)
        {
            CustomToolPaths[name] = exePath;
            Debug.WriteLine($"[AppConfig] Added custom tool: {name} -> {exePath}");
        }
    }

    public void RemoveCustomTool(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return;
        lock (_lock)
        {
            if (CustomToolPaths.Remove(name))
                Debug.WriteLine($"[AppConfig] Removed custom tool: {name}");
        }
    }
}
