using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows.Media;
using TorteFen.Replay.Core;

namespace TorteFen.Replay.UI;

/// <summary>
/// Per-card view-model. Holds the immutable TurnRecord plus precomputed display
/// strings so WPF DataTriggers don't have to do string manipulation. PropertyChanged
/// fires for IsHighlighted / HighlightBrush so the row binds straight through.
///
/// HighlightColor carries a color tag instead of a single boolean. Note is a
/// free-form per-highlight text surfaced as a small inline strip on the card.
/// </summary>
public sealed class TurnCardViewModel : INotifyPropertyChanged
{
    private const int PromptPreviewMax = 140;
    private const int FilesMaxShown    = 3;
    private const int NotePreviewMax   = 60;

    private string? _highlightColor;
    private string? _note;

    // Picker dropdown state is owned here (per-VM).
    private bool _isPickerOpen;

    /// <summary>
    /// Without the delegate no pre-snapshot is ever found, so the badge depends only on
    /// reconstructability and pending state.
    /// </summary>
    public TurnCardViewModel(TurnRecord record)
        : this(record, hasPreSnapshotForTurn: null) { }

    /// <summary>
    /// Passing a non-null <paramref name="hasPreSnapshotForTurn"/> delegate lets a
    /// non-reconstructable turn that still has a pre-snapshot on disk skip the
    /// "Uncertain" badge.
    /// </summary>
    public TurnCardViewModel(TurnRecord record, Func<string, bool>? hasPreSnapshotForTurn)
    {
        Record       = record ?? throw new ArgumentNullException(nameof(record));
        IdeDisplayName    = IdeAccentPalette.DisplayName(record.IdeName);
        IdeAccentColor    = IdeAccentPalette.Resolve(record.IdeName);
        FormattedTime     = FormatTimestamp(record.Timestamp);
        UserPromptPreview = BuildPromptPreview(record.UserPrompt, record.IsSubagent);
        // Only an exact, case-sensitive match of the marker prompt counts as assistant initiative.
        IsAssistantInitiative = string.Equals(record.UserPrompt, "(assistant initiative)", StringComparison.Ordinal);
        FilesAffectedSummary = BuildFilesAffectedSummary(record.AllFilesAffected);
        // The tooltip lists every affected path in full, one per line, while the summary shows at
        // most three basenames.
        FilesAffectedTooltip = string.Join("\n", record.AllFilesAffected);
        HasFilesAffected     = record.AllFilesAffected.Count > 0;
        HasEditOps           = record.EditOps.Count > 0;
        EditOpCountSummary   = HasEditOps ? $"{record.EditOps.Count} op(s)" : string.Empty;
        IsPending            = record.IsPending;
        // Uncertain badge: only meaningful for non-pending turns that aren't
        // deterministically reconstructable and have no pre-snapshot on disk.
        bool hasBackup = false;
        // A null delegate yields false, and any exception from the delegate is swallowed and
        // treated as "no pre-snapshot". A failing lookup can therefore only add the badge, never
        // break card construction.
        try { hasBackup = hasPreSnapshotForTurn?.Invoke(record.Id) == true; }
        catch { hasBackup = false; }
        // Pending turns never show the badge. A completed turn shows it only when it is neither
        // reconstructable nor backed by a pre-snapshot.
        ShowUncertainBadge = !record.IsReconstructable && !record.IsPending && !hasBackup;
        if (IsPending)
        {
            int editCount = record.EditOps.Count;
            // The phase follows the data received so far: no edits and no summary means "reading",
            // a summary but no edits means "writing", and one or more edits report the edit count.
            ThinkingDetail =
                editCount == 0
                    ? (string.IsNullOrEmpty(record.AssistantSummary)
                        ? "reading prompt…"
                        : "writing response…")
                : editCount == 1
                    ? "editing 1 file…"
                    : $"editing {editCount} files…";
        }
        else
        {
            ThinkingDetail = string.Empty;
        }
    }

    public TurnRecord Record { get; }

    /// <summary>Raw IDE tag, mirrored from the record.</summary>
    public string IdeName => Record.IdeName;

