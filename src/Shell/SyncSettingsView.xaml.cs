using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using TorteFen.Core;

namespace TorteFen.Shell;

/// <summary>
/// Sync settings inside the Settings panel: the tunable limits that control
/// how much conversation the sync reads and keeps.
///
/// All three fields are simple integers with defined ranges. The values are
/// read from AppConfig when the view is shown and written back via ApplyToConfig().
/// There's no per-keystroke persistence; the caller saves the config.
///
/// Fields:
///   - MessagesReadLimit:   how many messages to read per sync (10–500).
///   - RecentTurnsCap:      cap for recent conversational turns (1–50).
///   - ContinuityRetained:  how many blocks the continuity log retains (5–100).
/// </summary>
public partial class SyncSettingsView : UserControl
{
    private readonly AppConfig _config;

    public SyncSettingsView(AppConfig config)
    {
        InitializeComponent();
        _config = config ?? throw new ArgumentNullException(nameof(config));

        // Populate once loaded, and again whenever the view becomes visible,
        // so the text boxes reflect the current config values.
        Loaded += (_, _) => Populate();
        // Loaded fires only once per load, so this re-reads the config whenever the panel is shown
        // again and discards unapplied edits. The IsLoaded check avoids populating before the
        // template exists.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && IsLoaded) Populate();
        };
    }

    private void Populate()
    {
        // InvariantCulture matches int.TryParse's digit-only input, so the round trip never
        // introduces group separators.
        MessagesLimitTextBox.Text = _config.SyncMessagesReadLimit.ToString(System.Globalization.CultureInfo.InvariantCulture);
        RecentTurnsCapTextBox.Text = _config.SyncRecentTurnsCap.ToString(System.Globalization.CultureInfo.InvariantCulture);
        RetainedBlocksTextBox.Text = _config.SyncContinuityRetainedBlocks.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Block non-digit characters at input time. Ranges are enforced in
    /// Validate() below, which also covers pasted text.
    /// </summary>
    private void DigitOnly_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Only typed text is filtered here; pasted text and a cleared box still reach Validate()
        // and must be caught there.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    /// <summary>
    /// Returns null if all three fields are valid. Otherwise returns an
    /// English-language error naming the first bad field.
    /// </summary>
    public string? Validate()
    {
        // Each field is checked in order and only the first failure is reported, so a user fixing
        // several bad fields sees one message at a time. Empty text fails TryParse and reports as
        // out of range.
        if (!int.TryParse(MessagesLimitTextBox.Text, out int messages) || messages < 10 || messages > 500)
            return "Sync: Session read limit must be a number between 10 and 500.";
        if (!int.TryParse(RecentTurnsCapTextBox.Text, out int turns) || turns < 1 || turns > 50)
            return "Sync: Recent turns cap must be a number between 1 and 50.";
        if (!int.TryParse(RetainedBlocksTextBox.Text, out int blocks) || blocks < 5 || blocks > 100)
            return "Sync: Continuity log retention must be a number between 5 and 100.";
        return null;
    }

    /// <summary>
    /// Writes the current text box values back into the bound AppConfig.
    /// Does not persist to disk; the caller is responsible for saving the config.
    /// </summary>
    public void ApplyToConfig()
    {
        // Values are written without range checks, so the caller must run Validate() first; an
        // unparsable field is skipped and keeps its previous config value.
        if (int.TryParse(MessagesLimitTextBox.Text, out int messages))
            _config.SyncMessagesReadLimit = messages;
        if (int.TryParse(RecentTurnsCapTextBox.Text, out int turns))
            _config.SyncRecentTurnsCap = turns;
        if (int.TryParse(RetainedBlocksTextBox.Text, out int blocks))
            _config.SyncContinuityRetainedBlocks = blocks;

        System.Diagnostics.Debug.WriteLine(
            $"[SyncSettingsView] Applied: messages={_config.SyncMessagesReadLimit}, " +
            $"recentTurns={_config.SyncRecentTurnsCap}, " +
            $"retainedBlocks={_config.SyncContinuityRetainedBlocks}");
    }
}
