using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorteFen.Sync.Antigravity
{
    /// <summary>
    /// Extracts the Antigravity language-server credentials (HTTP listen
    /// port + CSRF token) from an <c>ls-main.log</c> file.
    ///
    /// <para>The data is embedded inside a multi-flag CLI dump emitted by
    /// the language server's arg-normalizer:
    /// </para>
    /// <code>
    /// --… --n --random_port_for_ext_server --db_dir &lt;path&gt;
    ///     --random_licensing_port --random_extension_server_port
    ///     … --csrf_token &lt;36-char-uuid&gt;
    /// random port at 24775 for HTTP
    /// </code>
    /// <para>The HTTP listen port appears as
    /// <c>random port at N for HTTP</c> — distinct from
    /// <c>random port at N for extension server</c> and the other
    /// internal listeners, so this is the listen port a JSON-RPC client
    /// must hit.</para>
    /// </summary>
    internal static class AntigravityLogParser
    {
        /// <summary>
        /// Any run of 36 hex digits and hyphens matches, wherever the hyphens fall; a longer run
        /// yields only its first 36 characters.
        /// </summary>
        private static readonly Regex CsrfRegex = new(
            @"--csrf_token\s+([0-9a-fA-F-]{36})",
            RegexOptions.Compiled);

        // Match only the HTTP listen port — not extension server, metrics,
        // gRPC dev portal, inter-agent, or adapter detection. The literal
        // "for HTTP" suffix is unique in the log.
        private static readonly Regex HttpPortRegex = new(
            @"random\s+port\s+at\s+(\d+)\s+for\s+HTTP\b",
            RegexOptions.Compiled);

        /// <summary>
        /// Returns parsed credentials or <c>null</c> when the file can't be
        /// read or doesn't contain both required patterns. Uses
        /// <see cref="FileShare.ReadWrite"/> so Antigravity can keep
        /// appending while we read.
        /// </summary>
        public static AntigravityLsCredentials? TryParse(string logFilePath)
        {
            if (string.IsNullOrEmpty(logFilePath)) return null;

            string content;
            try
            {
                // FileShare.Delete also lets Antigravity delete or rotate the file while this
                // handle is open.
                using var fs = new FileStream(logFilePath,
                    FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var sr = new StreamReader(fs);
                // The whole file is read into memory on each attempt, and the poller repeats this
                // every 500 ms until it succeeds.
                content = sr.ReadToEnd();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[AntigravityLogParser] Read failed at " + logFilePath + ": " + ex.Message);
                return null;
            }

            // An empty file, as when nothing has been flushed yet, returns null so the poller
            // tries again.
            if (string.IsNullOrEmpty(content)) return null;

            // Multiple matches in long-running logs — last one is the freshest.
            var csrfMatch = CsrfRegex.Matches(content).LastOrDefault();
            // Token and port are each taken as the last match of their own pattern, independently.
            // The trailing \b keeps "for HTTPS" from matching.
            var portMatch = HttpPortRegex.Matches(content).LastOrDefault();

            if (csrfMatch is null || !csrfMatch.Success)
            {
                Debug.WriteLine("[AntigravityLogParser] --csrf_token not found in log");
                return null;
            }
            if (portMatch is null || !portMatch.Success)
            {
                Debug.WriteLine("[AntigravityLogParser] 'random port at N for HTTP' not found in log");
                return null;
            }
            // Digits too long for an int fail TryParse; "0" and "99999" fail the range check.
            if (!int.TryParse(portMatch.Groups[1].Value, out var port) || port is <= 0 or > 65535)
            {
                Debug.WriteLine("[AntigravityLogParser] Invalid HTTP port '" + portMatch.Groups[1].Value + "'");
                return null;
            }

            var token = csrfMatch.Groups[1].Value;
            return new AntigravityLsCredentials(port, token);
        }
    }
}
