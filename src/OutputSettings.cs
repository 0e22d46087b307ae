using System.IO;

namespace Brivizo
{
    public record OutputSettings(string Format = "original", int Quality = 90, bool Dpi300 = false)
    {
        public void Validate()
        {
            if (Format is not ("original" or "png" or "jpg" or "webp") || Quality is < 0 or > 100)
                throw new InvalidDataException("输出设置无效");
        }

        /// <summary>
        /// Always true for any settings value.
        /// </summary>
        public bool Supported => true;

        /// <summary>
        /// The settings a task's result is exported with: WebP that the enlarged image would
        /// outgrow falls back to the original format.
        /// </summary>
        public OutputSettings ForExport(ImageTask task) =>
            OutputLimits.ExceedsWebP(task.Width, task.Height, task.Parameters.Scale, this) ? this with { Format = "original" } : this;
    }

    public static class OutputLimits
    {
        public const int WebPMaxDimension = 16383;
        /// <summary>An image that is already at its final size.</summary>
        public static bool ExceedsWebP(int width, int height) => ExceedsWebP(width, height, 1);

        /// <summary>
        /// The long multiply keeps a large width or height times scale from overflowing int before
        /// the comparison.
        /// </summary>
        public static bool ExceedsWebP(int width, int height, int scale) =>
            (long)width * scale > WebPMaxDimension || (long)height * scale > WebPMaxDimension;

        /// <summary>
        /// The limit applies only when WebP output is chosen. "original" is never checked here.
        /// </summary>
        public static bool ExceedsWebP(int width, int height, int scale, OutputSettings output) =>
            output.Format == "webp" && ExceedsWebP(width, height, scale);

        public static string WebPMessage() => L.T("WebP 最大支持 16383 像素，请选择 PNG 或 JPG");
    }
}
