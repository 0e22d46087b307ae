namespace Brivizo;

/// <summary>
/// Where the app keeps its data, and the plain-text logs that the support report reads.
/// </summary>
public static class BuildInfo
{
    static readonly object Gate = new();

    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brivizo");

    /// <summary>
    /// Appends a timestamped entry to Root\name. Called from background threads and from catch
    /// and finally blocks, so a failed write is dropped instead of thrown.
    /// </summary>
    public static void WriteLog(string name, string text)
    {
        try
        {
            var path = Path.Combine(Root, name);
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"{DateTimeOffset.Now:O} {text}\n");
            }
        }
        catch (Exception) { }
    }
}
