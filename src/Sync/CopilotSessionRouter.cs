using System;
using System.IO;
using System.Text.Json;

namespace TorteFen.Sync;

/// <summary>
/// The session that the Copilot proxy currently routes to an external agent CLI, read from the
/// proxy's state file ~/.tortefen/copilot-proxy-session.json:
/// <c>{ "workspacePath": "...", "providerType": "claude-code", "externalSessionId": "..." }</c>.
/// No file, an unreadable one, or one for another workspace means no proxied session.
/// </summary>
public static class CopilotSessionRouter
{
    /// <summary>ProviderType is the agent CLI the proxy runs ("claude-code", "codex", ...);
    /// ExternalSessionId is that CLI's own session id, the name of its JSONL file.</summary>
    public sealed record ActiveSession(string ProviderType, string ExternalSessionId);

    private static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tortefen", "copilot-proxy-session.json");

    public static ActiveSession? GetActiveSession(string workspacePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(workspacePath) || !File.Exists(StatePath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(StatePath));
            var root = doc.RootElement;
            string? Read(string name) => root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

            var ws = Read("workspacePath");
            if (string.IsNullOrEmpty(ws) || !WorkspacePathMatcher.Equivalent(ws, workspacePath)) return null;
            return new ActiveSession(Read("providerType") ?? string.Empty, Read("externalSessionId") ?? string.Empty);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("[CopilotSessionRouter] State read failed: " + ex.Message);
            return null;
        }
    }
}
