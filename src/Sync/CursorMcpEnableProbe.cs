using System.Data;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SqliteCommand = Microsoft.Data.Sqlite.SqliteCommand;
using SqliteConnection = Microsoft.Data.Sqlite.SqliteConnection;
using SqliteConnectionStringBuilder = Microsoft.Data.Sqlite.SqliteConnectionStringBuilder;
using SqliteDataReader = Microsoft.Data.Sqlite.SqliteDataReader;
using SqliteException = Microsoft.Data.Sqlite.SqliteException;
// Probe Cursor's user-level `state.vscdb` SQLite store for the
// `cursor/approvedProjectMcpServers` ItemTable entry. The cursor-agent
// binary does NOT check `project.json:enableMcp`, does NOT check
// approvedOnce.json, and does NOT check the per-(projectId × workspaceHash)
// state.vscdb under `User/workspaceStorage/<hash>/`. Probing those returns
// false even when the entry has been approved, because they live at the
// wrong scope.

namespace TorteFen.Sync;

/// <summary>
/// Every failure path in this class returns false, so callers cannot tell "not approved" apart from
/// "could not read the store".
/// </summary>
internal static class CursorMcpEnableProbe
{
    private const string ApprovedServersKey = "cursor/approvedProjectMcpServers";
    private const string TortefenServerName = "tortefen";

