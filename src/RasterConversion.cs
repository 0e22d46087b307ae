/*
 * Uses Magick.NET to inspect, preview and convert the image types listed in Extensions. Every
 * ImageMagick call runs under the MagickGate lock, because WriteLargeImage changes process-wide
 * resource limits and the temp directory. Inspect pings only the header and reports
 * orientation-corrected size, and Dimensions returns just that size. NeedsLargeImageEncoder
 * decides when WriteLargeImage handles an export. Convert writes an oriented PNG into a cache
 * folder and returns its path, size and length.
 */
using System.IO;
using ImageMagick;

namespace Brivizo;

/// <summary>
/// Describes the converted PNG produced by Convert: its path, its pixel size after orientation and
/// its byte length.
/// </summary>
public record RasterInput(string Source, int Width, int Height, long Bytes);

/// <summary>Inspects, previews and converts desktop images to PNG.</summary>
public static class RasterConversion {
	/// <summary>
	/// Entries include the leading dot and match in any case, so ".JPG" is accepted.
	/// </summary>
	public static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase) {
		".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".webp", ".avif", ".heic", ".heif",
		".bmp", ".gif", ".tif", ".tiff", ".pdf"
	};
	static readonly object MagickGate = new();
	/// <summary>
	/// Caps of 256 MiB of memory and 12 GiB of disk; they are applied through Math.Min, so they
	/// only ever lower existing limits.
	/// </summary>
	const ulong LargeExportMemoryLimit = 256UL * 1024 * 1024;
	const ulong LargeExportDiskLimit = 12UL * 1024 * 1024 * 1024;
	static bool largeExportCacheConfigured;

	/// <summary>
	/// Accepts the extension with or without a dot and in any case: ".JFIF" becomes "jfif" and
	/// returns true.
	/// </summary>
	public static bool IsJpegExtension(string extension) =>
		extension.TrimStart('.').ToLowerInvariant() is "jpg" or "jpeg" or "jpe" or "jfif";

	public static (int Width, int Height, string Format) Inspect(string source) {
		lock (MagickGate) {
			using var image = new MagickImage();
			image.Ping(source);
			// Only JPEG orientations that swap axes count, so a 4000×3000 JPEG tagged RightTop is
			// reported as 3000 wide and 4000 high.
			bool rotates = image.Format == MagickFormat.Jpeg &&
				image.Orientation is OrientationType.LeftTop or OrientationType.RightTop
					or OrientationType.RightBottom or OrientationType.LeftBottom;
			string format = image.Format switch {
				MagickFormat.Jpeg => "jpg",
				MagickFormat.WebP => "webp",
				_ => "png"
			};
			// The checked casts throw OverflowException if a dimension exceeds int.MaxValue.
			return (checked((int)(rotates ? image.Height : image.Width)),
				checked((int)(rotates ? image.Width : image.Height)), format);
		}
	}

	/// <summary>
	/// Actual upload image pixels after EXIF rotation, the size Inspect reports and ImageFiles
	/// reads. Pinging avoids full decode at ingestion.
	/// </summary>
	public static (int Width, int Height) Dimensions(string source) {
		var (width, height, _) = Inspect(source);
		return (width, height);
	}

	/// <summary>Whether an export exceeds 16,384 px on a side or 64 MP in total.</summary>
	public static bool NeedsLargeImageEncoder(int width, int height) =>
		width > 16384 || height > 16384 || (long)width * height > 67108864L;

	public static void WriteLargeImage(string source, string destination, OutputSettings output) {
		lock (MagickGate) {
			// The limits are set once per process; the flag is read and set inside the lock.
			if (!largeExportCacheConfigured) {
				ResourceLimits.Memory = Math.Min(ResourceLimits.Memory, LargeExportMemoryLimit);
				ResourceLimits.Disk = Math.Min(ResourceLimits.Disk, LargeExportDiskLimit);
				largeExportCacheConfigured = true;
			}
			// Keeps the previous temp location so the finally block can restore it, using the
			// system temp path when the variable is unset.
			string originalTemp = Environment.GetEnvironmentVariable("MAGICK_TEMPORARY_PATH") ?? Path.GetTempPath();
			// Pixel cache spill files go beside the destination, so the disk cap applies on that
			// volume.
			MagickNET.SetTempDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
			try {
				// Only the first frame is read, so a multi-page PDF or an animated GIF exports a
				// single image.
				using var image = new MagickImage(source, new MagickReadSettings {
					FrameIndex = 0,
					FrameCount = 1
				});
				// Auto-orientation applies only to JPEG, which matches Inspect's reported size for
				// other formats.
				if (image.Format == MagickFormat.Jpeg) image.AutoOrient();
				var format = output.Format == "jpg" ? MagickFormat.Jpeg : MagickFormat.Png;
				if (format == MagickFormat.Jpeg) {
					// JPEG cannot store alpha, so transparent areas are flattened onto white
					// before encoding.
					if (image.HasAlpha) {
						image.BackgroundColor = MagickColors.White;
						image.Alpha(AlphaOption.Remove);
					}
					// Quality is clamped to 1–100, so 0 becomes 1 and 150 becomes 100.
					image.Quality = (uint)Math.Clamp(output.Quality, 1, 100);
				}
				if (output.Dpi300) {
					image.Density = new Density(300, 300, DensityUnit.PixelsPerInch);
					// An existing EXIF profile gets matching 300 dpi resolution tags with unit 2
					// (inches in EXIF), so viewers that read EXIF agree with Density.
					if (format == MagickFormat.Jpeg && image.GetExifProfile() is IExifProfile exif) {
						exif.SetValue(ExifTag.XResolution, new Rational(300U));
						exif.SetValue(ExifTag.YResolution, new Rational(300U));
						exif.SetValue(ExifTag.ResolutionUnit, (ushort)2);
						image.SetProfile(exif);
					}
				}
				image.Write(destination, format);
			} finally {
				MagickNET.SetTempDirectory(originalTemp);
			}
		}
	}

	public static byte[] Preview(string source) {
		lock (MagickGate) {
			// The 128 size in the read settings is a decoding hint; Thumbnail then fits the image
			// within 128×128 keeping its aspect ratio, and the result is returned as PNG bytes.
			using var image = new MagickImage(source, new MagickReadSettings {
				FrameIndex = 0,
				FrameCount = 1,
				Width = 128,
				Height = 128
			});
			if (image.Format == MagickFormat.Jpeg) image.AutoOrient();
			image.Thumbnail(128, 128);
			return image.ToByteArray(MagickFormat.Png);
		}
	}

	public static RasterInput Convert(string source, string cache) {
		Directory.CreateDirectory(cache);
		// A GUID file name keeps concurrent conversions into the same cache from colliding.
		string destination = Path.Combine(cache, Guid.NewGuid() + ".png");
		lock (MagickGate) {
			try {
				using var image = new MagickImage(source, new MagickReadSettings {
					FrameIndex = 0,
					FrameCount = 1
				});
				// Orientation is applied for every format here, and the returned size is taken
				// after it.
				image.AutoOrient();
				image.Format = MagickFormat.Png;
				image.Write(destination);
				return new(destination, checked((int)image.Width), checked((int)image.Height),
					new FileInfo(destination).Length);
			} catch {
				// A partially written PNG is deleted before the original exception is rethrown.
				if (File.Exists(destination)) File.Delete(destination);
				throw;
			}
		}
	}
}
