/*
 * Builds support diagnostics and keeps three pieces of app state: an error log, last-used task
 * settings and a thumbnail cache. SupportReport.Record appends redacted, length-capped messages to
 * a self-trimming error log, while Collect and CollectStorage assemble report text from runtime
 * details, log tails, recent task errors and folder sizes, with all log and error text passed
 * through Redact first. TaskSettings stores settings as validated JSON and replaces the file
 * through a temporary copy. ThumbnailCache returns preview bytes from memory, then disk, then
 * download, and shares one load among concurrent requests for the same key.
 */
using System.IO;

namespace Brivizo;

static class SupportReport
{
    /// <summary>
    /// Every other file in Logs is also read relative to BuildInfo.Root.
    /// </summary>
    const string ErrorLog = "support-errors.log";
    /// <summary>
    /// Once the error log grows past this size, Record cuts it down to its newest half (32 KiB).
    /// </summary>
    const int Limit = 64 * 1024;
    /// <summary>
    /// Serializes trim-and-append in Record so two threads in this process cannot interleave them.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// The order here sets the order of the log sections in Collect.
    /// </summary>
    static readonly string[] Logs =
    [
        ErrorLog,
        "startup-error.log",
        "image-import.log",
        "sync.log",
        "cloud-tasks.log",
        "engine-install-error.log",
        Path.Combine("Engine", "engine-install-error.log"),
        "engine-runtime.log"
    ];

