namespace Brivizo;

/// <summary>
/// Scratch folders for one run of the app, under the data root's Scratch folder. Begin holds them
/// for the process's life; disposing the scope removes what is left.
/// </summary>
public sealed class WorkingFiles : IDisposable
{
    static string scratch = Path.Combine(BuildInfo.Root, "Scratch", Environment.ProcessId.ToString());
    readonly string directory;

    WorkingFiles(string directory) => this.directory = directory;

    public static WorkingFiles Begin(string root)
    {
        scratch = Path.Combine(root, "Scratch", Environment.ProcessId.ToString());
        return new WorkingFiles(scratch);
    }

    /// <summary>A new, empty folder that the caller removes with RemoveDirectory.</summary>
    public static string NewDirectory()
    {
        var path = Path.Combine(scratch, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Deletes a folder and its contents; a folder in use or already gone is left alone.</summary>
    public static void RemoveDirectory(string path)
    {
        try { Directory.Delete(path, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose() => RemoveDirectory(directory);
}
