using TorteFen.Process;
using Xunit;

namespace TorteFen.Tests.Windows;

public class MsixLauncherTests
{
    [Fact]
    public void QuoteArgsWrapsEachArgumentAndEscapesQuotes()
    {
        Assert.Equal("\"--new-window\" \"C:\\my work\" \"x\\\"y\"",
            MsixLauncher.QuoteArgs(new[] { "--new-window", "C:\\my work", "x\"y" }));
        // Backslashes before a quote, the closing one included, are doubled; others stay single.
        Assert.Equal(@"""C:\ws\\"" ""a\\\""b\c""", MsixLauncher.QuoteArgs(new[] { @"C:\ws\", @"a\""b\c" }));
        Assert.Null(MsixLauncher.QuoteArgs(null));
        Assert.Null(MsixLauncher.QuoteArgs(Array.Empty<string>()));
    }

    [Theory]
    [InlineData(" ")]
    [InlineData("Claude_pzs8sxrjxfjjc!Claude\n")]
    public void ActivateRejectsBlankOrWhitespaceAumidsBeforeAnyActivation(string aumid)
    {
        var ex = Assert.Throws<ArgumentException>(() => MsixLauncher.Activate(aumid));
        Assert.Equal("appUserModelId", ex.ParamName);
    }
}
