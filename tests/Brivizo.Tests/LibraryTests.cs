/*
 * Exercises Library against a temporary root. It covers where Open puts each user's folder, what
 * Save and Open keep, rewrite or refuse, and how Merge folds server reports into known tasks and
 * rolls back when saving fails. It also covers how Home orders the queue and how TransferReady
 * moves a guest's ready tasks into an account. Most tests save and then open a second Library on
 * the same root, so they check what reached disk and not the object in memory.
 */
using System.Text.Json;

namespace Brivizo.Tests;

public sealed class LibraryTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("brivizo-library-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void GuestAndAccountLibrariesAreSeparateAndUsernamesIgnoreCase()
    {
        var guest = Library.Open(root, null);
        var account = Library.Open(root, "User");
        Assert.NotEqual(guest.DirectoryPath, account.DirectoryPath);
        // Open folds the username's case, so "User" and "uSER" share one folder.
        Assert.Equal(account.DirectoryPath, Library.Open(root, "uSER").DirectoryPath);
        // An account named "guest" does not share the guest library.
        Assert.NotEqual(guest.DirectoryPath, Library.Open(root, "guest").DirectoryPath);
        guest.Tasks.Add(new ImageTask { Name = "g" });
        guest.Save();
        Assert.Single(Library.Open(root, null).Tasks);
        Assert.Empty(Library.Open(root, "user").Tasks);
    }

    [Fact]
    public void SaveAndOpenRoundTripTasksAndPreferences()
    {
        var library = Library.Open(root, "u");
        library.Preferences.Format = "webp";
        library.Preferences.Quality = 70;
        var task = new ImageTask { Created = DateTimeOffset.Now.AddDays(-1) };
        library.Tasks.Add(task);
        library.Save();

        // A restored task keeps its identity and creation time rather than new defaults.
        var back = Assert.Single(Library.Open(root, "u").Tasks);
        Assert.Equal((task.Id, task.Created), (back.Id, back.Created));
        // A task saved without output settings takes the library's defaults.
        Assert.Equal(new OutputSettings("webp", 70, false), back.Output);
    }

    [Fact]
    public void OpenRewritesLegacyPreferences()
    {
        var library = Library.Open(root, null);
        library.Preferences.Mode = "smart";
        library.Preferences.Autosave = true;
        library.Preferences.Output = " ";
        library.Save();
        var reopened = Library.Open(root, null);
        // Open turns mode "smart" into "online". With Output saved as a single space, Autosave
        // also comes back false, though true was saved.
        Assert.Equal("online", reopened.Preferences.Mode);
        Assert.False(reopened.Preferences.Autosave);
    }

    [Theory]
    [InlineData("""{"Version":2}""")]
    [InlineData("""{"Tasks":[{"Parameters":{"Scale":3,"Style":"photo","Noise":0}}]}""")]
    [InlineData("""{"Tasks":[{"Output":{"Format":"gif","Quality":90,"Dpi300":false}}]}""")]
    public void OpenRefusesAnIncompatibleOrInvalidLibrary(string json)
    {
        // Open first creates the guest folder, and the test then overwrites its library.json. A
        // Version of 2, a scale of 3 and a gif output each make the next Open throw
        // InvalidDataException.
        File.WriteAllText(Path.Combine(Library.Open(root, null).DirectoryPath, "library.json"), json);
        Assert.Throws<InvalidDataException>(() => Library.Open(root, null));
    }

    /// <summary>
    /// An online Submitting task with no server id becomes Uncertain, while a local Submitting task
    /// and an online Uploading one become Interrupted. Processing with a server id, Uncertain and a
    /// local Ready all stay as saved.
    /// </summary>
    [Theory]
    [InlineData(TaskState.Submitting, false, null, TaskState.Uncertain)]
    [InlineData(TaskState.Submitting, true, null, TaskState.Interrupted)]
    [InlineData(TaskState.Uploading, false, null, TaskState.Interrupted)]
    [InlineData(TaskState.Processing, false, "f1", TaskState.Processing)]
    [InlineData(TaskState.Uncertain, false, null, TaskState.Uncertain)]
    [InlineData(TaskState.Ready, true, null, TaskState.Ready)]
    public void OpenRewritesUnconfirmedActiveTasks(TaskState state, bool local, string? serverId, TaskState expected)
    {
        var library = Library.Open(root, null);
        library.Tasks.Add(new ImageTask { State = state, Local = local, ServerId = serverId });
        library.Save();
        var task = Assert.Single(Library.Open(root, null).Tasks);
        Assert.Equal(expected, task.State);
        // Only a rewritten task gets an explanation.
        Assert.Equal(expected != state, task.Error != null);
    }

    [Fact]
    public void MergeAddsNewServerTasksOnceAndUpdatesKnownOnes()
    {
        var library = Library.Open(root, "u");
        var rooted = Path.Combine(root, "a.png");
        // Task 1 has a rooted local Source and a known remote result, while task 2 has a URL
        // Source and no result.
        library.Tasks.Add(new ImageTask { ServerId = "1", Local = false, Source = rooted, State = TaskState.Processing, RemoteResult = "https://r/1" });
        library.Tasks.Add(new ImageTask { ServerId = "2", Local = false, Source = "https://in/2", State = TaskState.Processing });
        library.Save();

        // The batch also holds a task without ServerId, which is skipped, and two reports for "3",
        // of which the later one is kept.
        Assert.True(library.Merge([
            new ImageTask { ServerId = "1", Source = "https://in/1", State = TaskState.Complete },
            new ImageTask { ServerId = "2", Source = "https://in/2b", State = TaskState.Uncertain, RemoteResult = "https://r/2" },
            new ImageTask { ServerId = null, State = TaskState.Complete },
            new ImageTask { ServerId = "3", Local = false, State = TaskState.Processing },
            new ImageTask { ServerId = "3", Local = false, State = TaskState.Complete, RemoteResult = "https://r/3" }]));

        var tasks = Library.Open(root, "u").Tasks.ToDictionary(t => t.ServerId!);
        Assert.Equal(["1", "2", "3"], tasks.Keys.Order());
        // A local path is kept and a missing remote result keeps the known one.
        Assert.Equal((rooted, TaskState.Complete, "https://r/1"), (tasks["1"].Source, tasks["1"].State, tasks["1"].RemoteResult));
        // An Uncertain report changes only the non-path source.
        Assert.Equal(("https://in/2b", TaskState.Processing, (string?)null), (tasks["2"].Source, tasks["2"].State, tasks["2"].RemoteResult));
        // A new server task joins history only, once, with the latest report.
        Assert.Equal((false, TaskState.Complete, "https://r/3"), (tasks["3"].InHome, tasks["3"].State, tasks["3"].RemoteResult));

        // The same report again changes nothing, so Merge returns false, while the earlier true
        // marked a change.
        Assert.False(library.Merge([new ImageTask { ServerId = "1", Source = "https://in/1", State = TaskState.Complete }]));
    }

    [Fact]
    public void MergeRollsBackWhenTheLibraryCannotBeSaved()
    {
        var library = Library.Open(root, "u");
        var known = new ImageTask { ServerId = "1", Local = false, Source = "https://in/1", State = TaskState.Processing };
        library.Tasks.Add(known);
        library.Save();
        // Deleting the folder makes the save inside Merge fail.
        Directory.Delete(library.DirectoryPath, true);

        Assert.ThrowsAny<IOException>(() => library.Merge([
            new ImageTask { ServerId = "1", Source = "https://in/1b", State = TaskState.Complete, RemoteResult = "https://r/1" },
            new ImageTask { ServerId = "2" }]));
        // The rollback keeps the same object with its old fields, and task 2 is not left behind.
        Assert.Same(known, Assert.Single(library.Tasks));
        Assert.Equal(("https://in/1", TaskState.Processing, (string?)null), (known.Source, known.State, known.RemoteResult));
    }

    /// <summary>
    /// Pixels are a 100, b 10000 and c 2500; size is a 300, b 100 and c's import size 500. With no
    /// order set, bySize false keeps import order, and true sorts by size descending (c 500, a 300,
    /// b 100). An explicit Imported order overrides bySize, Pixels gives b, c, a, and d never shows
    /// in Home.
    /// </summary>
    [Theory]
    [InlineData(null, false, "a b c")]
    [InlineData(null, true, "c a b")]
    [InlineData(HomeQueueOrder.Imported, true, "a b c")]
    [InlineData(HomeQueueOrder.Pixels, false, "b c a")]
    public void HomeFollowsTheChosenOrder(HomeQueueOrder? order, bool bySize, string expected)
    {
        var library = new Library { Preferences = { HomeOrder = order, SortHomeBySize = bySize } };
        library.Tasks.AddRange([
            new ImageTask { Name = "a", Width = 10, Height = 10, Bytes = 300 },
            new ImageTask { Name = "b", Width = 100, Height = 100, Bytes = 100 },
            // The imported entry's size wins over the file's.
            new ImageTask { Name = "c", Width = 50, Height = 50, Bytes = 50, ImportBytes = 500 },
            new ImageTask { Name = "d", Width = 1000, Height = 1000, Bytes = 1000, InHome = false }]);
        Assert.Equal(expected, string.Join(" ", library.Home.Select(t => t.Name)));
    }

    [Fact]
    public void TransferReadyMovesReadyHomeTasksToTheAccountOnce()
    {
        var guest = Library.Open(root, null);
        var account = Library.Open(root, "u");
        var ready = new ImageTask { Name = "ready" };
        var shared = new ImageTask { Name = "shared" };
        // away is not in home and done is Complete, so neither moves.
        guest.Tasks.AddRange([ready, shared,
            new ImageTask { Name = "away", InHome = false },
            new ImageTask { Name = "done", State = TaskState.Complete }]);
        guest.Save();
        // The account already holds a serialized copy of shared with the same Id, and after the
        // transfer it still has shared only once.
        account.Tasks.Add(JsonSerializer.Deserialize<ImageTask>(JsonSerializer.Serialize(shared))!);
        account.Save();

        // The account is saved first, so a failed save leaves the guest queue as it was.
        Directory.Delete(account.DirectoryPath, true);
        Assert.ThrowsAny<IOException>(() => account.TransferReady(guest));
        // The failed transfer leaves the guest's task in home.
        Assert.True(ready.InHome);
        Directory.CreateDirectory(account.DirectoryPath);
        account.TransferReady(guest);

        Assert.Equal(["ready", "shared"], Library.Open(root, "u").Tasks.Select(t => t.Name).Order());
        // Both moved tasks leave the guest's home, including shared, which the account already
        // had, so only done stays.
        Assert.Equal(["done"], Library.Open(root, null).Tasks.Where(t => t.InHome).Select(t => t.Name));
        var copy = account.Tasks.Single(t => t.Name == "ready");
        Assert.Equal(ready.Id, copy.Id);
        // The account holds a copy with the same Id, not the guest's own object.
        Assert.NotSame(ready, copy);
    }
}
