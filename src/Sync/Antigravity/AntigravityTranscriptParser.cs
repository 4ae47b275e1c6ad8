/*
 * Turns one Antigravity transcript file into an AntigravityTranscript. TryParse reads every line
 * under shared access, MaterializeStep turns each JSON object line into a TrajectoryStep with
 * prefixed type, status and source, and the first non-empty user request is kept as a summary.
 * Planner steps carry tool calls whose string arguments are JSON fragments. RebuildArgumentsJson
 * re-decodes those through DecodeFragment and TolerantUnescape, so truncated fragments still
 * become readable strings. Unreadable files and bad lines are skipped rather than thrown, and a
 * file with no usable step yields null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorteFen.Sync.Antigravity;

/// <summary>
/// A parsed Antigravity transcript: the file it came from, its cascade id (the parent
/// directory name), the file's last-write time, and the accumulated trajectory.
/// </summary>
public sealed class AntigravityTranscript
{
    public string FilePath { get; init; } = string.Empty;

    public string CascadeId { get; init; } = string.Empty;

    public DateTime LastWriteUtc { get; init; }

    public Trajectory Trajectory { get; init; } = new();

    /// <summary>The first USER_INPUT step's request text — the history-list summary.</summary>
    public string FirstUserRequest { get; init; } = string.Empty;
}

/// <summary>
/// Parses Antigravity transcript JSONL into the shared <see cref="Trajectory"/>
/// representation. Each line is one cascade step.
/// </summary>
internal static class AntigravityTranscriptParser
{
    // The transcript writer truncates large tool output in place, appending a distinctive
    // marker to the truncated string.
    private static readonly Regex TruncationMarkerRegex = new(
        @"<truncated \d+ bytes>\s*$",
        RegexOptions.Compiled);

    // User input arrives inside a metadata envelope; the user's request is the run of
    // text between the sentinel tags.
    private static readonly Regex UserRequestRegex = new(
        @"<USER_REQUEST>(.*?)</USER_REQUEST>",
        RegexOptions.Compiled | RegexOptions.Singleline);

    // Fallback envelope strip for user steps without request tags.
    private static readonly Regex MetadataEnvelopeRegex = new(
        @"<(ADDITIONAL_METADATA|USER_SETTINGS_CHANGE|EPHEMERAL_MESSAGE)>.*?</\1>",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>Prefixes the shared trajectory model expects on step type, status and source.</summary>
    private const string StepTypePrefix = "CORTEX_STEP_TYPE_";
    private const string StepStatusPrefix = "CORTEX_STEP_STATUS_";
    private const string StepSourcePrefix = "CORTEX_STEP_SOURCE_";

    /// <summary>
    /// Returns null for a blank path, a read failure, or a file in which no line becomes a step.
    /// </summary>
    public static AntigravityTranscript? TryParse(string transcriptPath)
    {
        if (string.IsNullOrWhiteSpace(transcriptPath))
            return null;

        DateTime lastWriteUtc;
        string[] lines;
        try
        {
            // The timestamp is read before the lines. If the file is appended during the read, the
            // lines can include writes newer than this time.
            lastWriteUtc = File.GetLastWriteTimeUtc(transcriptPath);
            // ReadWrite and Delete sharing let the writer keep the file open, append to it or
            // delete it while it is being read here.
            using (var stream = new FileStream(transcriptPath, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                var collected = new List<string>();
                // ReadLine splits on \n, \r or \r\n and returns null at end of stream, which ends
                // the loop.
                while (reader.ReadLine() is { } line)
                    collected.Add(line);
                lines = collected.ToArray();
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[AntigravityTranscriptParser] Read failed at {transcriptPath}: {ex.Message}");
            return null;
        }

        var steps = new List<TrajectoryStep>();
        var firstUserRequest = string.Empty;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
                continue;

            JsonObject? obj;
            try
            {
                // Non-object JSON such as an array or a number is skipped. Malformed lines throw
                // JsonException and are skipped too, so one bad line does not discard the
                // transcript.
                obj = JsonNode.Parse(line) as JsonObject;
                if (obj == null)
                    continue;
            }
            catch (JsonException)
            {
                continue;
            }

            var step = MaterializeStep(obj);
            if (step == null)
                continue;

            // The comparison uses the prefixed form because MaterializeStep always adds the
            // prefix. A first USER_INPUT whose unwrapped request is empty leaves the summary open
            // for a later one.
            if (string.IsNullOrEmpty(firstUserRequest)
                && string.Equals(step.Type, "CORTEX_STEP_TYPE_USER_INPUT", StringComparison.Ordinal))
            {
                firstUserRequest = step.UserInput?.UserResponse ?? string.Empty;
            }

            steps.Add(step);
        }

        if (steps.Count == 0)
        {
            Debug.WriteLine($"[AntigravityTranscriptParser] No parseable steps in {transcriptPath}");
            return null;
        }

        // The cascade id is taken from the path once and shared by the transcript and its
        // trajectory.
        var cascadeId = ExtractCascadeId(transcriptPath);

        return new AntigravityTranscript
        {
            FilePath = transcriptPath,
            CascadeId = cascadeId,
            LastWriteUtc = lastWriteUtc,
            FirstUserRequest = firstUserRequest,
            Trajectory = new Trajectory
            {
                CascadeId = cascadeId,
                TrajectoryType = "CORTEX_TRAJECTORY_TYPE_CASCADE",
                Steps = steps,
            },
        };
    }

    /// <summary>True when the value carries the transcript writer's truncation marker.</summary>
    public static bool LooksTruncated(string? value)
    {
        // The marker must end the string, optionally followed by whitespace. "out<truncated 120
        // bytes>\n" matches, while a marker followed by more text does not.
        return !string.IsNullOrEmpty(value) && TruncationMarkerRegex.IsMatch(value);
    }

    private static TrajectoryStep? MaterializeStep(JsonObject obj)
    {
        // A line without a string "type" field returns null and is dropped like invalid JSON.
        var rawType = ReadString(obj, "type");
        if (string.IsNullOrEmpty(rawType))
            return null;

        // Status and source become null when absent or empty. Otherwise they get their prefix, so
        // "DONE" becomes "CORTEX_STEP_STATUS_DONE".
        var step = new TrajectoryStep
        {
            Type = EnsurePrefix(rawType, StepTypePrefix),
            Status = PrefixOrNull(ReadString(obj, "status"), StepStatusPrefix),
            StepIndex = ReadInt(obj, "step_index"),
            Metadata = new StepMetadata
            {
                CreatedAt = ReadString(obj, "created_at"),
                Source = PrefixOrNull(ReadString(obj, "source"), StepSourcePrefix),
            },
        };

        var content = ReadString(obj, "content") ?? string.Empty;
        // The unprefixed type is switched on; step types not listed here keep only their
        // common fields.
        switch (rawType.StartsWith(StepTypePrefix, StringComparison.Ordinal) ? rawType[StepTypePrefix.Length..] : rawType)
        {
            // The single unwrapped request fills both UserResponse and the one input item.
            case "USER_INPUT":
                var request = UnwrapUserRequest(content);
                step.UserInput = new UserInput
                {
                    UserResponse = request,
                    Items = new List<UserInputItem> { new() { Text = request } },
                };
                break;
            // A "tool_calls" value that is not an array is read as absent.
            case "PLANNER_RESPONSE":
                step.PlannerResponse = new PlannerResponse
                {
                    Response = content,
                    Thinking = ReadString(obj, "thinking"),
                    ToolCalls = MaterializeToolCalls(obj["tool_calls"] as JsonArray),
                };
                break;
            case "ERROR_MESSAGE":
                step.ErrorMessage = new ErrorMessage { Message = content };
                break;
        }

        return step;
    }

    /// <summary>
    /// Returns null, not an empty list, when the array is missing or empty, or when every entry is
    /// a non-object or lacks a name.
    /// </summary>
    private static List<ToolCall>? MaterializeToolCalls(JsonArray? rawCalls)
    {
        if (rawCalls == null || rawCalls.Count == 0)
            return null;

        var calls = new List<ToolCall>(rawCalls.Count);
        foreach (var rawCall in rawCalls)
        {
            if (rawCall is not JsonObject call)
                continue;

            var name = ReadString(call, "name");
            if (string.IsNullOrEmpty(name))
                continue;

            calls.Add(new ToolCall
            {
                Name = name,
                ArgumentsJson = RebuildArgumentsJson(call["args"] as JsonObject),
            });
        }

        return calls.Count > 0 ? calls : null;
    }

    /// <summary>
    /// Re-encodes the tool-call arguments: each string arg is a JSON fragment and is parsed
    /// as JSON. Fragments that fail a strict parse are kept as string values — a quoted
    /// fragment (possibly missing its closing quote after truncation) is unescaped first.
    /// </summary>
    private static string? RebuildArgumentsJson(JsonObject? rawArgs)
    {
        // Missing or empty args give null ArgumentsJson rather than "{}".
        if (rawArgs == null || rawArgs.Count == 0)
            return null;

        var rebuilt = new JsonObject();
        foreach (var pair in rawArgs)
        {
            // String values are decoded as fragments. Other values are deep-copied through their
            // JSON text, because a JsonNode that already has a parent cannot be attached to a
            // second object. Arguments whose value is JSON null are left out.
            if (pair.Value is JsonValue value && value.TryGetValue<string>(out var fragment) && fragment != null)
                rebuilt[pair.Key] = DecodeFragment(fragment);
            else if (pair.Value != null)
                rebuilt[pair.Key] = JsonNode.Parse(pair.Value.ToJsonString());
        }

        try
        {
            return rebuilt.ToJsonString();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[AntigravityTranscriptParser] Args reserialize failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// An empty fragment stays an empty string. Valid fragments parse to their JSON type: "42"
    /// becomes a number, "{\"a\":1}" becomes an object and "\"hi\"" becomes the string hi. A
    /// fragment of literal null parses to a null node.
    /// </summary>
    private static JsonNode DecodeFragment(string fragment)
    {
        if (fragment.Length == 0)
            return JsonValue.Create(string.Empty)!;

        try
        {
            return JsonNode.Parse(fragment)!;
        }
        catch (JsonException)
        {
            // Tolerant recovery: strip a leading quote, tolerate a missing/unclosed trailing
            // quote (the truncation-marker case), then unescape the \x sequences.
            if (fragment[0] == '"')
            {
                // For example, the unclosed fragment "abc\n" loses its leading quote, has no
                // closing quote to remove, and unescapes to abc followed by a newline. A lone
                // quote leaves an empty string.
                var trimmed = fragment[1..];
                if (trimmed.Length > 0 && trimmed[^1] == '"')
                    trimmed = trimmed[..^1];
                return JsonValue.Create(TolerantUnescape(trimmed))!;
            }

            // A fragment that is unparseable and unquoted, such as hello world, is kept verbatim
            // as a string.
            return JsonValue.Create(fragment)!;
        }
    }

    /// <summary>
    /// Decodes JSON-style escapes without failing on malformed input, and returns the input
    /// unchanged when it contains no backslash.
    /// </summary>
    internal static string TolerantUnescape(string s)
    {
        if (s.IndexOf('\\') < 0)
            return s;

        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // A backslash as the last character has nothing to escape and is kept literally.
            if (c != '\\' || i + 1 >= s.Length)
            {
                sb.Append(c);
                continue;
            }

            var next = s[i + 1];
            switch (next)
            {
                case '"': sb.Append('"'); i++; break;
                case '\\': sb.Append('\\'); i++; break;
                case '/': sb.Append('/'); i++; break;
                case 'n': sb.Append('\n'); i++; break;
                case 'r': sb.Append('\r'); i++; break;
                case 't': sb.Append('\t'); i++; break;
                case 'b': sb.Append('\b'); i++; break;
                case 'f': sb.Append('\f'); i++; break;
                case 'u' when i + 5 < s.Length
                    && ushort.TryParse(s.AsSpan(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code):
                    sb.Append((char)code);
                    i += 5;
                    break;
                // An unknown escape such as \q keeps its backslash, and the next character is
                // copied on the following iteration, so the output is \q.
                default:
                    sb.Append(c);
                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// User-input content comes wrapped in a metadata envelope
    /// (&lt;ADDITIONAL_METADATA&gt;...&lt;USER_REQUEST&gt;req&lt;/USER_REQUEST&gt;) — extract the
    /// request; without request tags, strip the known envelopes instead.
    /// </summary>
    internal static string UnwrapUserRequest(string? content)
    {
        // Null or whitespace content gives an empty string.
        if (string.IsNullOrWhiteSpace(content))
            return string.Empty;

        // The lazy match keeps each tagged block separate. For example, two blocks "a" and "b" are
        // joined as "a\n\nb", and blocks that are empty after trimming are ignored.
        var matches = UserRequestRegex.Matches(content);
        if (matches.Count > 0)
        {
            var parts = new List<string>(matches.Count);
            foreach (Match match in matches)
            {
                var body = match.Groups[1].Value.Trim();
                if (body.Length > 0)
                    parts.Add(body);
            }

            if (parts.Count > 0)
                return string.Join("\n\n", parts);
        }

        // The \1 backreference removes an envelope only when its closing tag has the same name.
        // For example, "<ADDITIONAL_METADATA>x</ADDITIONAL_METADATA>hi" becomes "hi".
        return MetadataEnvelopeRegex.Replace(content, string.Empty).Trim();
    }

    /// <summary>
    /// Applying the prefix is idempotent: "USER_INPUT" gains the prefix, and an already prefixed
    /// value is returned unchanged.
    /// </summary>
    private static string EnsurePrefix(string value, string prefix)
    {
        return value.StartsWith(prefix, StringComparison.Ordinal) ? value : prefix + value;
    }

    private static string? PrefixOrNull(string? value, string prefix)
    {
        return string.IsNullOrEmpty(value) ? null : EnsurePrefix(value, prefix);
    }

    /// <summary>
    /// Returns the text only for JSON string values. Numbers, booleans, objects and missing keys
    /// give null.
    /// </summary>
    private static string? ReadString(JsonObject obj, string key)
    {
        if (obj.TryGetPropertyValue(key, out var node)
            && node is JsonValue value
            && value.TryGetValue<string>(out var text))
        {
            return text;
        }

        return null;
    }

    /// <summary>
    /// Accepts integral values that fit in an int, and anything else gives null.
    /// </summary>
    private static int? ReadInt(JsonObject obj, string key)
    {
        if (obj.TryGetPropertyValue(key, out var node) && node is JsonValue value)
        {
            if (value.TryGetValue<int>(out var number))
                return number;
            if (value.TryGetValue<long>(out var wide) && wide is >= int.MinValue and <= int.MaxValue)
                return (int)wide;
        }

        return null;
    }

    /// <summary>transcript path → &lt;cascadeId&gt;/.system_generated/logs/transcript.jsonl.</summary>
    private static string ExtractCascadeId(string transcriptPath)
    {
        // Walks up three levels, from transcript.jsonl to logs, then .system_generated, then the
        // cascade directory. For example, .../brain/abc/.system_generated/logs/transcript.jsonl
        // gives "abc". A path too shallow for that, or an invalid path, gives an empty string.
        try
        {
            return new FileInfo(transcriptPath).Directory?.Parent?.Parent?.Name ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
