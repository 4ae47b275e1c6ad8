using TorteFen.Core;
using Xunit;

namespace TorteFen.Tests.Shell;

public class AppConfigRecentWorkspacesTests
{
    [Fact]
    public void RecentWorkspacesAreDeduplicatedNewestFirstAndCapped()
    {
        var config = new AppConfig();
        config.AddRecentWorkspace("/w/a");
        config.AddRecentWorkspace("/w/b");
        // The same folder again, with a trailing separator and another case, moves to the top.
        config.AddRecentWorkspace("/W/A/");
        Assert.Equal(new[] { "/W/A", "/w/b" }, config.RecentWorkspaces);
        Assert.Equal("/W/A", config.LastWorkspacePath);

        for (int i = 0; i < 12; i++) config.AddRecentWorkspace("/w/p" + i);
        Assert.Equal(10, config.RecentWorkspaces.Count);
        Assert.Equal("/w/p11", config.RecentWorkspaces[0]);
        Assert.Equal("/w/p2", config.RecentWorkspaces[^1]);

        config.RemoveRecentWorkspace("/w/p11");
        Assert.Null(config.LastWorkspacePath);
        Assert.Equal("/w/p10", config.RecentWorkspaces[0]);
    }
}
