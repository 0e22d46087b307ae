/*
 * Runs the bundled upscaling executables on one image and reports whether the machine can use
 * them. Enlarge first re-encodes the source to a PNG in a fresh working directory. It then feeds
 * each pass from EnginePlan.For through Run, which starts the process, keeps its recent output
 * lines, and enforces cancellation and a 30-minute limit. Each pass's output becomes the next
 * pass's input after a size check. Support detection is cached in one shared task that
 * CheckSupport starts lazily.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace Brivizo;

public sealed class LocalEngine
{
    private readonly string directory;
    /// <summary>
    /// This task is null until CheckSupport first runs and is shared by every later caller.
    /// </summary>
    private Task<bool>? supportCheck;
    public LocalEngine(string directory)
    {
        this.directory = directory;
    }
    /// <summary>
    /// True both before any check has started and while a check is still running.
    /// </summary>
    public bool SupportChecking => supportCheck is null || !supportCheck.IsCompleted;
    /// <summary>
    /// Only a check that completed without fault and returned true counts; a faulted or cancelled
    /// check reads as unsupported.
    /// </summary>
    public bool Supported => supportCheck is { IsCompletedSuccessfully: true } && supportCheck.Result;
    public Task<bool> CheckSupport(bool refresh = false)
    {
        // A refresh restarts detection only after the previous task has finished. During a running
        // check it returns that same task.
        if (supportCheck is null || refresh && supportCheck.IsCompleted)
        {
            supportCheck = Task.Run(VulkanSupport.Detect);
        }
        return supportCheck;
    }
    /// <summary>
    /// An ".installing" marker makes the engine unavailable even when every file is present.
    /// </summary>
    public bool Available => !File.Exists(Path.Combine(directory, ".installing")) && Complete;
    public bool Complete => File.Exists(Path.Combine(directory, EnginePlan.PhotoExecutable)) &&
        File.Exists(Path.Combine(directory, EnginePlan.ArtExecutable)) &&
        new[] { "vcomp140.dll", "models/realesr-animevideov3-x2.bin", "models/realesr-animevideov3-x2.param",
            "models/realesrgan-x4plus-anime.bin", "models/realesrgan-x4plus-anime.param" }
            .All(f => File.Exists(Path.Combine(directory, f))) &&
        new[] { "scale2.0x_model", "noise0_scale2.0x_model", "noise1_scale2.0x_model",
            "noise2_scale2.0x_model", "noise3_scale2.0x_model" }
            .All(model => new[] { ".bin", ".param" }.All(extension =>
                File.Exists(Path.Combine(directory, "models-upconv_7_photo", model + extension))));
    public async Task Enlarge(ImageTask task, string output, CancellationToken cancel)
    {
        task.Parameters.Validate();
        if (!Available)
        {
            throw new FileNotFoundException("本机引擎尚未下载，请先在设置中下载");
        }
        cancel.ThrowIfCancellationRequested();
        string working = WorkingFiles.NewDirectory();
        try
        {
            string source = Path.Combine(working, "original.png");
            // Runs on a dedicated STA thread and normalizes any readable input into a PNG for the
            // engine.
            await STA(() =>
            {
                ImageFiles.Encode(ImageFiles.Read(task.Source), source, "png", 100);
                return source;
            });
            EnginePass[] plan = EnginePlan.For(task.Parameters);
            int multiplier = 1;
            for (int pass = 0; pass < plan.Length; pass++)
            {
                cancel.ThrowIfCancellationRequested();
                string passOutput = Path.Combine(working, $"pass-{pass}.png");
                // A failed attempt with tile 0 is retried once with tile 128, after any partial
                // output is deleted. Cancellation and the timeout are not retried.
                try
                {
                    await Run(source, passOutput, plan[pass], 0, cancel);
                }
                catch (Exception ex) when (ex is not OperationCanceledException and not TimeoutException)
                {
                    if (File.Exists(passOutput))
                    {
                        File.Delete(passOutput);
                    }
                    await Run(source, passOutput, plan[pass], 128, cancel);
                }
                (int width, int height, string) result = await Task.Run(() => RasterConversion.Inspect(passOutput), cancel);
                // The multiplier accumulates pass scales. For a 100x80 task with scales 2 then 2,
                // pass 0 must give 200x160 and pass 1 must give 400x320. Any mismatch aborts.
                multiplier *= plan[pass].Scale;
                if (result.width != task.Width * multiplier || result.height != task.Height * multiplier)
                {
                    throw new IOException("本机输出尺寸不正确");
                }
                // Each input is deleted once its pass output checks out, so the original PNG goes
                // after pass 0.
                File.Delete(source);
                source = passOutput;
            }
            cancel.ThrowIfCancellationRequested();
            // File.Move throws if the output already exists. The working directory is removed
            // either way.
            File.Move(source, output);
        }
        finally
        {
            WorkingFiles.RemoveDirectory(working);
        }
    }
    private async Task Run(string input, string output, EnginePass pass, int tile, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        ProcessStartInfo info = EnginePlan.Start(directory, input, output, pass, tile);
        using Process process = Process.Start(info) ?? throw new IOException("无法启动本机引擎");
        // Both streams feed one queue trimmed to the last 20 lines. The gate lock is needed
        // because the two readers run concurrently. Draining both streams keeps the process from
        // stalling on a full pipe.
        Queue<string> errors = new();
        var gate = new object();
        Task reading(StreamReader reader)
        {
            return consume(reader);
            async Task consume(StreamReader reader)
            {
                for (string? line; (line = await reader.ReadLineAsync()) != null;)
                {
                    lock (gate)
                    {
                        errors.Enqueue(line);
                        while (errors.Count > 20)
                        {
                            errors.Dequeue();
                        }
                    }
                }
            }
        }
        var stderr = reading(process.StandardError);
        var stdout = reading(process.StandardOutput);
        using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(30));
        using CancellationTokenSource combined = CancellationTokenSource.CreateLinkedTokenSource(cancel, timeout.Token);
        // Cancellation or the timeout kills the whole process tree. An InvalidOperationException
        // from a process that is already gone is ignored.
        using var terminate = combined.Token.Register(() =>
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(true);
                }
            }
            catch (InvalidOperationException)
            {
            }
        });
        try
        {
            await process.WaitForExitAsync(combined.Token);
            await Task.WhenAll(stderr, stdout);
        }
        catch (OperationCanceledException)
        {
            // The process is killed, awaited without a token and drained before rethrowing. It
            // surfaces as TimeoutException only when the caller's own token was not cancelled.
            if (!process.HasExited)
            {
                process.Kill(true);
            }
            await process.WaitForExitAsync();
            await Task.WhenAll(stderr, stdout);
            if (timeout.IsCancellationRequested && !cancel.IsCancellationRequested)
            {
                throw new TimeoutException("本机放大超过 30 分钟");
            }
            throw;
        }
        // On a non-zero exit, the collected lines are logged and an IOException is thrown, which
        // Enlarge treats as retryable.
        if (process.ExitCode != 0)
        {
            string detail = string.Join("\n", errors);
            BuildInfo.WriteLog("engine-runtime.log", $"{Path.GetFileName(info.FileName)} exit={process.ExitCode} scale={pass.Scale} tile={tile}\n{detail}");
            throw new IOException("本机放大失败：exit=" + process.ExitCode);
        }
    }
    /// <summary>
    /// Runs body on a new STA thread and exposes its result or exception as a task.
    /// RunContinuationsAsynchronously stops awaiting code from continuing on that thread inside
    /// SetResult.
    /// </summary>
    public static Task<T> STA<T>(Func<T> body)
    {
        TaskCompletionSource<T> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread thread = new(() =>
        {
            try
            {
                completion.SetResult(body());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
