/*
 * Loads, converts and writes result images. Reads detect the format from the leading bytes. WebP
 * goes through the dwebp tool to a temporary PNG, and other formats decode through WPF with the
 * orientation metadata applied. Saving has two stages: PrepareResult writes a converted or copied
 * result to a GUID-named staging file beside the proposed path, then CommitResult renames it to
 * its final name under a collision policy. Save chains both stages. Encode and the other writers
 * also stage to temporary names, move into place and delete leftovers in finally blocks.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Brivizo;

public static class ImageFiles
{
	/// <summary>
	/// OnLoad caching decodes all pixels before the using block closes the stream, so the returned
	/// bitmap does not depend on the file. Only the first frame is used.
	/// </summary>
	private static BitmapSource ReadBitmap(string file)
	{
		using FileStream stream = File.OpenRead(file);
		BitmapSource bitmap = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
		// The default of 1 adds no transform. A missing query, or a NotSupportedException from
		// metadata access, leaves it at 1.
		int orientation = 1;
		try
		{
			if (bitmap is BitmapFrame { Metadata: BitmapMetadata metadata } && metadata.ContainsQuery("/app1/ifd/{ushort=274}"))
			{
				orientation = Convert.ToInt32(metadata.GetQuery("/app1/ifd/{ushort=274}"));
			}
		}
		catch (NotSupportedException)
		{
		}
		TransformGroup transformGroup = new TransformGroup();
		// Values 2 to 8 map to flips and rotations; for example, 6 rotates 90 degrees, so a
		// 4000x3000 frame comes back 3000x4000. Any other value falls through and leaves the group
		// empty.
		switch (orientation)
		{
		case 2:
			transformGroup.Children.Add(new ScaleTransform(-1.0, 1.0));
			break;
		case 3:
			transformGroup.Children.Add(new RotateTransform(180.0));
			break;
		case 4:
			transformGroup.Children.Add(new ScaleTransform(1.0, -1.0));
			break;
		case 5:
			transformGroup.Children.Add(new ScaleTransform(-1.0, 1.0));
			transformGroup.Children.Add(new RotateTransform(270.0));
			break;
		case 6:
			transformGroup.Children.Add(new RotateTransform(90.0));
			break;
		case 7:
			transformGroup.Children.Add(new ScaleTransform(-1.0, 1.0));
			transformGroup.Children.Add(new RotateTransform(90.0));
			break;
		case 8:
			transformGroup.Children.Add(new RotateTransform(270.0));
			break;
		}
		// Wrapping only when a transform exists returns the decoded frame itself for unrotated
		// images.
		if (transformGroup.Children.Count > 0)
		{
			bitmap = new TransformedBitmap(bitmap, transformGroup);
		}
		// Freezing makes the bitmap read-only, which also lets threads other than the decoding
		// thread use it.
		bitmap.Freeze();
		return bitmap;
	}

	/// <summary>
	/// Only the first 12 bytes are inspected: a RIFF header with WEBP at offset 8, a fixed
	/// eight-byte signature, or the leading bytes 255, 216, 255. Anything else, including a file
	/// shorter than 3 bytes, throws InvalidDataException.
	/// </summary>
	public static string ResultFormat(string path)
	{
		using FileStream input = File.OpenRead(path);
		Span<byte> buffer = stackalloc byte[12];
		int length = input.Read(buffer);
		if (length >= 12 && Encoding.ASCII.GetString(buffer[..4]) == "RIFF" && Encoding.ASCII.GetString(buffer.Slice(8, 4)) == "WEBP")
		{
			return "webp";
		}
		if (length >= 8 && buffer[..8].SequenceEqual(new byte[8] { 137, 80, 78, 71, 13, 10, 26, 10 }))
		{
			return "png";
		}
		if (length >= 3 && buffer[0] == byte.MaxValue && buffer[1] == 216 && buffer[2] == byte.MaxValue)
		{
			return "jpg";
		}
		throw new InvalidDataException("结果图片格式不支持");
	}

	/// <summary>
	/// Checks that the file ends as a complete image of the given format. PNG must end with a fixed
	/// 12-byte trailer, JPG must end with 255 then 217, and WebP must declare a RIFF size that fits
	/// in the file. Any other format, or a file below the minimum length, leaves valid false and
	/// throws.
	/// </summary>
	private static void VerifyDownloadedResult(string source, string format)
	{
		using FileStream fileStream = File.OpenRead(source);
		Span<byte> buffer = stackalloc byte[12];
		bool valid = false;
		if (format == "png" && fileStream.Length >= 20)
		{
			fileStream.Seek(-12L, SeekOrigin.End);
			fileStream.ReadExactly(buffer);
			valid = buffer.SequenceEqual(new byte[12]
			{
				0, 0, 0, 0, 73, 69, 78, 68, 174, 66,
				96, 130
			});
		}
		else if (format == "jpg" && fileStream.Length >= 4)
		{
			fileStream.Seek(-2L, SeekOrigin.End);
			fileStream.ReadExactly(buffer[..2]);
			valid = buffer[0] == byte.MaxValue && buffer[1] == 217;
		}
		else if (format == "webp" && fileStream.Length >= 20)
		{
			fileStream.Position = 4L;
			fileStream.ReadExactly(buffer[..4]);
			// The size counts the bytes after the 8-byte header: a size of 92 needs a file of at
			// least 100 bytes, so a truncated 60-byte file fails.
			uint riffSize = BinaryPrimitives.ReadUInt32LittleEndian(buffer[..4]);
			valid = riffSize >= 12 && (long)riffSize + 8 <= fileStream.Length;
		}
		if (!valid)
		{
			throw new InvalidDataException("结果已到期或下载失败");
		}
	}

	/// <summary>
	/// Without a workspace, a fresh directory is created and removed afterwards. With one, only the
	/// GUID-named PNG is deleted, so the caller's directory survives. Deleting in finally is fine
	/// because ReadBitmap has already loaded every pixel and closed the file.
	/// </summary>
	public static BitmapSource Read(string file, string? exportWorkspace = null)
	{
		if (ResultFormat(file) != "webp")
		{
			return ReadBitmap(file);
		}
		string workspace = exportWorkspace ?? WorkingFiles.NewDirectory();
		string png = Path.Combine(workspace, Guid.NewGuid() + ".png");
		try
		{
			WebPTools.Run("dwebp", "-quiet", file, "-o", png);
			return ReadBitmap(png);
		}
		finally
		{
			if (exportWorkspace == null)
			{
				WorkingFiles.RemoveDirectory(workspace);
			}
			else if (File.Exists(png))
			{
				File.Delete(png);
			}
		}
	}

	/// <summary>
	/// Suffixes always derive from the proposed name, not from the previous candidate. If a.png and
	/// a (1).png both exist, the loop tries a (1).png and returns a (2).png.
	/// </summary>
	public static string Unique(string proposed)
	{
		string candidate = proposed;
		for (int i = 1; File.Exists(candidate); i++)
		{
			candidate = Path.Combine(Path.GetDirectoryName(proposed)!, Path.GetFileNameWithoutExtension(proposed) + $" ({i})" + Path.GetExtension(proposed));
		}
		return candidate;
	}

	public static void Encode(BitmapSource image, string destination, string format, int quality, bool dpi300 = false)
	{
		// DPI is captured from the incoming image before the JPG flattening replaces it, so output
		// keeps the source DPI unless dpi300 forces 300.
		double dpiX = (dpi300 ? 300.0 : image.DpiX);
		double dpiY = (dpi300 ? 300.0 : image.DpiY);
		// WebP is produced from a PNG encoded beside the destination by a recursive call with
		// quality 100, which is handed to WebPTools.Encode. Both GUID-named intermediates are
		// deleted in finally, whether or not the move succeeded.
		if (format == "webp")
		{
			if (image.PixelWidth > OutputLimits.WebPMaxDimension || image.PixelHeight > OutputLimits.WebPMaxDimension)
			{
				throw new InvalidDataException("WebP 最大支持 16383 像素，请选择 PNG 或 JPG");
			}
			string png = Path.Combine(Path.GetDirectoryName(destination)!, Guid.NewGuid() + ".png");
			string webp = Path.Combine(Path.GetDirectoryName(destination)!, Guid.NewGuid() + ".webp");
			try
			{
				Encode(image, png, "png", 100, dpi300);
				WebPTools.Encode(png, webp, quality, dpiX, dpiY);
				File.Move(webp, destination);
			}
			finally
			{
				if (File.Exists(png))
				{
					File.Delete(png);
				}
				if (File.Exists(webp))
				{
					File.Delete(webp);
				}
			}
			return;
		}

		BitmapEncoder bitmapEncoder;
		if (format == "jpg")
		{
			// JPG has no alpha channel, so the image is drawn over a white rectangle and
			// transparent areas become white. The render target is at 96 DPI, so the rectangle's
			// units equal pixels.
			DrawingVisual drawingVisual = new DrawingVisual();
			using (DrawingContext drawingContext = drawingVisual.RenderOpen())
			{
				drawingContext.DrawRectangle(Brushes.White, null, new Rect(0.0, 0.0, image.PixelWidth, image.PixelHeight));
				drawingContext.DrawImage(image, new Rect(0.0, 0.0, image.PixelWidth, image.PixelHeight));
			}
			RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(image.PixelWidth, image.PixelHeight, 96.0, 96.0, PixelFormats.Pbgra32);
			renderTargetBitmap.Render(drawingVisual);
			image = renderTargetBitmap;
			// Clamping maps 0 to 1 and 150 to 100.
			bitmapEncoder = new JpegBitmapEncoder
			{
				QualityLevel = Math.Clamp(quality, 1, 100)
			};
		}
		else
		{
			if (!(format == "png"))
			{
				throw new NotSupportedException("输出格式无效");
			}
			bitmapEncoder = new PngBitmapEncoder();
		}
		// Copying into a new BitmapSource exists only to stamp dpiX and dpiY, since the render
		// target is fixed at 96. Stride rounds bits up to bytes: width 3 at 24 bits gives (72 + 7)
		// / 8 = 9. Checked arithmetic turns overflow into OverflowException instead of a wrong
		// buffer size.
		int stride = checked(image.PixelWidth * image.Format.BitsPerPixel + 7) / 8;
		byte[] pixels = new byte[checked(stride * image.PixelHeight)];
		image.CopyPixels(pixels, stride, 0);
		image = BitmapSource.Create(image.PixelWidth, image.PixelHeight, dpiX, dpiY, image.Format, image.Palette, pixels, stride);
		image.Freeze();
		bitmapEncoder.Frames.Add(BitmapFrame.Create(image));
		// With CreateNew plus a later move, the destination appears only once fully written. A
		// non-overwriting File.Move throws if the destination exists, and the temporary file is
		// then removed.
		string temporary = Path.Combine(Path.GetDirectoryName(destination)!, Guid.NewGuid() + ".tmp");
		try
		{
			using (FileStream stream = new FileStream(temporary, FileMode.CreateNew))
			{
				bitmapEncoder.Save(stream);
			}
			File.Move(temporary, destination);
		}
		finally
		{
			if (File.Exists(temporary))
			{
				File.Delete(temporary);
			}
		}
	}

	/// <summary>
	/// If CommitResult throws, the staging file is still present and is deleted here. After a
	/// successful move it no longer exists.
	/// </summary>
	public static string Save(string source, string proposed, OutputSettings output, FileCollisionPolicy collision = FileCollisionPolicy.KeepBoth)
	{
		string staging = PrepareResult(source, proposed, output);
		try
		{
			return CommitResult(staging, proposed, collision);
		}
		finally
		{
			if (File.Exists(staging))
			{
				File.Delete(staging);
			}
		}
	}

	/// <summary>
	/// The format "original" keeps the source's detected format. With consumeDownload, the source
	/// is verified against its own detected format. When the format is original and 300 DPI is off,
	/// the source is then moved rather than copied and no longer exists afterwards. On any failure
	/// the staging file is deleted and the exception rethrown.
	/// </summary>
	public static string PrepareResult(string source, string proposed, OutputSettings output, bool consumeDownload = false)
	{
		output.Validate();
		string format = ((output.Format == "original") ? ResultFormat(source) : output.Format);
		if (consumeDownload)
		{
			VerifyDownloadedResult(source, (output.Format == "original") ? format : ResultFormat(source));
		}
		// Staging sits in the proposed path's directory and carries the final extension, which
		// CommitResult reads back.
		string staging = Path.Combine(Path.GetDirectoryName(proposed)!, Guid.NewGuid() + "." + format);
		try
		{
			if (consumeDownload && output.Format == "original" && !output.Dpi300)
			{
				File.Move(source, staging);
			}
			else
			{
				WriteResult(source, staging, output, format);
			}
			return staging;
		}
		catch
		{
			if (File.Exists(staging))
			{
				File.Delete(staging);
			}
			throw;
		}
	}

	/// <summary>
	/// The extension is replaced when it differs from the format ignoring case, unless
	/// RasterConversion.IsJpegExtension accepts both. For example, "scan.PNG" with "png" stays,
	/// while "scan.png" with ".webp" becomes "scan.webp".
	/// </summary>
	public static string ResultDestination(string proposed, string format)
	{
		string extension = Path.GetExtension(proposed).TrimStart('.');
		string targetExtension = format.TrimStart('.');
		if (!extension.Equals(targetExtension, StringComparison.OrdinalIgnoreCase) && (!RasterConversion.IsJpegExtension(extension) || !RasterConversion.IsJpegExtension(targetExtension)))
		{
			return Path.ChangeExtension(proposed, targetExtension);
		}
		return proposed;
	}

	/// <summary>
	/// KeepBoth picks a free name through Unique, and Overwrite replaces an existing file. Any
	/// other policy moves without overwrite, so an existing file makes File.Move throw.
	/// </summary>
	public static string CommitResult(string staging, string proposed, FileCollisionPolicy collision)
	{
		string path = ResultDestination(proposed, Path.GetExtension(staging));
		if (collision == FileCollisionPolicy.KeepBoth)
		{
			path = Unique(path);
		}
		File.Move(staging, path, collision == FileCollisionPolicy.Overwrite);
		return path;
	}

	/// <summary>
	/// The cheapest path is chosen. Original without 300 DPI is a byte copy. Original with 300 DPI
	/// is a density rewrite through WebPTools or OriginalDensity. Anything else is a real
	/// conversion.
	/// </summary>
	private static string WriteResult(string source, string destination, OutputSettings output, string format)
	{
		if (output.Format == "original" && !output.Dpi300)
		{
			File.Copy(source, destination);
			return destination;
		}
		if (output.Format == "original" && format == "webp")
		{
			string staging = Path.Combine(Path.GetDirectoryName(destination)!, Guid.NewGuid() + ".webp");
			try
			{
				WebPTools.SetDensity(300.0, 300.0, source, staging);
				File.Move(staging, destination);
				return destination;
			}
			finally
			{
				if (File.Exists(staging))
				{
					File.Delete(staging);
				}
			}
		}

		if (output.Format == "original")
		{
			string staging = Path.Combine(Path.GetDirectoryName(destination)!, Guid.NewGuid() + ".tmp");
			try
			{
				File.WriteAllBytes(staging, OriginalDensity.With300Dpi(File.ReadAllBytes(source), format));
				File.Move(staging, destination);
				return destination;
			}
			finally
			{
				if (File.Exists(staging))
				{
					File.Delete(staging);
				}
			}
		}

		// These dimensions decide, before Read loads any pixels, whether WebP limits are exceeded
		// or whether JPG and PNG go to the large-image writer.
		var (width, height, _) = RasterConversion.Inspect(source);
		if (format == "webp" && OutputLimits.ExceedsWebP(width, height))
		{
			throw new InvalidDataException(OutputLimits.WebPMessage());
		}
		if ((format == "jpg" || format == "png") && RasterConversion.NeedsLargeImageEncoder(width, height))
		{
			RasterConversion.WriteLargeImage(source, destination, output);
			return destination;
		}
		// Passing the destination directory as the workspace keeps a WebP source's decoded PNG
		// beside the output and deletes only that file.
		BitmapSource image = Read(source, Path.GetDirectoryName(destination));
		Encode(image, destination, format, output.Quality, output.Dpi300);
		return destination;
	}

	/// <summary>
	/// This overload always picks a unique name, fully decodes and re-encodes the image, and keeps
	/// the source DPI.
	/// </summary>
	public static string Save(string source, string proposed, string format, int quality)
	{
		string destination = Unique(Path.ChangeExtension(proposed, format));
		Encode(Read(source), destination, format, quality);
		return destination;
	}
}