    public string IdeDisplayName    { get; }
    public Color  IdeAccentColor    { get; }
    public bool   IsSubagent        => Record.IsSubagent;
    public string FormattedTime     { get; }
    public string UserPromptPreview { get; }
    public bool   IsAssistantInitiative { get; }
    public string FilesAffectedSummary  { get; }
    public string FilesAffectedTooltip  { get; }
    public bool   HasFilesAffected  { get; }
    public bool   HasEditOps        { get; }
    public string EditOpCountSummary { get; }
    public bool   ShowUncertainBadge { get; }
    public bool   IsPending         { get; }
    /// <summary>
    /// Progress phrase for a turn still in flight — "reading prompt…" until edits
    /// start arriving, then "editing 2 files…". Empty for completed turns.
    /// </summary>
    public string ThinkingDetail {
        get;
    }

    /// <summary>
    /// Highlight color tag. Null = no highlight (default).
    /// On set, fires PropertyChanged for the color-derived brush properties so
    /// the row repaints in one shot.
    /// </summary>
    public string? HighlightColor {
        get => _highlightColor;
        private set {
            // Ordinal equality skips a repaint when the same tag is applied again. The four
            // derived properties are raised together so bindings never see a half-updated colour.
            if (string.Equals(_highlightColor, value, StringComparison.Ordinal)) return;
            _highlightColor = value;
            OnPropertyChanged(nameof(HighlightColor));
            OnPropertyChanged(nameof(IsHighlighted));
            OnPropertyChanged(nameof(HighlightBrush));
            OnPropertyChanged(nameof(HighlightTintBrush));
            OnPropertyChanged(nameof(HighlightHoverTintBrush));
        }
    }

    /// <summary>
    /// The flag is derived from the stored tag, so an empty tag counts as no highlight just like
    /// null.
    /// </summary>
    public bool IsHighlighted => !string.IsNullOrEmpty(_highlightColor);

    /// <summary>Strong border brush for the resolved color.</summary>
    public Brush? HighlightBrush => HighlightPalette.ResolveBrush(_highlightColor);

    /// <summary>Subtle wash for the resolved color.</summary>
    public Brush? HighlightTintBrush => HighlightPalette.ResolveTintBrush(_highlightColor);

    /// <summary>Hover tint for the resolved color.</summary>
    public Brush? HighlightHoverTintBrush => HighlightPalette.ResolveHoverTintBrush(_highlightColor);

    /// <summary>
    /// Per-highlight note. Null when empty.
    /// </summary>
    public string? Note {
        get => _note;
        set {
            // Empty text is stored as null, so "" and null count as the same note and switching
            // between them raises no notifications.
            string? normalized = string.IsNullOrEmpty(value) ? null : value;
            if (string.Equals(_note, normalized, StringComparison.Ordinal)) return;
            _note = normalized;
            OnPropertyChanged(nameof(Note));
            OnPropertyChanged(nameof(HasNote));
            OnPropertyChanged(nameof(NotePreview));
        }
    }

    public bool HasNote => !string.IsNullOrEmpty(_note);

    /// <summary>
    /// Truncated single-line preview used by the inline card strip.
    /// </summary>
    public string NotePreview {
        get {
            if (string.IsNullOrEmpty(_note)) return string.Empty;
            string single = _note.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // CR and LF each become a single space. Unlike the prompt preview, runs of spaces are
            // kept and the 60-char cut is not trimmed before the ellipsis.
            return single.Length > NotePreviewMax ? single.Substring(0, NotePreviewMax) + "…" : single;
        }
    }

    /// <summary>
    /// True while this card's highlight picker dropdown is open. Independent of
    /// <see cref="IsHighlighted"/> so the picker state and steady color state
    /// can't fight each other.
    /// </summary>
    public bool IsPickerOpen
    {
        get => _isPickerOpen;
        set
        {
            if (_isPickerOpen == value) return;
            _isPickerOpen = value;
            OnPropertyChanged(nameof(IsPickerOpen));
        }
    }

