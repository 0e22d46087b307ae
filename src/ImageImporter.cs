/*
 * Turns a mix of file and folder paths into a list of image tasks, off the calling thread. Folders
 * are expanded one level, and paths are made absolute, de-duplicated without regard to case and
 * sorted. PDFs are rendered page by page into PNGs in the cache folder. PNG, JPEG and WebP files
 * are used in place, with only their dimensions read, and other accepted formats are converted
 * into the cache. A file or page that fails yields a failed task instead of stopping the import.
 */
using System.IO;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;

namespace Brivizo;

public static class ImageImporter
{
    /// <summary>
    /// Runs the whole scan on the thread pool, so the caller's thread is not held during file I/O
    /// and rendering.
    /// </summary>
    public static Task<List<ImageTask>> Read(IEnumerable<string> paths, string cache)
        => Task.Run(() => ReadFiles(paths, cache));

    private static async Task<List<ImageTask>> ReadFiles(IEnumerable<string> paths, string cache)
    {
        // Directory.EnumerateFiles without a search option lists only a folder's top-level files.
        // Distinct runs on full paths, so a file named directly and also found through its folder
        // is imported once.
        var files = paths
            .SelectMany(path => Directory.Exists(path) ? Directory.EnumerateFiles(path) : [path])
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.CurrentCultureIgnoreCase);
        var tasks = new List<ImageTask>();
        foreach (var file in files)
        {
            // Missing files and extensions outside RasterConversion.Extensions are skipped
            // silently and produce no task at all.
            if (!File.Exists(file) || !RasterConversion.Extensions.Contains(Path.GetExtension(file))) continue;
            try
            {
                if (Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    tasks.AddRange(await PDF(file, cache));
                    continue;
                }
                if (new[] { ".png", ".jpg", ".jpeg", ".webp" }.Contains(Path.GetExtension(file).ToLowerInvariant()))
                {
                    var size = RasterConversion.Dimensions(file);
                    tasks.Add(new ImageTask { Name = Path.GetFileName(file), Source = file, Width = size.Width, Height = size.Height, Bytes = new FileInfo(file).Length });
                    continue;
                }
                // Any other accepted format is converted into the cache folder, and the task
                // points at the converted file rather than the original.
                var raster = await Task.Run(() => RasterConversion.Convert(file, cache));
                tasks.Add(new ImageTask { Name = Path.GetFileName(file), Source = raster.Source, Width = raster.Width, Height = raster.Height, Bytes = raster.Bytes });
            }
            catch (Exception error)
            {
                // An error here, including a PDF with no pages, becomes one failed task for the
                // whole file.
                tasks.Add(Failure(file, Path.GetFileName(file), error));
            }
        }
        return tasks;
    }

    private static ImageTask Failure(string source, string name, Exception e) => new()
    {
        Name = name,
        Source = source,
        State = TaskState.Failed,
        Error = "无法读取图片：" + e.Message
    };

    private static async Task<List<ImageTask>> PDF(string source, string cache)
    {
        Directory.CreateDirectory(cache);
        var document = await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(source));
        var result = new List<ImageTask>();
        if (document.PageCount == 0) throw new InvalidDataException("PDF 没有页面");
        for (uint index = 0; index < document.PageCount; index++)
        {
            // Page names are one-based, while PdfDocument page indices start at zero.
            var name = $"{Path.GetFileNameWithoutExtension(source)} - 第 {index + 1} 页.png";
            // A fresh GUID for each page keeps rendered files from clashing in the shared cache
            // folder.
            var target = Path.Combine(cache, Guid.NewGuid() + ".png");
            try
            {
                using var page = document.GetPage(index);
                // Page sizes are in 96-per-inch units, so scaling by 150/96 renders at 150 DPI;
                // for example, a 612-wide page becomes ceil(956.25) = 957 pixels.
                var width = Math.Ceiling(page.Size.Width * 150 / 96);
                var height = Math.Ceiling(page.Size.Height * 150 / 96);
                // NaN, infinite, empty, over 20,000 pixels on a side or over 100 million pixels in
                // total are refused before rendering, which also keeps the uint casts below in
                // range.
                if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0 || width > 20_000 || height > 20_000 || width * height > 100_000_000)
                    throw new InvalidDataException("PDF 页面尺寸过大，无法转换");
                using var memory = new InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(memory, new PdfPageRenderOptions
                {
                    DestinationWidth = (uint)width,
                    DestinationHeight = (uint)height,
                    BitmapEncoderId = Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId,
                    BackgroundColor = Color.FromArgb(255, 255, 255, 255)
                });
                using var reader = new DataReader(memory.GetInputStreamAt(0));
                // The checked cast makes a stream larger than uint can hold throw instead of
                // wrapping.
                var bytes = checked((uint)memory.Size);
                await reader.LoadAsync(bytes);
                var data = new byte[(int)bytes];
                reader.ReadBytes(data);
                await File.WriteAllBytesAsync(target, data);
                result.Add(new ImageTask { Name = name, Source = target, Width = (int)width, Height = (int)height, Bytes = data.Length });
            }
            catch (Exception error)
            {
                // A partly written PNG is removed so the cache keeps no orphan, and the failed
                // task points at the PDF itself.
                if (File.Exists(target)) File.Delete(target);
                result.Add(Failure(source, name, error));
            }
        }
        return result;
    }

}
