namespace Brivizo;

/// <summary>
/// What "clear cache" may remove from a library folder: the previews under thumbnails, and cached
/// online results under results that have an identical saved copy. Originals, saved files and
/// offline results are never touched.
/// </summary>
public static class CacheMaintenance
{
    public sealed record Item(string Source, string? Result, string? Saved, bool RemoteCached);

    /// <summary>Bytes that Clear would remove now.</summary>
    public static long Measure(string libraryDirectory, IEnumerable<Item> items) =>
        Removable(libraryDirectory, items).Sum(file => file.Length);

    /// <summary>Deletes what Measure counts and returns the bytes removed; a file in use stays.</summary>
    public static long Clear(string libraryDirectory, IEnumerable<Item> items)
    {
        long removed = 0;
        foreach (var file in Removable(libraryDirectory, items).ToList())
        {
            try
            {
                var length = file.Length;
                file.Delete();
                removed += length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    static IEnumerable<FileInfo> Removable(string libraryDirectory, IEnumerable<Item> items)
    {
        // Reparse points are skipped so nothing outside the library folder is reached through a link.
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var thumbnails = new DirectoryInfo(Path.Combine(libraryDirectory, "thumbnails"));
        if (thumbnails.Exists)
            foreach (var file in thumbnails.EnumerateFiles("*.png", options)) yield return file;
        var results = Path.GetFullPath(Path.Combine(libraryDirectory, "results")) + Path.DirectorySeparatorChar;
        foreach (var item in items)
        {
            if (!item.RemoteCached || item.Result is null || item.Saved is null) continue;
            var result = new FileInfo(Path.GetFullPath(item.Result));
            if (!result.FullName.StartsWith(results, StringComparison.OrdinalIgnoreCase)
                || result.FullName.Equals(Path.GetFullPath(item.Saved), StringComparison.OrdinalIgnoreCase)
                || result.FullName.Equals(item.Source, StringComparison.OrdinalIgnoreCase)
                || !result.Exists || !Identical(result, new FileInfo(item.Saved))) continue;
            yield return result;
        }
    }

    static bool Identical(FileInfo first, FileInfo second)
    {
        if (!second.Exists || first.Length != second.Length) return false;
        try
        {
            using var a = first.OpenRead();
            using var b = second.OpenRead();
            var left = new byte[81920];
            var right = new byte[81920];
            int count;
            while ((count = a.ReadAtLeast(left, left.Length, false)) > 0)
                if (b.ReadAtLeast(right, count, false) != count || !left.AsSpan(0, count).SequenceEqual(right.AsSpan(0, count))) return false;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
