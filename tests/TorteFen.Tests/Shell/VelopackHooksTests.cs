using TorteFen;
using Xunit;

namespace TorteFen.Tests.Shell;

public class VelopackHooksTests
{
    [Theory]
    // Install and update run the real ShortcutRepair, which finds no Windows shell here.
    [InlineData("--veloapp-install")]
    // An unknown hook is still handled, so no window opens for it.
    [InlineData("--veloapp-something-new")]
    public void HookArgumentsAreHandled(string hook)
    {
        Assert.True(VelopackHooks.TryHandle(new[] { hook, "1.2.3" }));
    }

    [Fact]
    public void NormalArgumentsStartTheProgram()
    {
        Assert.False(VelopackHooks.TryHandle(Array.Empty<string>()));
        // Only the first argument is a hook position.
        Assert.False(VelopackHooks.TryHandle(new[] { "C:/work", "--veloapp-install" }));
    }
}
