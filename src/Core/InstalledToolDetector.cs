using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TorteFen.Replay.UI;

namespace TorteFen.Core;

/// <summary>
/// Lists the tools the Welcome screen and the tab bar offer: the built-in IDEs under
/// RulesGenerator's names, installed or not, then AppConfig's custom tools. Classic IDEs are
/// found by their usual install folders; the MSIX apps (Codex, Claude) by their package through
/// PowerShell, which also gives their AppUserModelID. The list is cached until InvalidateCache or
/// a user-initiated call.
/// </summary>
public static class InstalledToolDetector
{
    private sealed record BuiltIn(string Name, string? MsixPackage, params string[] Candidates);

    private static readonly string LocalPrograms = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
    private static readonly string ProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    private static readonly BuiltIn[] BuiltIns =
    {
        new("Cursor", null,
            Path.Combine(LocalPrograms, "cursor", "Cursor.exe")),
        new("VS Code (Copilot)", null,
            Path.Combine(LocalPrograms, "Microsoft VS Code", "Code.exe"),
            Path.Combine(ProgramFiles, "Microsoft VS Code", "Code.exe")),
        new("Windsurf", null,
            Path.Combine(LocalPrograms, "Windsurf", "Windsurf.exe")),
        new("Antigravity", null,
            Path.Combine(LocalPrograms, "Antigravity", "Antigravity IDE.exe"),
            Path.Combine(LocalPrograms, "Antigravity", "Antigravity.exe")),
        new("Codex", "OpenAI.Codex"),
        new("Claude Code", "Claude"),
    };

    private static readonly object Lock = new();
    private static List<DetectedTool>? _cache;

    public static List<DetectedTool> DetectTools(AppConfig config, bool userInitiated)
    {
        lock (Lock)
        {
            if (_cache == null || userInitiated)
            {
                _cache = Detect(config);
                Debug.WriteLine($"[InstalledToolDetector] Detected {_cache.Count(t => t.IsInstalled)}/{_cache.Count} installed " +
                                $"(userInitiated={userInitiated})");
            }
            // A new list over the cached tools, so callers can't change the cache but icons set on
            // a tool stay with it.
            return new List<DetectedTool>(_cache);
        }
    }

    public static void InvalidateCache()
    {
        lock (Lock) _cache = null;
    }

    private static List<DetectedTool> Detect(AppConfig config)
    {
        var msix = ProbeAumid(BuiltIns.Where(b => b.MsixPackage != null).Select(b => b.MsixPackage!));
        var tools = new List<DetectedTool>();
        foreach (var b in BuiltIns)
        {
            string? exe = null;
            string? aumid = null;
            if (b.MsixPackage != null)
            {
                if (msix.TryGetValue(b.MsixPackage, out var found)) (aumid, exe) = found;
            }
            else
            {
                exe = b.Candidates.FirstOrDefault(File.Exists);
            }
            tools.Add(new DetectedTool
            {
                Name = b.Name,
                ExePath = exe,
                AppUserModelId = aumid,
                AccentColor = IdeAccentPalette.Resolve(b.Name),
                IsInstalled = exe != null,
            });
        }

        foreach (var (name, exe) in config.CustomToolPaths)
        {
            tools.Add(new DetectedTool
            {
                Name = name,
                ExePath = exe,
                AccentColor = IdeAccentPalette.Resolve(name),
                IsInstalled = File.Exists(exe),
                IsCustom = true,
            });
        }
        return tools;
    }

    /// <summary>
    /// Asks PowerShell, in one run, for the installed MSIX packages of the given names and returns,
    /// per package name, its AppUserModelID ("PackageFamilyName!AppId") and the executable its
    /// manifest names. Empty where none is installed or there is no Windows PowerShell.
    /// </summary>
    private static Dictionary<string, (string Aumid, string ExePath)> ProbeAumid(IEnumerable<string> packageNames)
    {
        var found = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        if (!OperatingSystem.IsWindows()) return found;
        try
        {
            var names = string.Join(",", packageNames.Select(n => "'" + n + "'"));
            var script =
                $"foreach ($n in @({names})) {{ $p = Get-AppxPackage -Name $n | Select-Object -First 1; " +
                "if ($p) { $a = (Get-AppxPackageManifest $p).Package.Applications.Application | Select-Object -First 1; " +
                "$n + '|' + $p.PackageFamilyName + '!' + $a.Id + '|' + (Join-Path $p.InstallLocation $a.Executable) } }";
            var psi = new ProcessStartInfo("powershell.exe")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-Command", script }) psi.ArgumentList.Add(arg);
            using var ps = System.Diagnostics.Process.Start(psi);
            if (ps == null) return found;
            var output = ps.StandardOutput.ReadToEnd();
            ps.WaitForExit(10_000);

            // Fields are trimmed: an AUMID with whitespace would fail at activation.
            foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = line.Split('|', StringSplitOptions.TrimEntries);
                if (f.Length != 3 || !f[1].Contains('!') || f[1].EndsWith('!') || f[2].Length == 0) continue;
                found[f[0]] = (f[1], f[2]);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[InstalledToolDetector] ProbeAumid failed: {ex.Message}");
        }
        return found;
    }
}
