/*
 * Checks that RemoteHistorySnapshot reports whether Replace or Add changed its id set, ignoring
 * order and duplicates. It also checks that Records keeps only non-local tasks whose ServerId is
 * still in the set, newest first.
 */
namespace Brivizo.Tests;

public class RemoteHistorySnapshotTests
{
    [Fact]
    public void ReportsChangesAndListsOnlyShownRemoteRecordsNewestFirst()
    {
        var snapshot = new RemoteHistorySnapshot();
        Assert.True(snapshot.Replace(["a", "b"]));
        Assert.False(snapshot.Replace(["b", "a", "a"]));
        Assert.False(snapshot.Add(["a"]));
        Assert.True(snapshot.Add(["a", "c", "d"]));
        snapshot.Remove(["b"]);

        var now = DateTimeOffset.Now;
        var library = new Library();
        library.Tasks.AddRange([
            new ImageTask { Name = "old", ServerId = "a", Local = false, Created = now.AddDays(-1) },
            new ImageTask { Name = "new", ServerId = "c", Local = false, Created = now },
            new ImageTask { Name = "removed", ServerId = "b", Local = false, Created = now },
            new ImageTask { Name = "local", ServerId = "d", Local = true, Created = now },
            new ImageTask { Name = "unsent", Local = false, Created = now }]);
        // Left out: "removed" because b was removed, "local" because it is local, and "unsent"
        // because it has no ServerId.
        Assert.Equal(["new", "old"], snapshot.Records(library).Select(t => t.Name));
    }
}
