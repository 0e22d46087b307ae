/*
 * Checks that WorkingFiles.Begin roots scratch folders at Scratch and then the process id under
 * the given folder. It also checks that NewDirectory hands out distinct empty folders there and
 * that RemoveDirectory deletes a folder with its contents.
 */
namespace Brivizo.Tests;

/// <summary>WorkingFiles keeps its scratch root in a static field: only this class calls Begin.</summary>
public sealed class WorkingFilesTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("brivizo-working-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void ScratchFoldersLiveUnderTheBegunRootAndLeaveWithTheScope()
    {
        var scratch = Path.Combine(root, "Scratch", Environment.ProcessId.ToString());
        using (WorkingFiles.Begin(root))
        {
            string first = WorkingFiles.NewDirectory(), second = WorkingFiles.NewDirectory();
            Assert.NotEqual(first, second);
            Assert.Equal([scratch, scratch], new[] { first, second }.Select(Path.GetDirectoryName));
            Assert.Empty(Directory.EnumerateFileSystemEntries(first));
            File.WriteAllText(Path.Combine(first, "part.png"), "x");
            // This deletes a folder that still holds a file.
            WorkingFiles.RemoveDirectory(first);
            Assert.False(Directory.Exists(first));
            // A folder already gone is left alone.
            WorkingFiles.RemoveDirectory(first);
            Assert.True(Directory.Exists(second));
        }
        // Disposing the Begin scope deletes the whole process scratch folder, including the second
        // folder, but keeps the root.
        Assert.False(Directory.Exists(scratch));
        Assert.True(Directory.Exists(root));
    }
}
