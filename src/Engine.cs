/*
 * Describes the downloadable upscaling engine and turns a request into backend process launches.
 * EngineManifest is read from engine.json beside the application. EnginePlan.For splits the
 * requested scale into one or two passes, each naming a backend, a model and a model folder. Start
 * builds a ProcessStartInfo for one pass and maps the backend name to the executable name used
 * inside the engine directory.
 */
using System.Diagnostics;

namespace Brivizo;
public sealed record EngineManifest(string Version, string File, string Sha256, long Size, string[] Mirrors)
{
    /// <summary>
    /// JSON property names are matched case-insensitively; the null-forgiving operator assumes the
    /// file holds an object.
    /// </summary>
    public static EngineManifest Bundled() => System.Text.Json.JsonSerializer.Deserialize<EngineManifest>(
        System.IO.File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "engine.json")),
        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
}

public sealed record EnginePass(string Executable, int Scale, string Model, string ModelDirectory);

public static class EnginePlan
{
    internal const string PhotoExecutable = "brivizo-engine-photo.exe";
    internal const string ArtExecutable = "brivizo-engine-art.exe";
    private const string PhotoBackend = "waifu2x-ncnn-vulkan.exe";
    private const string ArtBackend = "realesrgan-ncnn-vulkan.exe";

    public static EnginePass[] For(Parameters parameters)
    {
        parameters.Validate();
        // Scales above 4 are chained passes whose factors multiply: 8 becomes 4 then 2, and 16
        // becomes 4 then 4. Any other value throws.
        int[] passes = parameters.Scale switch
        {
            2 => [2],
            4 => [4],
            8 => [4, 2],
            16 => [4, 4],
            _ => throw new InvalidDataException("放大倍数无效")
        };
        // The photo style uses the noise level as its model name. Other styles use the 2x anime
        // video model for a 2x pass and the x4plus anime model for a 4x pass.
        return passes.Select(scale => parameters.Style == "photo"
            ? new EnginePass(PhotoBackend, scale, parameters.Noise.ToString(), "models-upconv_7_photo")
            : new EnginePass(ArtBackend, scale, scale == 2 ? "realesr-animevideov3" : "realesrgan-x4plus-anime", "models"))
            .ToArray();
    }

    public static ProcessStartInfo Start(string directory, string input, string output, EnginePass pass, int tile)
    {
        // Only the two known backend names are accepted. Each is launched under its renamed engine
        // executable.
        string executable = pass.Executable switch
        {
            PhotoBackend => PhotoExecutable,
            ArtBackend => ArtExecutable,
            _ => throw new InvalidDataException("引擎文件不完整，请重试")
        };
        var info = new ProcessStartInfo(Path.Combine(directory, executable))
        {
            WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true
        };
        // ArgumentList quotes each argument separately, so input, output and model paths
        // containing spaces arrive intact.
        foreach (string argument in new[] { "-i", input, "-o", output, "-s", pass.Scale.ToString(), "-n", pass.Model,
            "-m", Path.Combine(directory, pass.ModelDirectory), "-t", tile.ToString(), "-j", "1:1:1" })
            info.ArgumentList.Add(argument);
        return info;
    }
}
