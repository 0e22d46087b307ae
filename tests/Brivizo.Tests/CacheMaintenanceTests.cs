/*
 * Checks that CacheMaintenance.Measure counts, and Clear deletes, only the library's thumbnails
 * and those online results under library/results whose saved copy has the same content. Both must
 * report the same byte total, and the source image is never touched.
 */
namespace Brivizo.Tests;

public sealed class CacheMaintenanceTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("brivizo-cache-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    string Write(string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ClearRemovesPreviewsAndOnlineResultsWithAnIdenticalSavedCopyOnly()
    {
        var library = Path.Combine(root, "library");
        var preview = Write("library/thumbnails/a.png", "preview");
        var original = Write("library/imports/original.png", "original");
        var cached = Write("library/results/cached.png", "result-1");
        var saved = Write("out/cached_2x.png", "result-1");
        var changed = Write("library/results/changed.png", "result-2");
        var changedSaved = Write("out/changed_2x.png", "edited!!");
        var offline = Write("library/results/offline.png", "result-3");
        var offlineSaved = Write("out/offline_2x.png", "result-3");
        var unsaved = Write("library/results/unsaved.png", "result-4");
        // Each item holds the source, the cached result, its saved copy and a flag that is false
        // in the offline row. Of the results, only the first row's qualifies.
        CacheMaintenance.Item[] items =
        [
            new(original, cached, saved, true),
            new(original, changed, changedSaved, true),
            new(original, offline, offlineSaved, false),
            new(original, unsaved, null, true),
            // A result outside the library's results folder is never removed, even with an identical saved copy.
            new(original, saved, cached, true)
        ];

        // The 15 bytes are the 7 of "preview" plus the 8 of "result-1" in cached.png. The changed
        // row's copy is also 8 bytes but differs, so equal size alone does not make a copy
        // identical.
        Assert.Equal(15, CacheMaintenance.Measure(library, items));
        Assert.Equal(15, CacheMaintenance.Clear(library, items));
        Assert.False(File.Exists(preview));
        Assert.False(File.Exists(cached));
        Assert.All(new[] { original, saved, changed, changedSaved, offline, offlineSaved, unsaved }, path => Assert.True(File.Exists(path), path));
        Assert.Equal(0, CacheMaintenance.Measure(library, items));
    }
}
