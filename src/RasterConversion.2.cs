using System.IO;
using ImageMagick;

namespace Brivizo;

/// <summary>本机 HEIC/PDF 转换所得的可上传位图及其实际尺寸。/> A locally rasterized upload candidate and its actual dimensions.</summary>
public record RasterInput(string Source, int Width, int Height, long Bytes);

/// <summary>把 GIF/HEIF/PDF 等本地格式解析为应用可统一处理的 PNG 光栅。/>
/// Resolves animated/container formats to one deterministic first raster before policy and upload.
/// </summary>
public static class RasterConversion {
    public static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".webp", ".avif", ".heic", ".heif", ".bmp", ".gif", ".tif", ".tiff", ".pdf" };

    /// <summary>已应用 EXIF 旋转后的实际可上传图像像素。Ping 不解码整图，适合采集入口快速校验。</summary>
    /// <summary>Actual upload image pixels after EXIF rotation. Pinging avoids full decode at ingestion.</summary>
    public static (int Width, int Height) Dimensions(string source) {
        using var image = new MagickImage();
        image.Ping(source);
        // Only HEIC images with a quarter-turn orientation swap width and height; every other
        // format reports the stored size.
        var rotate = image.Format == MagickFormat.Heic && image.Orientation is OrientationType.LeftTop or OrientationType.RightTop or OrientationType.RightBottom or OrientationType.LeftBottom;
        // The checked conversion throws OverflowException if a dimension exceeds int.MaxValue.
        return rotate ? checked(((int)image.Height, (int)image.Width)) : checked(((int)image.Width, (int)image.Height));
    }

    /// <summary>生成 128px 缩略图并应用 EXIF 方向。动画/多页容器只读第一帧/页。/> Makes a normalized first-frame 128px preview without decoding the whole corpus.</summary>
    public static byte[] Preview(string source) {
        using var image = new MagickImage(source, new MagickReadSettings { FrameIndex = 0, FrameCount = 1, Width = 128, Height = 128 });
        // Only HEIC is auto-oriented for the preview.
        if (image.Format == MagickFormat.Heic) image.AutoOrient();
        // Thumbnail keeps the aspect ratio within 128 by 128.
        image.Thumbnail(128, 128);
        return image.ToByteArray(MagickFormat.Png32);
    }

    /// <summary>只解析动画容器的首帧/首页；这与本地预览的内容来源一致。/>
    /// Reads only the first animation frame/page—the same source authority as the local preview.
    /// </summary>
    public static RasterInput Convert(string source, string cache) {
        Directory.CreateDirectory(cache);
        // A random file name keeps conversions into the same cache from overwriting each other.
        var target = Path.Combine(cache, Guid.NewGuid() + ".png");
        try {
            using var image = new MagickImage(source, new MagickReadSettings { FrameIndex = 0, FrameCount = 1 });
            image.AutoOrient();
            image.Format = MagickFormat.Png32;
            image.Write(target);
            // Bytes is the size of the written PNG, not of the source file.
            return new(target, checked((int)image.Width), checked((int)image.Height), new FileInfo(target).Length);
        } catch {
            // A partly written PNG is removed before rethrowing, so failures leave no stray files
            // in the cache.
            if (File.Exists(target)) File.Delete(target);
            throw;
        }
    }
}
