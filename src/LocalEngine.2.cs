/*
 * Enlarges an image by running the downloaded upscaling executables as child processes, in one or
 * more passes. Enlarge converts the source to PNG on an STA thread and runs each EnginePlan pass
 * through Run. It checks the size of each output, then moves the last result to output. Support
 * detection runs once as a background task, and the properties report its state.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Brivizo;

public sealed class LocalEngine
{
    readonly string directory;
    Task<bool>? supportCheck;
    public LocalEngine(string directory){this.directory=directory;}
    /// <summary>
    /// True before CheckSupport is first called, and while it runs.
    /// </summary>
    public bool SupportChecking=>supportCheck is null||!supportCheck.IsCompleted;
    public bool Supported=>supportCheck?.IsCompletedSuccessfully==true&&supportCheck.Result;
    public Task<bool> CheckSupport(bool refresh=false)
    {
        // Concurrent callers share the running task; refresh restarts only a finished check.
        if(supportCheck is null||(refresh&&supportCheck.IsCompleted))
            supportCheck=Task.Run(VulkanSupport.Detect);
        return supportCheck;
    }
    /// <summary>
    /// A .installing marker makes the engine unavailable even when every file is present.
    /// </summary>
    public bool Available=>!File.Exists(Path.Combine(directory,".installing"))&&Complete;
    public bool Complete=>File.Exists(Path.Combine(directory,"waifu2x-ncnn-vulkan.exe"))&&File.Exists(Path.Combine(directory,"realesrgan-ncnn-vulkan.exe"))&&new[]{"vcomp140.dll","models/realesr-animevideov3-x2.bin","models/realesr-animevideov3-x2.param","models/realesrgan-x4plus-anime.bin","models/realesrgan-x4plus-anime.param"}.All(f=>File.Exists(Path.Combine(directory,f)))&&new[]{"scale2.0x_model","noise0_scale2.0x_model","noise1_scale2.0x_model","noise2_scale2.0x_model","noise3_scale2.0x_model"}.All(model=>new[]{".bin",".param"}.All(extension=>File.Exists(Path.Combine(directory,"models-upconv_7_photo",model+extension))));

    public async Task Enlarge(ImageTask task,string output,CancellationToken cancel)
    {
        task.Parameters.Validate();
        if(!Available)throw new FileNotFoundException("本机引擎尚未下载，请先在设置中下载");
        cancel.ThrowIfCancellationRequested();
        // Intermediates go in a GUID-named directory beside output, which is removed recursively
        // whether the run succeeds or fails.
        var working=Path.Combine(Path.GetDirectoryName(output)!,Guid.NewGuid().ToString());
        Directory.CreateDirectory(working);
        try
        {
            var source=Path.Combine(working,"original.png");
            await STA(()=>{ImageFiles.Encode(ImageFiles.Read(task.Source),source,"png",100);return source;});
            var plan=EnginePlan.For(task.Parameters);
            var multiplier=1;
            for(var pass=0;pass<plan.Length;pass++)
            {
                cancel.ThrowIfCancellationRequested();
                var next=Path.Combine(working,$"pass-{pass}.png");
                // Tries tile 0 first, then retries once with tile 128 after any failure other than
                // cancellation or timeout.
                try{await Run(source,next,plan[pass],0,cancel);}
                catch(Exception e)when(e is not OperationCanceledException&&e is not TimeoutException)
                {
                    if(File.Exists(next))File.Delete(next);
                    await Run(source,next,plan[pass],128,cancel);
                }
                var size=await STA(()=>{var image=ImageFiles.Read(next);return(image.PixelWidth,image.PixelHeight);});
                multiplier*=plan[pass].Scale;
                // Scales compound: an 800x600 task with two 2x passes must give 1600x1200, then
                // 3200x2400.
                if(size.PixelWidth!=task.Width*multiplier||size.PixelHeight!=task.Height*multiplier)
                    throw new IOException("本机输出尺寸不正确");
                source=next;
            }
            cancel.ThrowIfCancellationRequested();
            // With an empty plan, the converted original.png itself becomes the output.
            File.Move(source,output);
        }finally{Directory.Delete(working,true);}
    }

    async Task Run(string input,string output,EnginePass pass,int tile,CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        var info=EnginePlan.Start(directory,input,output,pass,tile);
        using var process=Process.Start(info)??throw new IOException("无法启动本机引擎");
        var gate=new object();
        var errors=new Queue<string>();
        // Both pipes are drained into one queue that keeps the last 20 lines of either stream; the
        // lock is needed because the two readers run at once.
        async Task collect(StreamReader reader)
        {
            while(await reader.ReadLineAsync()is{} line)
            {
                lock(gate)
                {
                    errors.Enqueue(line);
                    while(errors.Count>20)errors.Dequeue();
                }
            }
        }
        var stderr=collect(process.StandardError);
        var stdout=collect(process.StandardOutput);
        using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(30));
        using var combined=CancellationTokenSource.CreateLinkedTokenSource(cancel,timeout.Token);
        // Caller cancellation or the 30-minute timeout kills the whole process tree.
        using var terminate=combined.Token.Register(()=>{try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}});
        try{await process.WaitForExitAsync(combined.Token);await Task.WhenAll(stderr,stdout);}
        catch(OperationCanceledException)
        {
            // Waits for the exit and for the readers, then reports a timeout only when the timeout
            // cancelled and the caller did not.
            if(!process.HasExited)process.Kill(true);
            await process.WaitForExitAsync();
            await Task.WhenAll(stderr,stdout);
            if(timeout.IsCancellationRequested&&!cancel.IsCancellationRequested)
                throw new TimeoutException("本机放大超过 30 分钟");
            throw;
        }
        if(process.ExitCode!=0)
        {
            // The readers have finished, so no lock is needed.
            var message=string.Join("\n",errors);
            BuildInfo.WriteLog("engine-runtime.log",$"{pass.Executable} exit={process.ExitCode} scale={pass.Scale} tile={tile}\n{message}");
            throw new IOException("本机放大失败："+message);
        }
    }

    public static Task<T> STA<T>(Func<T> body)
    {
        // WPF imaging objects need an STA thread; asynchronous continuations keep awaiting code
        // off that thread.
        var completion=new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread=new Thread(()=>
        {
            try{completion.SetResult(body());}
            catch(Exception e){completion.SetException(e);}
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
