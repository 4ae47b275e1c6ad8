using TorteFen.Licensing;
using Xunit;

namespace TorteFen.Tests;

public class BuildSmokeTests
{
    [Fact]
    public void FormatterCompiles() => Assert.NotNull(typeof(LicenseStatusFormatter));
}
