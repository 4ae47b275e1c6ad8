using System.IO;
using TorteFen.Replay.Core;
using TorteFen.Replay.Services;
using Xunit;

namespace TorteFen.Tests.Replay;

/// <summary>Faults of the replay services on paths the job tests don't take.</summary>
public sealed class ReplayServiceFaultTests : IDisposable
{
    private readonly TestHome _home = new();
    private readonly string _ws;

    public ReplayServiceFaultTests()
    {
        ReplayPaths.SetStorageBaseForTest(_home.Dir(".tortefen/replay"));
        _ws = _home.Dir("ws");
    }

    public void Dispose() => _home.Dispose();

    [Fact]
    public async Task FileHeldOpenWhileTheBackupRanIsLeftInPlaceByTheRollback()
    {
        var file = Path.Combine(_ws, "a.txt");
        File.WriteAllText(file, "mine\n");
        var backups = new BackupService(_ws);
        string zip;
        // Held without sharing, as another program may hold it: the backup can't read it.
        using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            zip = await backups.CreateBackupAsync(new[] { file }, "pre_restore");

        Assert.True(await backups.RestoreFromBackupAsync(zip));
        Assert.Equal("mine\n", File.ReadAllText(file));
    }
}
