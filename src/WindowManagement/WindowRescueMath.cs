using System;

namespace TorteFen.WindowManagement;

/// <summary>
/// Pure geometry for window rescue: no WPF Window/Screen and no Win32 calls, so it can be
/// tested in isolation. DPI multipliers are passed in by the caller.
///
/// Coordinates: "Dip" = device-independent pixels; "px" = raw physical device pixels.
/// </summary>
internal static class WindowRescueMath
{
    /// <summary>
    /// Height of the title-bar strip in Dip; 32 Dip at scale 1.5 gives a 48 px strip.
    /// </summary>
    internal const double GrabStripHeightDip = 32.0;
    /// <summary>
    /// Comfort size is 90% of the work area, e.g. 1920x1040 Dip gives 1728x936 before the minimum
    /// is applied.
    /// </summary>
    internal const double ComfortableFraction = 0.9;
    /// <summary>
    /// A window at or above 95% of the work area in both dimensions counts as near-full.
    /// </summary>
    internal const double NearFullThreshold = 0.95;

    /// <summary>
    /// Physical-pixel rect of the window's title bar strip (the top
    /// <see cref="GrabStripHeightDip"/> Dip of the window), never its whole rect.
    /// A non-positive scale is treated as 1.0.
    /// </summary>
    internal static Win32Interop.RECT ComputeTopStripPx(double leftDip, double topDip, double widthDip, double scale)
    {
        // A zero or negative DPI multiplier would collapse the rect, so fall back to 1:1.
        if (scale <= 0) scale = 1.0;
        int leftPx = (int)Math.Round(leftDip * scale);
        int topPx = (int)Math.Round(topDip * scale);
        // Width and height are kept at least 1 px so the rect is never empty, even for a
        // zero-width window.
        int widthPx = Math.Max(1, (int)Math.Round(widthDip * scale));
        int heightPx = Math.Max(1, (int)Math.Round(GrabStripHeightDip * scale));
        return new Win32Interop.RECT { Left = leftPx, Top = topPx, Right = leftPx + widthPx, Bottom = topPx + heightPx };
    }

    /// <summary>
    /// Clamps a window's top-left so the window lands inside the target work area in
    /// Dip space.
    /// </summary>
    internal static (double LeftDip, double TopDip) RescueTarget(
        double leftDip, double topDip, double widthDip, double heightDip,
        double workLeftDip, double workTopDip, double workRightDip, double workBottomDip)
    {
        // The inner Min pulls the right edge inside the work area and the outer Max wins
        // afterwards, so a window wider than the work area is pinned to its left edge. Example:
        // work 0..1000, width 1200, left 500 gives max(0, min(500, -200)) = 0.
        double newLeft = Math.Max(workLeftDip, Math.Min(leftDip, workRightDip - widthDip));
        // Same clamp vertically; a window taller than the work area keeps its top at the work-area
        // top so the title bar stays reachable.
        double newTop = Math.Max(workTopDip, Math.Min(topDip, workBottomDip - heightDip));
        return (newLeft, newTop);
    }

    /// <summary>
    /// Comfort-size rect (Dip space) centered in the given work area: a fraction of the work
    /// area, at least the requested minimum, but never larger than the work area itself.
    /// </summary>
    internal static (double LeftDip, double TopDip, double WidthDip, double HeightDip) ComfortableBounds(
        double workLeftDip, double workTopDip, double workRightDip, double workBottomDip,
        double minWidthDip, double minHeightDip)
    {
        // An inverted work area (right < left) is treated as zero width rather than negative.
        double workWidth = Math.Max(0.0, workRightDip - workLeftDip);
        double workHeight = Math.Max(0.0, workBottomDip - workTopDip);

        double width = Math.Max(minWidthDip, workWidth * ComfortableFraction);
        double height = Math.Max(minHeightDip, workHeight * ComfortableFraction);

        // Never exceed the destination's own work area even if it's smaller than the caller's
        // requested minimum.
        width = Math.Min(width, workWidth);
        // This cap runs after the minimum is applied, so the work-area size wins over the caller's
        // minimum.
        height = Math.Min(height, workHeight);

        // Centering: work 0..1000 with width 900 gives left = 0 + (1000 - 900) / 2 = 50.
        double left = workLeftDip + (workWidth - width) / 2.0;
        double top = workTopDip + (workHeight - height) / 2.0;
        return (left, top, width, height);
    }

    /// <summary>
    /// True when a window already covers at least <see cref="NearFullThreshold"/> of the
    /// destination work area in both dimensions. Returns false for an empty work area.
    /// </summary>
    internal static bool LooksNearFull(
        double widthDip, double heightDip,
        double workWidthDip, double workHeightDip)
    {
        // Guards against a zero-sized work area, where any window would otherwise pass the
        // comparison.
        if (workWidthDip <= 0.0 || workHeightDip <= 0.0) return false;
        return widthDip >= workWidthDip * NearFullThreshold
            && heightDip >= workHeightDip * NearFullThreshold;
    }
}
