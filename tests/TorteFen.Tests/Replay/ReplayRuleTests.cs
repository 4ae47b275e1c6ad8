using System.IO;
using System.Text;
using TorteFen.Replay.Core;
using TorteFen.Replay.Services;
using Xunit;

namespace TorteFen.Tests.Replay;

/// <summary>The rules the replay jobs rest on: patch parsing, retention, blob de-duplication, the turn store's upkeep, JSONL offsets.</summary>
public sealed class ReplayRuleTests : IDisposable
{
    private readonly TestHome _home = new();
    private readonly string _ws;

    public ReplayRuleTests()
    {
        ReplayPaths.SetStorageBaseForTest(_home.Dir(".tortefen/replay"));
        _ws = _home.Dir("ws");
    }

    public void Dispose() => _home.Dispose();

    private TurnRecord Turn(long offsetStart) => new(
        TurnRecord.StableIdFromOffset("s.jsonl", offsetStart), "codex", false, "s.jsonl", offsetStart, offsetStart + 10,
        new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), "prompt " + offsetStart, "answer", Array.Empty<EditOp>(),
        Array.Empty<string>(), true, _ws, false);

    [Fact]
    public void ApplyPatchParserReadsAddUpdateAndDeleteBlocks()
    {
        var ops = ApplyPatchParser.ParseFullPatch(
            "*** Begin Patch\n*** Add File: new.txt\n+one\n+two\n*** Update File: a.txt\n@@\n keep\n-old\n+new\n" +
            "*** Delete File: gone.txt\n*** End Patch\n*** Delete File: after-end.txt");

        Assert.Equal(new[]
        {
            new EditOp("new.txt", "", "one\ntwo", EditOpType.Create),
            new EditOp("a.txt", "keep\nold", "keep\nnew", EditOpType.StrReplace),
            new EditOp("gone.txt", "", "", EditOpType.Delete),
        }, ops);

        // A unified diff's ---/+++ file headers are not part of the added or deleted file's text.
        Assert.Equal(new EditOp("new.txt", "", "one\ntwo", EditOpType.Create),
            Assert.Single(ApplyPatchParser.ParseUnifiedDiff("new.txt", "--- /dev/null\n+++ b/new.txt\n@@ -0,0 +1,2 @@\n+one\n+two", "add")));
        Assert.Equal(new EditOp("gone.txt", "old", "", EditOpType.Delete),
            Assert.Single(ApplyPatchParser.ParseUnifiedDiff("gone.txt", "--- a/gone.txt\n+++ /dev/null\n@@ -1 +0,0 @@\n-old", "delete")));
    }

    [Fact]
    public void SnapshotRetentionKeepsTurnSnapshotsTodayAndTheNewestOfEachDayInTheWindow()
    {
        var now = DateTime.Today.AddHours(12).ToUniversalTime();
        SnapshotManifest At(string id, DateTime when, string reason = "auto") =>
            new(id, when, reason, 0, 0, Array.Empty<SnapshotFileEntry>());
        var snapshots = new[]
        {
            At("today-1", now), At("today-2", now.AddSeconds(-1)),
            At("day3-new", now.AddDays(-3)), At("day3-old", now.AddDays(-3).AddMinutes(-1)),
            At("ancient", now.AddDays(-40)), At("ancient-turn", now.AddDays(-40), "turn_pre_t1"),
        };

        Assert.Equal(new[] { "ancient", "day3-old" }, SnapshotRetention.SelectForDeletion(snapshots, now, 30).Order());
    }

    [Fact]
    public void SnapshotRulesHonourAFolderGitignoreBelowTheRootOne()
    {
        File.WriteAllText(Path.Combine(_ws, ".gitignore"), "*.log\n");
        Directory.CreateDirectory(Path.Combine(_ws, "sub", "q"));
        File.WriteAllText(Path.Combine(_ws, "sub", ".gitignore"), "secret.txt\n!keep.log\n/only-here/\n");
        var rules = SnapshotIgnoreRules.Create(_ws, includeBinaries: true, maxFileSizeMb: 10, respectGitignore: true);
        bool Included(string rel) => rules.ShouldIncludeFile(Path.Combine(_ws, rel), rel, 1, out _);

        Assert.False(Included("sub/q/secret.txt"));
        Assert.True(Included("secret.txt"));
        Assert.True(Included("sub/keep.log"));
        Assert.False(Included("sub/other.log"));
        Assert.False(Included("sub/only-here/a.txt"));
        Assert.True(Included("sub/q/only-here/a.txt"));
    }

    [Fact]
    public void BackupRetentionDeletesOnlyOldBackupsBeyondTheNewestFive()
    {
        var backups = new BackupService(_ws);
        backups.Initialize();
        for (int i = 0; i < 8; i++)
        {
            var zip = Path.Combine(backups.BackupsDir, $"b{i}.zip");
            File.WriteAllText(zip, "");
            File.SetLastWriteTimeUtc(zip, DateTime.UtcNow.AddDays(i < 6 ? -1 - i : -14 - i));
        }

        backups.EnforceRetention(7);

        Assert.Equal(new[] { "b0.zip", "b1.zip", "b2.zip", "b3.zip", "b4.zip", "b5.zip" },
            Directory.GetFiles(backups.BackupsDir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void BlobStoreKeepsOneCopyOfTheSameContent()
    {
        var blobs = new BlobStore(_ws);
        var content = Encoding.UTF8.GetBytes("same bytes");

        var first = blobs.WriteBlob(content);
        Assert.Equal(first, blobs.WriteBlob((byte[])content.Clone()));
        Assert.NotEqual(first, blobs.WriteBlob(Encoding.UTF8.GetBytes("other bytes")));

        Assert.Equal(2, blobs.EnumerateAllHashes().Count());
        Assert.Equal(content, blobs.ReadBlob(first));
    }

    [Fact]
    public async Task ReplayStoreKeepsDeletedTurnsOutAndCompactsDeadRows()
    {
        var store = new ReplayStore(_ws);
        store.Initialize();
        var deleted = Turn(0);
        await store.AppendTurnAsync(Turn(100));
        Assert.True(await store.DeleteTurnAsync(deleted.Id));
        await store.AppendTurnAsync(deleted);
        Assert.DoesNotContain(store.GetTurns(), t => t.Id == deleted.Id);

        File.AppendAllLines(store.TurnsPath, Enumerable.Repeat("{not json", 50));
        var reloaded = new ReplayStore(_ws);
        reloaded.Initialize();

        Assert.Equal(Turn(100).Id, Assert.Single(reloaded.GetTurns()).Id);
        Assert.Single(File.ReadAllLines(store.TurnsPath));
        Assert.Single(Directory.GetFiles(store.ReplayDir, "turns.jsonl.bak-*"));
    }

    [Fact]
    public void JsonlLineReaderOffsetsCountCrlfLineBreaksAndAHalfWrittenLineIsReadAgain()
    {
        var path = Path.Combine(_ws, "s.jsonl");
        File.WriteAllText(path, "{\"n\":1}\r\n{\"n\":2}\r\n");

        var first = JsonlLineReader.ReadLines(path, 0, out long offset, "codex").ToList();
        Assert.Equal(new[] { (0L, 9L), (9L, 18L) }, first.Select(e => (e.OffsetStart, e.OffsetEnd)));
        Assert.Equal(18, offset);

        File.AppendAllText(path, "{\"n\":");
        Assert.Empty(JsonlLineReader.ReadLines(path, offset, out offset, "codex"));
        Assert.Equal(18, offset);

        File.AppendAllText(path, "3}\r\n");
        var next = Assert.Single(JsonlLineReader.ReadLines(path, offset, out offset, "codex"));
        Assert.Equal(3, next.Json.GetProperty("n").GetInt32());
        Assert.Equal(27, offset);
    }

    [Fact]
    public async Task JsonlLineReaderCountsAUtf8BomAndGivesLinesAppendedWhileReadingOnce()
    {
        var path = Path.Combine(_ws, "s.jsonl");
        File.WriteAllText(path, "{\"n\":0}\n", new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        var first = Assert.Single(JsonlLineReader.ReadLines(path, 0, out long offset, "codex"));
        Assert.Equal((3L, 11L, 11L), (first.OffsetStart, first.OffsetEnd, offset));

        const int count = 20000;
        var writer = Task.Run(() =>
        {
            using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            for (int n = 1; n < count; n++)
            {
                fs.Write(Encoding.UTF8.GetBytes("{\"n\":" + n + "}\n"));
                fs.Flush();
            }
        });
        var seen = new List<int> { 0 };
        bool done;
        do
        {
            done = writer.IsCompleted;
            seen.AddRange(JsonlLineReader.ReadLines(path, offset, out offset, "codex").Select(e => e.Json.GetProperty("n").GetInt32()));
        } while (!done);
        await writer;
        Assert.Equal(Enumerable.Range(0, count), seen);
    }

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
