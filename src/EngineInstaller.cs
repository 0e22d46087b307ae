/*
 * Downloads the engine archive named in the manifest, checks its SHA-256 hash and unpacks it into
 * the destination folder, reporting progress for each phase. Install tries each mirror in order
 * inside a staging folder beside the destination and stops at the first download whose hash
 * matches. It then writes an .installing marker, extracts, checks completeness with LocalEngine
 * and deletes the marker. Failures are logged through BuildInfo.WriteLog and wrapped in
 * EngineInstallFailure, which records the phase. User cancellation propagates unwrapped, and the
 * staging folder is deleted whether the install succeeds or fails.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace Brivizo;
public enum EngineInstallPhase { Download, Verify, Install }
public readonly record struct EngineInstallProgress(EngineInstallPhase Phase, double Fraction);
/// <summary>
/// Picks the user-facing message from the phase; any phase other than Download or Verify gets the
/// install message.
/// </summary>
public sealed class EngineInstallFailure(EngineInstallPhase phase, Exception innerException)
    : IOException(phase switch
    {
        EngineInstallPhase.Download => "引擎下载失败，请检查网络后重试",
        EngineInstallPhase.Verify => "引擎文件校验失败，请重试",
        _ => "引擎安装失败，请检查安装目录权限，或尝试安装到本机目录",
    }, innerException)
{
    public EngineInstallPhase Phase { get; } = phase;
}

public sealed class EngineInstaller
{
    /// <summary>
    /// The timeout is disabled because each mirror transfer gets its own 15-minute limit through a
    /// linked token.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly string destination;
    private readonly EngineManifest manifest;
    private const string LogName = "engine-install-error.log";

    public EngineInstaller(string destination, EngineManifest manifest)
    {
        this.destination = destination;
        this.manifest = manifest;
    }

    public EngineManifest Manifest => manifest;

    /// <summary>
    /// Converts bytes to decimal megabytes with one decimal place, e.g. 52,430,000 bytes gives 52.4
    /// MB.
    /// </summary>
    public string DownloadSizeText => $"{manifest.Size / 1_000_000.0:N1} MB";

    public string ErrorLogPath => Path.Combine(BuildInfo.Root, LogName);

    public async Task Install(IProgress<EngineInstallProgress> progress, CancellationToken cancellation)
    {
        string parent = Path.GetDirectoryName(destination)!;
        // A unique staging folder under the same parent keeps concurrent installs from sharing an
        // archive file.
        string work = Path.Combine(parent, ".engine-install-" + Guid.NewGuid());
        EngineInstallPhase phase = EngineInstallPhase.Download;
        // path tracks the file or folder currently being worked on, so failure logs name it.
        string path = work;
        try
        {
            if (manifest.Mirrors.Length == 0) throw new IOException("引擎下载地址无效");
            BuildInfo.WriteLog(LogName, $"start version={manifest.Version} destination={destination}");
            Directory.CreateDirectory(work);
            string archive = Path.Combine(work, "engine.zip");
            path = archive;
            Exception? mirrorFailure = null;
            foreach (string mirror in manifest.Mirrors)
            {
                cancellation.ThrowIfCancellationRequested();
                // The linked source is cancelled by either the caller's token or this mirror's
                // 15-minute limit.
                using var transfer = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                transfer.CancelAfter(TimeSpan.FromMinutes(15));
                Uri url = new(new Uri(mirror), manifest.File);
                try
                {
                    phase = EngineInstallPhase.Download;
                    progress.Report(new(phase, 0));
                    await Download(url, archive, progress, transfer.Token);
                    phase = EngineInstallPhase.Verify;
                    progress.Report(new(phase, 1));
                    await using (var stream = File.OpenRead(archive))
                    {
                        // ToHexString yields uppercase hex, so the manifest hash is compared
                        // ignoring case.
                        if (!Convert.ToHexString(await SHA256.HashDataAsync(stream, transfer.Token))
                            .Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("文件校验失败，请重试");
                    }
                    // Clears an earlier mirror's error so it is not thrown after a later mirror
                    // succeeds.
                    mirrorFailure = null;
                    break;
                }
                catch (Exception error) when (error is HttpRequestException or InvalidDataException ||
                                              error is OperationCanceledException &&
                                              !cancellation.IsCancellationRequested)
                {
                    // Only HTTP, hash and per-mirror timeout failures reach here and move on to
                    // the next mirror; a timeout is reported as TimeoutException. Any other
                    // exception, including caller cancellation, leaves the loop.
                    mirrorFailure = error is OperationCanceledException
                        ? new TimeoutException("引擎下载失败，请重试", error)
                        : error;
                    RecordFailure($"{phase} ({url.Host})", path, mirrorFailure);
                }
            }
            // When every mirror failed, the last failure is thrown and the outer handler wraps it
            // with the phase of that last attempt.
            if (mirrorFailure != null) throw mirrorFailure;
            cancellation.ThrowIfCancellationRequested();

            phase = EngineInstallPhase.Install;
            progress.Report(new(phase, 1));
            string root = Path.GetFullPath(destination);
            string installing = Path.Combine(root, ".installing");
            path = root;
            Directory.CreateDirectory(root);
            path = installing;
            // The marker is deleted only after the completeness check passes, so if it remains,
            // extraction did not finish.
            await File.WriteAllTextAsync(installing, manifest.Version, cancellation);
            path = root;
            // ZipFile extraction is synchronous, so it runs on the thread pool.
            await Task.Run(() => Extract(archive, root, cancellation), cancellation);
            cancellation.ThrowIfCancellationRequested();
            if (!new LocalEngine(root).Complete) throw new IOException("引擎文件不完整，请重试");
            cancellation.ThrowIfCancellationRequested();
            path = installing;
            File.Delete(installing);
            BuildInfo.WriteLog(LogName, $"install ok version={manifest.Version}");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Caller cancellation is rethrown unchanged, without logging or wrapping.
            throw;
        }
        catch (Exception error)
        {
            RecordFailure(phase.ToString(), path, error);
            throw new EngineInstallFailure(phase, error);
        }
        finally
        {
            try
            {
                // Cleanup errors are logged rather than thrown, so they cannot hide the install's
                // own outcome.
                if (Directory.Exists(work)) Directory.Delete(work, true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                RecordFailure("cleanup staging directory", work, error);
            }
        }
    }

    private static void Extract(string archive, string root, CancellationToken cancellation)
    {
        // The trailing separator stops the prefix check from accepting a sibling: for root C:\E\1,
        // the path C:\E\10\x does not start with C:\E\1\.
        string outputRoot = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        using var bundle = ZipFile.OpenRead(archive);
        foreach (ZipArchiveEntry item in bundle.Entries)
        {
            cancellation.ThrowIfCancellationRequested();
            string relative = item.FullName.Replace('/', Path.DirectorySeparatorChar);
            if (relative.Length == 0) continue;
            // Entries are resolved to full paths, so one named ..\x resolves outside root and is
            // rejected below.
            string output = Path.GetFullPath(Path.Combine(root, relative));
            if (!output.Equals(root, StringComparison.OrdinalIgnoreCase) &&
                !output.StartsWith(outputRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("引擎压缩包路径无效");
            try
            {
                // An entry with an empty Name ends in a slash and describes a directory.
                if (item.Name.Length == 0)
                {
                    Directory.CreateDirectory(output);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                item.ExtractToFile(output, true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Appends the target path so the logged message shows which file failed.
                throw new IOException(error.Message + "\n" + output, error);
            }
        }
    }

    private void RecordFailure(string phase, string path, Exception error)
    {
        // Logs the innermost exception's HRESULT as eight hex digits, followed by the full
        // exception text.
        BuildInfo.WriteLog(LogName,
            $"[{phase}] path={path} archive={manifest.File} HRESULT=0x{error.GetBaseException().HResult:X8}\n{error}");
    }

    private static async Task Download(Uri url, string archive, IProgress<EngineInstallProgress> progress,
        CancellationToken cancellation)
    {
        using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(cancellation);
        await using var output = File.Create(archive);
        long? length = response.Content.Headers.ContentLength;
        byte[] buffer = new byte[131_072];
        long received = 0;
        while (true)
        {
            int count;
            try
            {
                count = await input.ReadAsync(buffer, cancellation);
            }
            catch (IOException error)
            {
                // Read errors become HttpRequestException so that Install's filter counts them as
                // a mirror failure and tries the next mirror.
                throw new HttpRequestException(error.Message, error);
            }
            if (count == 0) break;
            await output.WriteAsync(buffer.AsMemory(0, count), cancellation);
            received += count;
            // Progress is reported only when Content-Length is known and positive, and is capped
            // at 1.
            if (length > 0) progress.Report(new(EngineInstallPhase.Download, Math.Min(1, received / (double)length)));
        }
    }
}
