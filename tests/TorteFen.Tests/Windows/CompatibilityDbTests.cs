using TorteFen.Persistence;
using Xunit;

namespace TorteFen.Tests.Windows;

public class CompatibilityDbTests
{
    private static CompatibilityDb Loaded()
    {
        var db = new CompatibilityDb();
        db.Load();
        return db;
    }

    [Fact]
    public void EntriesPersistThemselvesAndInvalidateRemovesThem()
    {
        using var home = new TestHome();
        Loaded().SetEntry("Code.exe", "position-sync", 144);

        var entry = Loaded().GetEntry("code.exe");
        Assert.NotNull(entry);
        Assert.Equal(("position-sync", 144u), (entry.Strategy, entry.Dpi));
        Assert.True(File.Exists(Path.Combine(home.Path, ".tortefen", "compatibility.json")));

        Loaded().InvalidateEntry("Code.exe");
        Assert.Null(Loaded().GetEntry("Code.exe"));
    }

    [Fact]
    public void DpiAwarenessPurgeDropsOldReparentEntriesOnce()
    {
        using var home = new TestHome();
        var before = Loaded();
        before.SetEntry("Code.exe", "reparent", 96);
        before.SetEntry("Claude.exe", "position-sync", 96);

        var upgraded = Loaded();
        upgraded.PurgeOnDpiAwarenessUpgrade();
        Assert.Null(upgraded.GetEntry("Code.exe"));
        Assert.NotNull(upgraded.GetEntry("Claude.exe"));

        // Entries recorded after the upgrade survive later starts.
        upgraded.SetEntry("Code.exe", "reparent", 96);
        var later = Loaded();
        later.PurgeOnDpiAwarenessUpgrade();
        Assert.Equal("reparent", later.GetEntry("Code.exe")?.Strategy);
    }
}
