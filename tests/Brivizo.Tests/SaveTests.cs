using ImageMagick;

namespace Brivizo.Tests;

/// <summary>What saving a result rests on: export settings, 300 DPI rewriting and the autosave queue.</summary>
public sealed class SaveTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("brivizo-save-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void ExportSettingsDensityAndPendingAutosaves()
    {
        var library = Library.Open(root, null);
        var webp = new OutputSettings("webp", 70, true);
        // Doubled, 8192 px would be 16384: past the WebP limit. 16383 px at 1× is still within it.
        var wide = new ImageTask { Width = 8192, Height = 10, Parameters = new(2), Output = webp };
        var edge = new ImageTask { Width = 16383, Height = 16383, Parameters = new(1), Output = webp };
        Assert.Equal(webp with { Format = "original" }, library.OutputFor(wide).ForExport(wide));
        Assert.Equal(webp, library.OutputFor(edge).ForExport(edge));
        var lossless = new OutputSettings("png", 70, true);
        Assert.Equal(lossless, lossless.ForExport(wide));

        using var image = new MagickImage(MagickColors.Red, 6, 4) { Density = new Density(72, DensityUnit.PixelsPerInch) };
        var png = OriginalDensity.With300Dpi(image.ToByteArray(MagickFormat.Png), "png");
        var jpeg = OriginalDensity.With300Dpi(image.ToByteArray(MagickFormat.Jpeg), "jpg");
        foreach (var bytes in new[] { png, jpeg })
        {
            using var back = new MagickImage(bytes);
            var dpi = back.Density.ChangeUnits(DensityUnit.PixelsPerInch);
            Assert.Equal((300d, 300d, 6u, 4u), (Math.Round(dpi.X), Math.Round(dpi.Y), back.Width, back.Height));
        }
        // The old 72 DPI pHYs is gone, and the JFIF header says 300 × 300 DPI beside the EXIF one.
        Assert.Single(System.Text.Encoding.ASCII.GetString(png).Split("pHYs").Skip(1));
        Assert.Equal(new byte[] { 1, 1, 0x2c, 1, 0x2c }, jpeg[13..18]);
        // Only PNG and JPEG are rewritten, even when the bytes are a PNG.
        Assert.Throws<InvalidDataException>(() => OriginalDensity.With300Dpi(image.ToByteArray(MagickFormat.Png), "webp"));

        ImageTask Done() => new() { Source = Path.Combine(root, "a.png"), State = TaskState.Complete };
        var pending = Done();
        library.Tasks.AddRange([pending, Done(), Done(), Done(), Done()]);
        library.Tasks[1].Saved = Path.Combine(root, "a_2x.png");
        library.Tasks[2].AutosaveEligible = false;
        library.Tasks[3].State = TaskState.Processing;
        library.Tasks[4].Source = "";
        Assert.Same(pending, Assert.Single(library.PendingAutosaves));
    }
}
