namespace TorteFen.Replay.Adapters;

/// <summary>
/// Maps canonical IDE keys to parser instances. Resolves to the LAST registered parser
/// whose IdeName matches the IDE's display name, so a parser registered later
/// takes precedence over earlier ones.
/// </summary>
public sealed class ParserRegistry
{
    public IReadOnlyList<IIdeDetailParser> All => _parsers.AsReadOnly();

    public void Register(IIdeDetailParser parser)
    {
        ArgumentNullException.ThrowIfNull(parser);
        _parsers.Add(parser);
    }

    /// <summary>
    /// Returns the most-recently-registered parser whose IdeName matches an
    /// IDE display name. For hyphenated names (e.g. "claude-code"),
    /// all hyphen-separated tokens must be present (case-insensitive); for
    /// single-token names (e.g. "cursor"), the substring must appear.
    /// </summary>
    public IIdeDetailParser? Resolve(string ideDisplayName)
    {
        if (string.IsNullOrWhiteSpace(ideDisplayName))
            return null;

        // Walks backwards so a later registration overrides an earlier one with a matching
        // IdeName.
        for (var i = _parsers.Count - 1; i >= 0; i--)
        {
            var p = _parsers[i];
            if (Matches(ideDisplayName, p.IdeName))
                return p;
        }

        return null;
    }

    private static bool Matches(string displayName, string canonicalIde)
    {
        if (string.IsNullOrEmpty(canonicalIde))
            return false;

        var tokens = canonicalIde.Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length <= 1)
        {
            // Single-token names use a plain substring test, so "cursor" also matches any display
            // name that contains it.
            return displayName.Contains(canonicalIde, StringComparison.OrdinalIgnoreCase);
        }

        // Tokens may appear in any order and need not be adjacent: "Claude Code" matches
        // "claude-code".
        foreach (var token in tokens)
        {
            if (!displayName.Contains(token, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    private readonly List<IIdeDetailParser> _parsers = new();
}
