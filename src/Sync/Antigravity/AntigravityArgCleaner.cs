using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorteFen.Sync.Antigravity;

/// <summary>
/// Cleans a tool call's JSON arguments before they go into a handoff: a file body written without
/// ArtifactMetadata is stripped (the file itself is on disk), and in aggressive mode an artifact's
/// body is cut to its head and tail.
/// </summary>
internal static class AntigravityArgCleaner
{
    public const int RunHeadCharsDefault = 1500;
    public const int RunTailCharsDefault = 1500;

    private const string CodeContentKey = "CodeContent";
    private const int ShortTargetMaxChars = 60;

    /// <summary>Keys tried in order for the card header's target.</summary>
    private static readonly string[] TargetKeys =
        { "TargetFile", "AbsolutePath", "File", "Path", "DirectoryPath", "SearchPath", "CommandLine", "Command", "Query" };

    public readonly record struct CleanResult(JsonObject Args, bool StrippedCodeContent, bool ShortenedCodeContent);

    public static CleanResult Clean(string? argsJson, bool aggressive)
    {
        JsonObject args;
        try
        {
            args = string.IsNullOrWhiteSpace(argsJson) ? new JsonObject() : JsonNode.Parse(argsJson) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            args = new JsonObject();
        }

        if (args[CodeContentKey] is not JsonValue v || !v.TryGetValue<string>(out var code))
            return new CleanResult(args, false, false);

        if (!args.ContainsKey("ArtifactMetadata"))
        {
            args.Remove(CodeContentKey);
            return new CleanResult(args, true, false);
        }
        if (aggressive && code.Length > RunHeadCharsDefault + RunTailCharsDefault)
        {
            args[CodeContentKey] = TruncateMiddle(code, RunHeadCharsDefault, RunTailCharsDefault);
            return new CleanResult(args, false, true);
        }
        return new CleanResult(args, false, false);
    }

    /// <summary>The file or directory name, or the start of the command or query, or empty.</summary>
    public static string ShortTarget(JsonObject args)
    {
        foreach (var key in TargetKeys)
        {
            if (args[key] is not JsonValue v || !v.TryGetValue<string>(out var s) || string.IsNullOrWhiteSpace(s)) continue;
            if (key.Contains("File") || key.Contains("Path"))
            {
                var name = Path.GetFileName(s.Trim().TrimEnd('\\', '/'));
                return string.IsNullOrEmpty(name) ? s.Trim() : name;
            }
            var flat = s.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return flat.Length > ShortTargetMaxChars ? flat[..ShortTargetMaxChars] + "…" : flat;
        }
        return string.Empty;
    }

    /// <summary>Keeps the first <paramref name="head"/> and last <paramref name="tail"/> chars.</summary>
    public static string TruncateMiddle(string text, int head, int tail)
    {
        if (text.Length <= head + tail) return text;
        var omitted = text.Length - head - tail;
        return text[..head] + $"\n... ({omitted} chars truncated) ...\n" + text[^tail..];
    }
}