    /// <summary>
    /// Returns true if Cursor's <c>globalStorage/state.vscdb</c> contains an
    /// entry of shape <c>project-0-&lt;leafFolder&gt;-tortefen</c> under the
    /// JSON-array value at the <c>cursor/approvedProjectMcpServers</c> key.
    ///
    /// Tolerates SQLite open failures (file busy from a live Cursor process)
    /// by treating "file not accessible" as "not approved" — the wizard
    /// falls back to showing the per-project enable instructions, which Cursor
    /// itself knows are correct.
    /// </summary>
    public static bool IsTortefenApproved(string workspacePath)
    {
        // Blank input returns false before any file access, so an empty workspace path never opens
        // the database.
        if (string.IsNullOrWhiteSpace(workspacePath)) return false;

        var dbPath = ResolveStateDbPath();
        if (!File.Exists(dbPath))
        {
            Debug.WriteLine($"[CursorMcpEnableProbe] state.vscdb not found at {dbPath} — treating as not approved");
            return false;
        }

        // A path made only of separators trims to empty and yields no leaf, which returns false
        // here instead of probing "project-0--tortefen".
        var leaf = GetLeafFolderName(workspacePath);
        if (string.IsNullOrEmpty(leaf))
        {
            Debug.WriteLine($"[CursorMcpEnableProbe] could not extract leaf folder from '{workspacePath}'");
            return false;
        }

        // Cursor encodes the marketplace plugin's MCP server identity as
        //   project-<idx>-<folder-leaf>-<server-name>
        // e.g. project-0-my-project-tortefen
        // We probe the entry's prefix (idx is "0" in practice; pin it anyway
        // so a future Cursor 4 change wouldn't silently match the wrong row).
        var prefix = $"project-0-{leaf}-{TortefenServerName}";

        // Open, query and JSON parse all sit inside this try, so malformed JSON in the value
        // column also ends up as false.
        try
        {
            // Open read-only with a shared cache. Cursor's own writer keeps
            // the file in WAL mode so concurrent readers are supported.
            //
            // Use SqliteConnectionStringBuilder so the Windows path's
            // backslashes get escaped for connection-string parsing
            // (`;` `=` `\` are all special in ADO.NET connection strings).
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Shared,
            };

            // The builder's ToString quotes the path, so a path containing ';' or '=' cannot split
            // into extra connection-string keywords.
            using var conn = new SqliteConnection(csb.ToString());
            conn.Open();

            using var cmd = conn.CreateCommand();
            // The key is bound as a parameter rather than spliced in, so the slash in the key
            // needs no SQL quoting.
            cmd.CommandText = "SELECT value FROM ItemTable WHERE key = $key";
            cmd.Parameters.AddWithValue("$key", ApprovedServersKey);

            using var reader = cmd.ExecuteReader();
            // Only the first row is read; ItemTable is looked up by key, so a second row for the
            // same key is not expected.
            if (!reader.Read())
            {
                Debug.WriteLine("[CursorMcpEnableProbe] no approvedProjectMcpServers row — user has approved nothing yet");
                return false;
            }

            // value column is BLOB. ADO.NET's Microsoft.Data.Sqlite gives us
            // GetStream for that; for a small JSON array we read it into a
            // MemoryStream.
            var json = ReadValueAsUtf8String(reader);
            // An empty string here covers both a NULL value and a zero-length blob;
            // JsonDocument.Parse would throw on either.
            if (string.IsNullOrEmpty(json))
            {
                return false;
            }

            // The match is case-sensitive, so a leaf folder whose casing differs from the one
            // Cursor recorded will not match.
            return MatchesPrefix(json, prefix);
        }
        catch (SqliteException ex)
        {
            // Most common: file locked exclusively by a running Cursor. WAL is
            // supposed to let the second connection through, but the extension
            // host briefly locks during heavier writes. Fall back to "I don't
            // know" semantics.
            Debug.WriteLine($"[CursorMcpEnableProbe] sqlite error: {ex.SqliteErrorCode}/{ex.SqliteExtendedErrorCode} — {ex.Message}");
            // Returning false rather than rethrowing keeps a locked or busy database from failing
            // the caller; the wizard then shows the manual enable steps.
            return false;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[CursorMcpEnableProbe] probe failed: {ex.Message}");
            return false;
        }
    }

    private static string ResolveStateDbPath()
    {
        // %APPDATA%\Cursor\User\globalStorage\state.vscdb on Windows.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "Cursor", "User", "globalStorage", "state.vscdb");
    }

    private static string GetLeafFolderName(string workspacePath)
    {
        // Strip trailing slashes, then return the last segment. Path.GetFileName
        // handles that for us — it returns the segment after the last
        // separator and doesn't require the input to end with one.
        return Path.GetFileName(workspacePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }

    /// <summary>
    /// Reads the whole blob into memory, which suits the small JSON array stored under this key.
    /// </summary>
    private static string ReadValueAsUtf8String(SqliteDataReader reader)
    {
        // The column is a BLOB. DBNull means the row exists but the value
        // got nulled out.
        if (reader.IsDBNull(0))
        {
            return string.Empty;
        }

        using var stream = reader.GetStream(0);
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        // The bytes are decoded as UTF-8 with no BOM check, so a leading BOM would remain and make
        // JsonDocument.Parse throw.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Checks if any entry in the JSON array matches the prefix. Exact
    /// `&lt;prefix&gt;` match means the single-server shape; prefix
    /// `&lt;prefix&gt;:` covers any per-tool / per-permission
    /// suffix Cursor might add.
    /// </summary>
    private static bool MatchesPrefix(string json, string prefix)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Array)
        {
            Debug.WriteLine($"[CursorMcpEnableProbe] approvedProjectMcpServers shape unexpected: {root.ValueKind}");
            return false;
        }

        // The ':' boundary stops "project-0-app-tortefen" from matching "project-0-app-tortefenX",
        // while "project-0-app-tortefen:tool" still matches.
        var suffixPrefix = prefix + ":";
        foreach (var entry in root.EnumerateArray())
        {
            // Non-string array items are skipped rather than treated as errors, so one odd entry
            // does not hide a valid match later in the array.
            if (entry.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var value = entry.GetString();
            if (string.IsNullOrEmpty(value))
            {
                continue;
            }

            if (value.Equals(prefix, StringComparison.Ordinal) ||
                value.StartsWith(suffixPrefix, StringComparison.Ordinal))
            {
                Debug.WriteLine($"[CursorMcpEnableProbe] approved entry matched: {value}");
                return true;
            }
        }

        return false;
    }
}
