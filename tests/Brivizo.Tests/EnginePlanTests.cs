/*
 * Checks EnginePlan.For, which splits a scale into engine passes, together with EnginePlan.Start,
 * which turns each pass into a process start for the style's executable.
 */
namespace Brivizo.Tests;

public class EnginePlanTests
{
    /// <summary>
    /// Scale 8 runs a 4× pass and then a 2× pass, and 16 runs two 4× passes, each keeping the
    /// noise. Art's 4× and 2× passes name different models, and photo accepts noise -1.
    /// </summary>
    [Theory]
    [InlineData(2, "photo", 1, "photo 2 1 models-upconv_7_photo")]
    [InlineData(4, "photo", -1, "photo 4 -1 models-upconv_7_photo")]
    [InlineData(8, "photo", 3, "photo 4 3 models-upconv_7_photo|photo 2 3 models-upconv_7_photo")]
    [InlineData(2, "art", 0, "art 2 realesr-animevideov3 models")]
    [InlineData(8, "art", 0, "art 4 realesrgan-x4plus-anime models|art 2 realesr-animevideov3 models")]
    [InlineData(16, "art", 2, "art 4 realesrgan-x4plus-anime models|art 4 realesrgan-x4plus-anime models")]
    public void PassesMultiplyToTheScaleAndStartTheStylesEngine(int scale, string style, int noise, string expected)
    {
        // The directory name holds a space, so a correct relative -m path also shows that
        // ArgumentList keeps each path as one whole argument.
        var directory = Path.Combine(Path.GetTempPath(), "engine dir");
        var passes = EnginePlan.For(new Parameters(scale, style, noise)).Select(pass =>
        {
            var start = EnginePlan.Start(directory, "in.png", "out.png", pass, 0);
            var arguments = start.ArgumentList.ToList();
            string after(string flag) => arguments[arguments.IndexOf(flag) + 1];
            // Each pass is reduced to the executable's style, the -s and -n values, and -m
            // relative to the directory. Photo passes the noise as -n and models-upconv_7_photo as
            // -m, while art passes a model name as -n and models as -m.
            return $"{Path.GetRelativePath(directory, start.FileName)["brivizo-engine-".Length..^".exe".Length]} {after("-s")} {after("-n")} {Path.GetRelativePath(directory, after("-m"))}";
        });
        Assert.Equal(expected, string.Join("|", passes));
    }

    /// <summary>
    /// Scale 3, style oil and noise 4 each fall outside what For accepts.
    /// </summary>
    [Theory]
    [InlineData(3, "photo", 0)]
    [InlineData(2, "oil", 0)]
    [InlineData(2, "photo", 4)]
    public void InvalidParametersAreRefused(int scale, string style, int noise) =>
        Assert.Throws<InvalidDataException>(() => EnginePlan.For(new Parameters(scale, style, noise)));
}
