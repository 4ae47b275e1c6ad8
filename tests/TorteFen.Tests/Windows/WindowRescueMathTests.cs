using TorteFen.WindowManagement;
using Xunit;

namespace TorteFen.Tests.Windows;

public class WindowRescueMathTests
{
    [Fact]
    public void TopStripIsTheScaledTitleBarStripAndNeverEmpty()
    {
        var strip = WindowRescueMath.ComputeTopStripPx(100, 50, 800, 1.5);
        Assert.Equal((150, 75, 1350, 123), (strip.Left, strip.Top, strip.Right, strip.Bottom));

        // A non-positive scale counts as 1.0; a zero-width window still gets a 1 px strip.
        var flat = WindowRescueMath.ComputeTopStripPx(10, 20, 0, 0);
        Assert.Equal((10, 20, 11, 52), (flat.Left, flat.Top, flat.Right, flat.Bottom));
    }

    [Fact]
    public void RescueTargetPullsTheWindowInsideTheWorkArea()
    {
        Assert.Equal((1000.0 - 400, 0.0), WindowRescueMath.RescueTarget(1500, -80, 400, 300, 0, 0, 1000, 800));
        // Larger than the work area: pinned to its top-left so the title bar stays reachable.
        Assert.Equal((0.0, 0.0), WindowRescueMath.RescueTarget(500, 300, 1200, 900, 0, 0, 1000, 800));
    }

    [Fact]
    public void ComfortableBoundsAreCenteredAndCappedByTheWorkArea()
    {
        Assert.Equal((50.0, 40.0, 900.0, 720.0), WindowRescueMath.ComfortableBounds(0, 0, 1000, 800, 200, 200));
        // A minimum larger than the work area yields the work area itself.
        Assert.Equal((0.0, 0.0, 1000.0, 800.0), WindowRescueMath.ComfortableBounds(0, 0, 1000, 800, 1200, 1000));
    }

    [Fact]
    public void NearFullNeedsBothDimensionsAndANonEmptyWorkArea()
    {
        Assert.True(WindowRescueMath.LooksNearFull(950, 760, 1000, 800));
        Assert.False(WindowRescueMath.LooksNearFull(1000, 700, 1000, 800));
        Assert.False(WindowRescueMath.LooksNearFull(10, 10, 0, 800));
    }
}
