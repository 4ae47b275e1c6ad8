using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorteFen.Persistence;

/// <summary>
/// The embed strategy that worked for each executable, keyed by exe file name (case-insensitive),
/// stored as JSON at ~/.tortefen/compatibility.json. Every change is saved at once.
/// </summary>
public sealed class CompatibilityDb
{
    public sealed class Entry
    {
        /// <summary>"reparent" or "position-sync".</summary>
        [JsonPropertyName("strategy")]
        public string Strategy { get; set; } = "";

        /// <summary>The app window's DPI when the strategy was recorded.</summary>
        [JsonPropertyName("dpi")]
        public uint Dpi { get; set; }
    }

    private sealed class FileData
    {
        /// <summary>Set once the per-monitor-v2 purge has run.</summary>
        [JsonPropertyName("dpiAwarenessPurged")]
        public bool DpiAwarenessPurged { get; set; }

        [JsonPropertyName("entries")]
        public Dictionary<string, Entry> Entries { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tortefen", "compatibility.json");
    private FileData _data = new();

    /// <summary>Reads the file; a missing or unreadable file starts empty.</summary>
    public void Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                Debug.WriteLine($"[CompatibilityDb] No file at {_path}, starting empty");
                return;
            }
            var data = JsonSerializer.Deserialize<FileData>(File.ReadAllText(_path)) ?? new FileData();
            data.Entries = new Dictionary<string, Entry>(data.Entries, StringComparer.OrdinalIgnoreCase);
            _data = data;
            Debug.WriteLine($"[CompatibilityDb] Loaded {_data.Entries.Count} entries from {_path}");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[CompatibilityDb] Load failed: {ex.Message} — starting empty");
            _data = new FileData();
        }
    }

    /// <summary>
    /// Runs once: drops the reparent entries cached before the process became per-monitor-v2
    /// aware, so the next embed of those apps decides again. A marker in the file keeps it from
    /// running twice.
    /// </summary>
    public void PurgeOnDpiAwarenessUpgrade()
    {
        if (_data.DpiAwarenessPurged) return;
        var stale = _data.Entries.Where(e => e.Value.Strategy == "reparent").Select(e => e.Key).ToList();
        foreach (var exeName in stale) _data.Entries.Remove(exeName);
        _data.DpiAwarenessPurged = true;
        Debug.WriteLine($"[CompatibilityDb] DPI-awareness purge dropped {stale.Count} reparent entries");
        Save();
    }

    public Entry? GetEntry(string exeName) => _data.Entries.GetValueOrDefault(exeName);

    public void SetEntry(string exeName, string strategy, uint dpi)
    {
        _data.Entries[exeName] = new Entry { Strategy = strategy, Dpi = dpi };
        Save();
    }

    public void InvalidateEntry(string exeName)
    {
        if (_data.Entries.Remove(exeName)) Save();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_data, WriteOptions));
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[CompatibilityDb] Save failed: {ex.Message}");
        }
    }
}