    public static void Record(string area, string message)
    {
        lock (Gate)
        {
            var path = Path.Combine(BuildInfo.Root, ErrorLog);
            // ReadTail starts the kept text at a line boundary, so a 70,000-byte log becomes at
            // most 32 KiB of whole lines. If trimming fails, the message is still written.
            try { if (File.Exists(path) && new FileInfo(path).Length > Limit) File.WriteAllText(path, ReadTail(path, Limit / 2) + "\n"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            var text = Redact(message);
            // Redaction runs on the full message before the 4000-character cut, so patterns are
            // matched before any text is dropped.
            BuildInfo.WriteLog(ErrorLog, $"[{area}] {(text.Length > 4000 ? text[..4000] + "…" : text)}");
        }
    }

    public static string Collect(IEnumerable<ImageTask> tasks)
    {
        var output = new System.Text.StringBuilder("Brivizo 0.2 (Build 7)\n" +
            $"OS: {System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})\n" +
            $"Process: {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}; {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}\n");
        var hasLogs = false;
        foreach (var name in Logs)
        {
            // The error log gets an 8 KiB tail and the other logs 4 KiB. Missing or unreadable
            // files come back empty and are skipped.
            var content = ReadTail(Path.Combine(BuildInfo.Root, name), name == ErrorLog ? 8 * 1024 : 4 * 1024);
            if (content.Length == 0) continue;
            hasLogs = true;
            output.AppendLine().AppendLine($"[{name}]").AppendLine(Redact(content));
        }
        // Keeps only visible tasks with a non-blank error, newest first, up to 12.
        var active = tasks.Where(task => !task.Hidden && !string.IsNullOrWhiteSpace(task.Error)).OrderByDescending(task => task.Created).Take(12).ToArray();
        if (active.Length > 0)
        {
            output.AppendLine().AppendLine("[Current task errors]");
            foreach (var task in active)
            {
                var error = Redact(task.Error);
                output.AppendLine($"task={task.Id} fid={task.ServerId ?? "-"} {(error.Length > 1000 ? error[..1000] + "…" : error)}");
            }
        }
        // The placeholder line appears only when there are no log sections and no task errors.
        if (!hasLogs && active.Length == 0) output.AppendLine().AppendLine(L.T("暂无错误记录"));
        return output.ToString();
    }

    public static string CollectStorage()
    {
        var root = BuildInfo.Root;
        // Skipping reparse points keeps links and junctions from being followed or counted twice.
        var flat = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var recursive = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        // A missing folder throws DirectoryNotFoundException, which is an IOException, so it
        // counts as 0.
        static long size(string directory, EnumerationOptions options)
        {
            try { return new DirectoryInfo(directory).EnumerateFiles("*", options).Sum(file => file.Length); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
        }
        var output = new System.Text.StringBuilder("\n[Windows storage (MiB, logical file size)]\n");
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(root)!);
            // Integer division by 1048576 gives whole MiB.
            output.AppendLine($"Data drive {drive.Name} available: {drive.AvailableFreeSpace / 1048576:N0}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        var libraries = Array.Empty<string>();
        // A library is any immediate child folder of the root that holds a library.json.
        try { libraries = Directory.EnumerateDirectories(root, "*", flat).Where(directory => File.Exists(Path.Combine(directory, "library.json"))).ToArray(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        (string Label, long Bytes)[] rows =
        [
            ("Converted imports", size(Path.Combine(root, "imports"), recursive) + libraries.Sum(directory => size(Path.Combine(directory, "imports"), recursive))),
            ("Cached results", libraries.Sum(directory => size(Path.Combine(directory, "results"), recursive))),
            ("Previews", libraries.Sum(directory => size(Path.Combine(directory, "thumbnails"), recursive))),
            ("Offline engine", size(Path.Combine(root, "Engine"), recursive)),
            ("App scratch", size(Path.Combine(root, "Scratch"), recursive))
        ];
        // Sizes are printed in MiB with one decimal, so 5,242,880 bytes shows as 5.0.
        foreach (var (label, bytes) in rows) output.AppendLine($"{label}: {bytes / 1048576.0:N1}");
        return output.ToString();
    }
    /// <summary>
    /// Reads at most limit bytes from the end of the file. Sharing ReadWrite and Delete lets
    /// writers keep the file open meanwhile.
    /// </summary>
    static string ReadTail(string path, int limit)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var count = (int)Math.Min(stream.Length, limit);
            // Seek returns the new position, so any value above 0 means earlier bytes were
            // skipped.
            var truncated = stream.Seek(-count, SeekOrigin.End) > 0;
            var buffer = new byte[count];
            var read = stream.ReadAtLeast(buffer, count, false);
            // A cut tail drops its partial first line, which also avoids decoding a split UTF-8
            // sequence. Example: limit 4096 on a 10,000-byte file seeks to 5904; if the first
            // newline is at index 30, decoding starts at 31. With no newline at all, the result is
            // empty.
            var first = truncated ? Array.IndexOf(buffer, (byte)'\n', 0, read) + 1 : 0;
            return truncated && first == 0 ? "" : System.Text.Encoding.UTF8.GetString(buffer, first, read - first).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    static string Redact(string text)
    {
        // The temp folder and app-data paths are replaced before the profile, so if they sit
        // inside the profile they keep their own label. Empty values are skipped because
        // String.Replace throws on an empty search string.
        foreach (var (value, label) in new[] { (Path.GetTempPath(), "%TEMP%"), (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "%LOCALAPPDATA%"), (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "%USERPROFILE%") })
            if (value.Length > 0) text = text.Replace(Path.TrimEndingDirectorySeparator(value), label, StringComparison.OrdinalIgnoreCase);
        // URLs are removed before the email pattern runs, so credentials inside a URL are not left
        // partly visible.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"https?://[^\s<>""']+", "[URL]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Header values are blanked up to the end of the line.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?im)\b(authorization|cookie|set-cookie)\s*:\s*[^\r\n]*", "$1: [redacted]");
        // Example: "token=abc123;" becomes "token=[redacted];", because the value stops at
        // whitespace, a comma or a semicolon.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?i)\b(account|username|password|token|api[-_]?key|brivizo_sid)\s*[=:]\s*[^\s,;]+", "$1=[redacted]");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"[\w.%+-]+@[\w.-]+\.[\w-]+", "[email]");
        return MaskEngineNames(text);
    }

    /// <summary>
    /// Replaces two families of engine executable names with the generic labels engine-photo and
    /// engine-art, with or without ".exe".
    /// </summary>
    internal static string MaskEngineNames(string text)
    {
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?i)\bwaifu2x(?:-ncnn-vulkan)?(?:\.exe)?\b", "engine-photo");
        // The lookahead matches the short prefix only when that model suffix follows, and leaves
        // the suffix in place.
        return System.Text.RegularExpressions.Regex.Replace(text, @"(?i)\b(?:real[-_ ]?esrgan(?:-ncnn-vulkan)?|realesr(?=-animevideov3))(?:\.exe)?\b", "engine-art");
    }
}
public record TaskSettings(Parameters Parameters, OutputSettings Output)
{
    public static TaskSettings Load(string root, TaskSettings fallback)
    {
        var path = Path.Combine(root, "last-task-settings.json");
        if (!File.Exists(path)) return fallback;
        // The fallback is used only when the file is absent. JSON null, parse errors and
        // validation failures are thrown to the caller.
        var settings = System.Text.Json.JsonSerializer.Deserialize<TaskSettings>(File.ReadAllText(path)) ?? throw new InvalidDataException("上次设置无效");
        settings.Parameters.Validate();
        settings.Output.Validate();
        return settings;
    }

    public static void Migrate(string root, TaskSettings legacy)
    {
        // Writes the legacy settings only when no settings file exists, so saved settings are
        // never overwritten.
        if (!File.Exists(Path.Combine(root, "last-task-settings.json"))) legacy.Save(root);
    }

    public void Save(string root)
    {
        Parameters.Validate();
        Output.Validate();
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "last-task-settings.json");
        var replacement = path + ".tmp";
        // Writing to a temporary file and then moving it over the target means an interrupted
        // write leaves the previous file intact.
        File.WriteAllText(replacement, System.Text.Json.JsonSerializer.Serialize(this));
        File.Move(replacement, path, true);
    }

    public TaskSettings Allowed(bool paid)
    {
        // Unpaid use with Scale 8 or 16 gets a copy with Scale 4. Any other case returns this same
        // instance, so Scale 2 stays 2.
        return paid || Parameters.Scale is not (8 or 16) ? this : this with { Parameters = Parameters with { Scale = 4 } };
    }
}

public sealed class ThumbnailCache(string directory, Func<Uri, Task<byte[]>> download, Func<byte[], byte[]> preview)
{
    /// <summary>
    /// One Lazy per key, so concurrent Get calls share a single Load.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<Task<byte[]>>> pending = new();
    /// <summary>
    /// Holds up to 128 images and is guarded by locking on itself.
    /// </summary>
    readonly Dictionary<string, byte[]> memory = new();
    /// <summary>
    /// slots allows four downloads at once, and disk lets only one disk read, store or clear run at
    /// a time.
    /// </summary>
    readonly SemaphoreSlim slots = new(4), disk = new(1);
    /// <summary>
    /// Incremented on every clear. A load whose captured value differs from the current one skips
    /// storing, so a clear cannot be undone by files from older loads.
    /// </summary>
    int diskGeneration;
    /// <summary>
    /// A lazily counted total of cached bytes. Null forces a recount on the next Store.
    /// </summary>
    long? diskBytes;

    internal async Task<T> ClearDiskCache<T>(Func<T> clear)
    {
        await disk.WaitAsync().ConfigureAwait(false);
        try
        {
            Interlocked.Increment(ref diskGeneration);
            return await Task.Run(clear).ConfigureAwait(false);
        }
        finally { diskBytes = null; disk.Release(); }
    }

    public async Task<byte[]> Get(Uri url, string? identity = null)
    {
        API.Safe(url.ToString());
        // When identity is given, it alone forms the key, so different URLs can share one entry.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(identity ?? url.AbsoluteUri)));
        lock (memory) if (memory.TryGetValue(key, out var cached)) return cached;
        var generation = Volatile.Read(ref diskGeneration);
        // ExecutionAndPublication makes sure only one Load runs, even if GetOrAdd races and
        // creates extra Lazy objects.
        var load = pending.GetOrAdd(key, _ => new Lazy<Task<byte[]>>(() => Load(url, key, generation), LazyThreadSafetyMode.ExecutionAndPublication));
        // Removing by key-value pair drops only this Lazy, never a newer one added after it
        // finished.
        try { return await load.Value; }
        finally { pending.TryRemove(new KeyValuePair<string, Lazy<Task<byte[]>>>(key, load)); }
    }

    async Task<byte[]> Load(Uri url, string key, int generation)
    {
        var file = Path.Combine(directory, key + ".png");
        byte[]? image = null;
        await disk.WaitAsync();
        // Cached bytes also pass through preview. A missing or bad file falls through to download.
        try { image = preview(await File.ReadAllBytesAsync(file)); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or NotSupportedException or FormatException) { }
        finally { disk.Release(); }
        if (image is null)
        {
            await slots.WaitAsync();
            // Download and preview errors are not caught here, so they reach every caller waiting
            // on this key.
            try { image = preview(await download(url)); }
            finally { slots.Release(); }
            await disk.WaitAsync();
            // Store errors are ignored, and the image is still returned.
            try { if (generation == diskGeneration) await Store(file, image); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            finally { disk.Release(); }
        }
        lock (memory)
        {
            // At 128 entries, it removes whichever key the dictionary enumerates first.
            if (memory.Count >= 128) memory.Remove(memory.Keys.First());
            memory[key] = image;
        }
        return image;
    }

    async Task Store(string file, byte[] image)
    {
        Directory.CreateDirectory(directory);
        // Counted once and then kept up to date by adding each stored file.
        diskBytes ??= new DirectoryInfo(directory).EnumerateFiles("*.png")
            .Where(file => (file.Attributes & FileAttributes.ReparsePoint) == 0).Sum(file => file.Length);
        const long limit = 64 * 1024 * 1024;
        // Stops when the 64 MiB limit would be passed or the file already exists.
        if (diskBytes + image.Length > limit || File.Exists(file)) return;
        // A GUID makes the temporary name unique. The finally block deletes it if the move fails.
        var replacement = file + "." + Guid.NewGuid() + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(replacement, image);
            File.Move(replacement, file);
            diskBytes += image.Length;
        }
        finally { if (File.Exists(replacement)) File.Delete(replacement); }
    }
}
