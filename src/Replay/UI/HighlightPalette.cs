using System.Windows.Media;

namespace TorteFen.Replay.UI;

/// <summary>
/// Shared color-palette resolver for message highlights.
/// Maps short palette names ("yellow", "red", "green", "purple") to concrete
/// <see cref="Brush"/>/<see cref="Color"/> values so every surface that
/// renders highlights uses the same colors.
/// </summary>
public static class HighlightPalette
{
    // Frozen SolidColorBrush singletons — one allocation per palette
    // entry, shared by every highlighted span in the app. Frozen so
    // WPF can share them across threads.
    private static readonly SolidColorBrush YellowBrush  = MakeFrozen(0xF5, 0xC8, 0x42);
    /// <summary>
    /// Accent values match ResolveColor below; changing one means changing both.
    /// </summary>
    private static readonly SolidColorBrush RedBrush     = MakeFrozen(0xF4, 0x47, 0x47);
    private static readonly SolidColorBrush GreenBrush   = MakeFrozen(0x4E, 0xC9, 0xB0);
    private static readonly SolidColorBrush PurpleBrush  = MakeFrozen(0xC5, 0x86, 0xC0);

    // Pre-blended 30%-alpha tints the UI uses as card backgrounds.
    // Matches the solid palette at low intensity so highlights read
    // as accent-colored cards but the body text stays legible.
    private static readonly SolidColorBrush YellowTintBrush  = MakeFrozen(0x3A, 0x30, 0x1A);
    /// <summary>
    /// Opaque colours that look like the accent at 30% over the dark card; they are only correct on
    /// that background, not truly translucent.
    /// </summary>
    private static readonly SolidColorBrush RedTintBrush     = MakeFrozen(0x3A, 0x1F, 0x20);
    private static readonly SolidColorBrush GreenTintBrush   = MakeFrozen(0x1A, 0x33, 0x2E);
    private static readonly SolidColorBrush PurpleTintBrush  = MakeFrozen(0x2D, 0x1F, 0x33);

    // Pre-blended 45%-alpha hover-state variants.
    private static readonly SolidColorBrush YellowHoverTintBrush  = MakeFrozen(0x47, 0x3B, 0x21);
    /// <summary>
    /// Same method at 45%, so hover sits slightly brighter than the resting tint.
    /// </summary>
    private static readonly SolidColorBrush RedHoverTintBrush     = MakeFrozen(0x47, 0x28, 0x29);
    private static readonly SolidColorBrush GreenHoverTintBrush   = MakeFrozen(0x21, 0x40, 0x39);
    private static readonly SolidColorBrush PurpleHoverTintBrush  = MakeFrozen(0x39, 0x28, 0x40);

    // Brushes returned when no palette name is given: transparent for
    // accent fills, default card backgrounds for tints.
    private static readonly SolidColorBrush TransparentBrush = MakeFrozen(0, 0, 0, 0);
    /// <summary>
    /// Same greys as the welcome-screen cards' rest and hover backgrounds.
    /// </summary>
    private static readonly SolidColorBrush DefaultCardBg    = MakeFrozen(0x2A, 0x2A, 0x2B);
    private static readonly SolidColorBrush DefaultCardHover = MakeFrozen(0x32, 0x32, 0x33);

    /// <summary>Resolve a palette name to a solid accent brush for inline text fills.</summary>
    public static Brush ResolveBrush(string? color) => color switch
    {
        // Null/empty resolves to transparent; unknown non-empty color
        // falls back to the yellow brand accent.
        null or "" => TransparentBrush,
        "yellow" => YellowBrush,
        "red"    => RedBrush,
        "green"  => GreenBrush,
        "purple" => PurpleBrush,
        _        => YellowBrush,
    };

    /// <summary>Resolve a palette name to its pre-blended 30%-alpha tint.</summary>
    public static Brush ResolveTintBrush(string? color) => color switch
    {
        null or "" => DefaultCardBg,
        "yellow" => YellowTintBrush,
        "red"    => RedTintBrush,
        "green"  => GreenTintBrush,
        "purple" => PurpleTintBrush,
        _        => YellowTintBrush,
    };

    /// <summary>Resolve a palette name to its hover-state 45%-alpha tint.</summary>
    public static Brush ResolveHoverTintBrush(string? color) => color switch
    {
        null or "" => DefaultCardHover,
        "yellow" => YellowHoverTintBrush,
        "red"    => RedHoverTintBrush,
        "green"  => GreenHoverTintBrush,
        "purple" => PurpleHoverTintBrush,
        _        => YellowHoverTintBrush,
    };

    /// <summary>Resolve a palette name to its raw <see cref="Color"/> so callers
    /// can compose their own tint / border / text-color variants from a
    /// single base color.</summary>
    public static Color ResolveColor(string? color) => color switch
    {
        null or "" => Colors.Transparent,
        "yellow" => Color.FromRgb(0xF5, 0xC8, 0x42),
        "red"    => Color.FromRgb(0xF4, 0x47, 0x47),
        "green"  => Color.FromRgb(0x4E, 0xC9, 0xB0),
        "purple" => Color.FromRgb(0xC5, 0x86, 0xC0),
        // Yellow brand fallback for unknown palette names.
        _        => Color.FromRgb(0xF5, 0xC8, 0x42),
    };

    /// <summary>
    /// Three-byte overload means fully opaque.
    /// </summary>
    private static SolidColorBrush MakeFrozen(byte r, byte g, byte b) => MakeFrozen(0xFF, r, g, b);

    private static SolidColorBrush MakeFrozen(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        // A plain colour brush can always freeze; the check only keeps this from throwing if that
        // ever changes.
        if (brush.CanFreeze) brush.Freeze();
        return brush;
    }
}
