#nullable enable
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorteFen.Sync.Antigravity
{
    /// <summary>
    /// Per-tool LLM-facing renderer for `runCommand`, `listDirectory`, `viewFile`, and
    /// `generateImage`. The goal is to keep the next turn actionable: full file bodies, oversize
    /// stdouts, and inline base64 images are stripped (or head+tail-truncated) before injection.
    /// </summary>
    internal static class AntigravityResultRenderers
    {
        private static readonly JsonSerializerOptions PrettyJson = new JsonSerializerOptions { WriteIndented = true };

        public static string RenderListDir(JsonNode? body)
        {
            if (body is not JsonObject obj)
            {
                // A body that is not an object still renders, through the generic JSON dump.
                return RenderGeneric(body, aggressive: false);
            }
            // A missing "results" key, a non-array value and an empty array all render as an empty
            // directory.
            if (obj["results"] is not JsonArray arr || arr.Count == 0)
            {
                return "_(empty directory)_";
            }
            var sb = new StringBuilder();
            foreach (var item in arr)
            {
                if (item is not JsonObject entry) continue;
                // GetValue<string> throws if "name" is present but not a string; only a missing
                // key falls back to "?".
                var name = entry["name"]?.GetValue<string>() ?? "?";
                // A missing or non-bool isDir counts as a file, so the entry gets the size branch.
                var isDir = TryGetBool(entry, "isDir");
                if (isDir)
                {
                    sb.Append("- `").Append(name).AppendLine("/`");
                }
                else
                {
                    sb.Append("- `").Append(name).Append('`');
                    if (entry["sizeBytes"] is JsonValue sizeNode && sizeNode.TryGetValue<long>(out var size))
                    {
                        sb.Append(" (").Append(size).Append(" B)");
                    }
                    sb.AppendLine();
                }
            }
            // TrimEnd drops the newline after the last entry so the caller controls spacing.
            return sb.ToString().TrimEnd();
        }

        public static string RenderRunCommand(JsonNode? body, bool aggressive)
        {
            if (body is not JsonObject obj)
            {
                return RenderGeneric(body, aggressive);
            }
            var parts = new List<string>();
            foreach (var (key, label) in new[] { ("stdout", "stdout"), ("stderr", "stderr") })
            {
                if (obj[key] is JsonValue v && v.TryGetValue<string>(out var text) && !string.IsNullOrEmpty(text))
                {
                    // Aggressive mode keeps both head and tail; otherwise only the first 4000
                    // chars are kept, so the end of a long output is lost.
                    var clean = aggressive ? AntigravityArgCleaner.TruncateMiddle(
                        text,
                        AntigravityArgCleaner.RunHeadCharsDefault,
                        AntigravityArgCleaner.RunTailCharsDefault) : text.Length > 4000 ? text.Substring(0, 4000) + "\n... (truncated)" : text;
                    parts.Add($"**{label}:**\n```\n{clean}\n```");
                }
            }
            if (obj["exitCode"] is JsonValue exitNode)
            {
                // ToJsonString keeps the raw JSON form, so a string-typed code keeps its quotes
                // and a number does not.
                parts.Add("**exitCode:** `" + exitNode.ToJsonString() + "`");
            }
            if (obj["durationMs"] is JsonValue durationNode)
            {
                parts.Add("**durationMs:** `" + durationNode.ToJsonString() + "`");
            }
            // An object with none of the known keys falls back to the JSON dump rather than
            // returning an empty string.
            if (parts.Count == 0)
            {
                return RenderGeneric(body, aggressive);
            }
            return string.Join("\n\n", parts);
        }

        public static string RenderViewFile(JsonNode? body)
        {
            if (body is not JsonObject obj)
            {
                return RenderGeneric(body, aggressive: false);
            }
            // Drop the full file body.
            var compact = new JsonObject();
            foreach (var kv in obj)
            {
                // The file body is dropped and every other field is kept.
                if (kv.Key == "content") continue;
                // DeepClone is needed because a JsonNode can belong to only one parent; attaching
                // the original to compact would throw.
                compact[kv.Key] = kv.Value?.DeepClone();
            }
            return "```json\n" + compact.ToJsonString(PrettyJson) + "\n```";
        }

        public static string RenderGenerateImage(JsonNode? body)
        {
            if (body is not JsonObject obj)
            {
                return RenderGeneric(body, aggressive: false);
            }
            var compact = new JsonObject();
            foreach (var kv in obj)
            {
                // The media object is skipped here and rebuilt below with only uri and mimeType,
                // so inline image data never reaches the output.
                if (kv.Key == "generatedMedia") continue;
                compact[kv.Key] = kv.Value?.DeepClone();
            }
            if (obj["generatedMedia"] is JsonObject gm)
            {
                // Support both "uri" and "Uri" capitalization seen across WorkflowFile versions.
                var uri = gm["uri"]?.GetValue<string>() ?? gm["Uri"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(uri)) compact["uri"] = uri;
                var mime = gm["mimeType"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(mime)) compact["mimeType"] = mime;
            }
            return "```json\n" + compact.ToJsonString(PrettyJson) + "\n```";
        }

        /// <summary>
        /// JSON-pretty + middle-out truncation. Used as the default fallback renderer for tool
        /// results the renderer has no bespoke shape for (the LLM still benefits from seeing the
        /// envelope, even if we want it compressed).
        /// </summary>
        public static string RenderGeneric(JsonNode? body, bool aggressive)
        {
            var pretty = body?.ToJsonString(PrettyJson) ?? "null";
            // The aggressive limit is the head plus tail budget of TruncateMiddle, so output at or
            // under that length is left whole.
            var maxLen = aggressive ? AntigravityArgCleaner.RunHeadCharsDefault + AntigravityArgCleaner.RunTailCharsDefault : 4000;
            if (aggressive && pretty.Length > maxLen)
            {
                pretty = AntigravityArgCleaner.TruncateMiddle(
                    pretty,
                    AntigravityArgCleaner.RunHeadCharsDefault,
                    AntigravityArgCleaner.RunTailCharsDefault);
            }
            else if (!aggressive && pretty.Length > maxLen)
            {
                pretty = pretty.Substring(0, maxLen) + "\n... (truncated)";
            }
            return "```json\n" + pretty + "\n```";
        }

        /// <summary>
        /// Render an inner <c>ErrorMessage</c> body for inline injection. Prefers the user/model
        /// human strings (Antigravity's wrapper pair, both already-redacted), falls back to the
        /// shape-stable <c>shortError</c>, and only dumps raw JSON when none of the human strings
        /// are present. The outer <c>ErrorMessage.Message</c> wrapper is often null/empty in
        /// practice — this helper sees past that.
        /// </summary>
        public static string RenderErrorSummary(ErrorMessage? em)
        {
            // Order of preference: user/model strings, then shortError, then a raw JSON dump.
            if (em == null) return "(empty error)";

            var inner = em.Error;
            if (inner == null)
            {
                // With no inner body, a null outer Message still yields the placeholder text.
                return em.Message ?? "(empty error)";
            }

            var user = (inner.UserErrorMessage ?? string.Empty).Trim();
            var model = (inner.ModelErrorMessage ?? string.Empty).Trim();

            var parts = new List<string>();
            if (user.Length > 0) parts.Add("**user**: " + user);
            // The model text is skipped when it equals the user text, so the same message is not
            // shown twice.
            if (model.Length > 0 && model != user) parts.Add("**model**: " + model);

            if (parts.Count > 0)
            {
                return string.Join("\n\n", parts);
            }

            if (!string.IsNullOrEmpty(inner.ShortError))
            {
                return inner.ShortError;
            }

            // Save the raw envelope for forensics; it's useful but not prompt-friendly.
            var node = new JsonObject();
            if (inner.UserErrorMessage != null) node["userErrorMessage"] = inner.UserErrorMessage;
            if (inner.ModelErrorMessage != null) node["modelErrorMessage"] = inner.ModelErrorMessage;
            if (inner.ShortError != null) node["shortError"] = inner.ShortError;
            // Fields that are empty but not null are kept, so this dump may show blank strings; if
            // all three are null it is "{}".
            return node.ToJsonString(PrettyJson);
        }

        // ------------------------------------------------------------------------
        // helpers
        // ------------------------------------------------------------------------

        private static bool TryGetBool(JsonObject obj, string key)
        {
            if (obj[key] is JsonValue jv && jv.TryGetValue<bool>(out var b)) return b;
            return false;
        }
    }
}
