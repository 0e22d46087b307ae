/*
 * Exercises RasterConversion on small generated images: Inspect reports size and kind, Dimensions
 * reports the upright size, and Convert writes a PNG into a cache folder. Each test instance owns
 * a fresh temp root that Dispose deletes recursively.
 */
using ImageMagick;

namespace Brivizo.Tests;

public sealed class RasterConversionTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("brivizo-raster-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>A 40 × 20 image, stored with the given EXIF orientation (0 for none).</summary>
    string Make(MagickFormat format, ushort orientation = 0, int frames = 1)
    {
        // A Guid name keeps every generated file distinct inside the shared root.
        var path = Path.Combine(root, $"{Guid.NewGuid():N}.{format.ToString().ToLowerInvariant()}");
        using var images = new MagickImageCollection();
        for (var frame = 0; frame < frames; frame++)
        {
            // Only the first frame is red, so a red pixel in a conversion shows that the first
            // frame was kept.
            var image = new MagickImage(frame == 0 ? MagickColors.Red : MagickColors.Blue, 40, 20);
            if (orientation != 0)
            {
                var exif = new ExifProfile();
                exif.SetValue(ExifTag.Orientation, orientation);
                image.SetProfile(exif);
                image.Orientation = (OrientationType)orientation;
            }
            images.Add(image);
        }
        images.Write(path, format);
        return path;
    }

    /// <summary>
    /// Orientation 6 swaps the sides of a JPEG to 20 × 40, and orientation 3 keeps 40 × 20. The
    /// TIFF with orientation 6 keeps 40 × 20 and is reported as png.
    /// </summary>
    [Theory]
    [InlineData(MagickFormat.Jpeg, 6, 20, 40, "jpg")]
    [InlineData(MagickFormat.Jpeg, 3, 40, 20, "jpg")]
    [InlineData(MagickFormat.WebP, 0, 40, 20, "webp")]
    [InlineData(MagickFormat.Tiff, 6, 40, 20, "png")]
    public void InspectReportsTheUprightSizeOfJpegsOnly(MagickFormat format, ushort orientation, int width, int height, string kind) =>
        Assert.Equal((width, height, kind), RasterConversion.Inspect(Make(format, orientation)));

    [Fact]
    public void ConvertWritesAnUprightFirstFramePngIntoTheCache()
    {
        var cache = Path.Combine(root, "cache");
        var jpeg = Make(MagickFormat.Jpeg, 6);
        // A JPEG kept in place gets the same upright size as its conversion.
        Assert.Equal((20, 40), RasterConversion.Dimensions(jpeg));
        var turned = RasterConversion.Convert(jpeg, cache);
        Assert.Equal((20, 40), (turned.Width, turned.Height));
        Assert.Equal(new FileInfo(turned.Source).Length, turned.Bytes);
        // Inspect gives 20 × 40 for the converted PNG, so the turn is in its pixels.
        Assert.Equal((20, 40, "png"), RasterConversion.Inspect(turned.Source));

        var gif = Make(MagickFormat.Gif, frames: 2);
        Assert.Equal((40, 20), RasterConversion.Dimensions(gif));
        var first = RasterConversion.Convert(gif, cache);
        Assert.Equal(cache, Path.GetDirectoryName(first.Source));
        using var images = new MagickImageCollection(first.Source);
        var image = Assert.Single(images);
        Assert.Equal((MagickFormat.Png, 40u, 20u), (image.Format, image.Width, image.Height));
        Assert.Equal(MagickColors.Red, image.GetPixels().GetPixel(0, 0).ToColor());
        Assert.Equal((40, 20), RasterConversion.Dimensions(first.Source));
        // One file per conversion: the JPEG and the GIF each left their own PNG in the cache.
        Assert.Equal(2, Directory.GetFiles(cache).Length);
    }
}