    /// <summary>
    /// Applies a highlight to this card. Pass null to clear color and note.
    /// </summary>
    public void ApplyHighlight(Highlight? h) {
        // Null clears both colour and note. A non-null highlight always overwrites the note,
        // including with null.
        if (h is null) {
            HighlightColor = null;
            Note = null;
            return;
        }
        // The tag is normalized before it reaches the setter, so tags that normalize to the same
        // value don't trigger notifications.
        HighlightColor = HighlightColors.Normalize(h.Color);
        Note = h.Note;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Shows HH:mm:ss for today (local) and "MMM d HH:mm" for older, so a card with
    /// a yesterday timestamp doesn't render as ambiguous HH:mm:ss.
    /// </summary>
    private static string FormatTimestamp(DateTime? ts)
    {
        if (ts is null) return "—";
        // ToLocalTime treats a value of Unspecified kind as UTC. Only a local calendar date equal
        // to today gets the seconds format.
        DateTime local = ts.Value.ToLocalTime();
        DateTime today = DateTime.Now.Date;
        return local.Date == today
            ? local.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
            : local.ToString("MMM d HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds the single-line preview shown on the card. Strips Cursor's
    /// <c>&lt;user_query&gt;...&lt;/user_query&gt;</c> wrapper if present; collapses
    /// newlines and consecutive spaces; truncates at 140 chars.
    /// </summary>
    private static string BuildPromptPreview(string? userPrompt, bool isSubagent) {
        string text = userPrompt ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text)) return "(no prompt captured)";

        text = TryStripCursorWrappers(text);

        string single = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // A single Replace pass only halves runs of spaces, so it repeats until none remain. For
        // example, four spaces become two and then one.
        while (single.Contains("  ", StringComparison.Ordinal))
            single = single.Replace("  ", " ");

        if (isSubagent) {
            // Reserve "[sub] " out of the budget so subagent rows don't bust the cap.
            int budget = Math.Max(0, PromptPreviewMax - "[sub] ".Length);
            return "[sub] " + Truncate(single, budget);
        }
        return Truncate(single, PromptPreviewMax);
    }

    private static string TryStripCursorWrappers(string text) {
        // Cheap containment check first — most prompts have no angle brackets.
        if (text.IndexOf('<') < 0) return text;
        int start = text.IndexOf("<user_query>", StringComparison.Ordinal);
        int end   = text.IndexOf("</user_query>", StringComparison.Ordinal);
        // The wrapper is stripped only when the closing tag comes after the opening one. Anything
        // outside the tags is then dropped. A whitespace-only inner text yields an empty preview
        // rather than "(no prompt captured)", because that check ran earlier.
        if (start >= 0 && end > start) {
            int innerStart = start + "<user_query>".Length;
            return text.Substring(innerStart, end - innerStart).Trim();
        }
        return text;
    }

    /// <summary>
    /// A text of exactly <c>max</c> chars carries no ellipsis.
    /// </summary>
    private static string Truncate(string text, int max) {
        if (string.IsNullOrEmpty(text) || max <= 0) return text ?? string.Empty;
        // TrimEnd runs before the ellipsis is appended, so a cut that lands after spaces produces
        // fewer than max chars before the "…". Text of exactly max chars is returned unchanged.
        return text.Length <= max ? text : text.Substring(0, max).TrimEnd() + "…";
    }

    /// <summary>Basenames only, up to FilesMaxShown; rest collapse into “+N more”.</summary>
    private static string BuildFilesAffectedSummary(IReadOnlyList<string> files) {
        if (files.Count == 0) return string.Empty;
        var sb = new StringBuilder();
        int show = Math.Min(files.Count, FilesMaxShown);
        for (int i = 0; i < show; i++) {
            if (i > 0) sb.Append(" · ");
            sb.Append(SafeBasename(files[i]));
        }
        // With five files the summary reads "→ a · b · c · +2 more". With exactly three files
        // there is no "+N more" suffix.
        if (files.Count > show) sb.Append(" · +").Append(files.Count - show).Append(" more");
        return "→ " + sb.ToString();
    }

    private static string SafeBasename(string path) {
        if (string.IsNullOrEmpty(path)) return string.Empty;
        try {
            string name = System.IO.Path.GetFileName(path);
            // GetFileName returns empty for a path ending in a separator. The full path is shown
            // instead of a blank entry, and the same fallback applies if GetFileName throws.
            return string.IsNullOrEmpty(name) ? path : name;
        } catch (Exception) { return path; }
    }
}
