using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Brivizo;

/// <summary>
/// Reads, converts and saves result images, writing through temporary files in the destination
/// folder so a target name never holds a partly written file.
/// </summary>
public static class ImageFiles
{
	private static BitmapSource ReadBitmap(string file)
	{
		using FileStream stream = File.OpenRead(file);
		BitmapSource value = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
		// 1 means no transform; any value outside 2 to 8, or a missing or unreadable tag, also
		// leaves the image as decoded.
		int degrees = 1;
		try
		{
			// Some decoders do not support metadata queries and throw NotSupportedException; the
			// image is then used unrotated.
			if (value is BitmapFrame { Metadata: BitmapMetadata metadata } && metadata.ContainsQuery("/app1/ifd/{ushort=274}"))
			{
				degrees = Convert.ToInt32(metadata.GetQuery("/app1/ifd/{ushort=274}"));
			}
		}
		catch (NotSupportedException)
		{
		}
		TransformGroup transformGroup = new TransformGroup();
		switch (degrees)
		{
		// Transform group children apply in order, so the mirror runs before the rotation in cases
		// 5 and 7.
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
		if (transformGroup.Children.Count > 0)
		{
			value = new TransformedBitmap(value, transformGroup);
		}
		// Frozen so the bitmap can be used from a thread other than the one that decoded it.
		value.Freeze();
		return value;
	}

	/// <summary>
	/// Detects the format from the leading bytes, not the extension; a file shorter than a
	/// signature or with none of these throws.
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
		if (length >= 8 && ((ReadOnlySpan<byte>)buffer[..8]).SequenceEqual(new byte[8] { 137, 80, 78, 71, 13, 10, 26, 10 }))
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
	/// Checks the file's tail or declared size. A short file or a format other than these three
	/// always fails.
	/// </summary>
	private static void VerifyDownloadedResult(string source, string format)
	{
		using FileStream fileStream = File.OpenRead(source);
		Span<byte> span = stackalloc byte[12];
		bool flag = false;
		if (format == "png" && fileStream.Length >= 20)
		{
			fileStream.Seek(-12L, SeekOrigin.End);
			fileStream.ReadExactly(span);
			flag = ((ReadOnlySpan<byte>)span).SequenceEqual(new byte[12]
			{
				0, 0, 0, 0, 73, 69, 78, 68, 174, 66,
				96, 130
			});
		}
		else if (format == "jpg" && fileStream.Length >= 4)
		{
			fileStream.Seek(-2L, SeekOrigin.End);
			fileStream.ReadExactly(span[..2]);
			flag = span[0] == byte.MaxValue && span[1] == 217;
		}
		else if (format == "webp" && fileStream.Length >= 20)
		{
			fileStream.Position = 4L;
			fileStream.ReadExactly(span[..4]);
			uint num = BinaryPrimitives.ReadUInt32LittleEndian(span[..4]);
			// The size field at offset 4 excludes its first 8 bytes: a value of 1000 needs a file
			// of at least 1008 bytes.
			flag = num >= 12 && (long)num + 8 <= fileStream.Length;
		}
		if (!flag)
		{
			throw new InvalidDataException("结果已到期或下载失败");
		}
	}

	/// <summary>
	/// WebP is decoded to a temporary PNG first. With a caller workspace only that PNG is removed,
	/// since the folder belongs to the caller.
	/// </summary>
	public static BitmapSource Read(string file, string? exportWorkspace = null)
	{
		if (ResultFormat(file) != "webp")
		{
			return ReadBitmap(file);
		}
		string text = exportWorkspace ?? WorkingFiles.NewDirectory();
		string text2 = Path.Combine(text, Guid.NewGuid() + ".png");
		try
		{
			WebPTools.Run("dwebp", "-quiet", file, "-o", text2);
			return ReadBitmap(text2);
		}
		finally
		{
			if (exportWorkspace == null)
			{
				WorkingFiles.RemoveDirectory(text);
			}
			else if (File.Exists(text2))
			{
				File.Delete(text2);
			}
		}
	}

	/// <summary>
	/// Suffixes always build on the proposed name: "photo.png" becomes "photo (1).png", then "photo
	/// (2).png", never "photo (1) (1).png".
	/// </summary>
	public static string Unique(string proposed)
	{
		string text = proposed;
		for (int i = 1; File.Exists(text); i++)
		{
			text = Path.Combine(Path.GetDirectoryName(proposed)!, Path.GetFileNameWithoutExtension(proposed) + $" ({i})" + Path.GetExtension(proposed));
		}
		return text;
	}

	public static void Encode(BitmapSource image, string destination, string format, int quality, bool dpi300 = false)
	{
		double dpiX = (dpi300 ? 300.0 : image.DpiX);
		double dpiY = (dpi300 ? 300.0 : image.DpiY);
		if (format == "webp")
		{
			if (image.PixelWidth > 16383 || image.PixelHeight > 16383)
			{
				throw new InvalidDataException("WebP 最大支持 16383 像素，请选择 PNG 或 JPG");
			}
			// Both temporaries sit beside the destination, and the final move fails if the
			// destination already exists.
			string text = Path.Combine(Path.GetDirectoryName(destination)!, Guid.NewGuid() + ".png");
			string text2 = Path.Combine(Path.GetDirectoryName(destination)!, Guid.NewGuid() + ".webp");
			try
			{
				Encode(image, text, "png", 100, dpi300);
				WebPTools.Encode(text, text2, quality, dpiX, dpiY);
				File.Move(text2, destination);
			}
			finally
			{
				if (File.Exists(text))
				{
					File.Delete(text);
				}
				if (File.Exists(text2))
				{
					File.Delete(text2);
				}
			}
			return;
		}

		BitmapEncoder bitmapEncoder;
		if (format == "jpg")
		{
			// JPEG has no alpha, so the image is drawn over white; transparent pixels come out
			// white.
			DrawingVisual drawingVisual = new DrawingVisual();
			using (DrawingContext drawingContext = drawingVisual.RenderOpen())
			{
				drawingContext.DrawRectangle(Brushes.White, null, new Rect(0.0, 0.0, image.PixelWidth, image.PixelHeight));
				drawingContext.DrawImage(image, new Rect(0.0, 0.0, image.PixelWidth, image.PixelHeight));
			}
			// At 96 DPI one device-independent unit is one pixel, so the rectangles above match
			// the pixel size exactly.
			RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(image.PixelWidth, image.PixelHeight, 96.0, 96.0, PixelFormats.Pbgra32);
			renderTargetBitmap.Render(drawingVisual);
			image = renderTargetBitmap;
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
		// Stride rounds bits up to whole bytes: width 1001 at 24 bpp gives (24024 + 7) / 8 = 3003.
		// Checked arithmetic throws on very large images.
		int num = checked(image.PixelWidth * image.Format.BitsPerPixel + 7) / 8;
		byte[] array = new byte[checked(num * image.PixelHeight)];
		image.CopyPixels(array, num, 0);
		// Rebuilt so the encoder writes the chosen DPI instead of the 96 from rendering.
		image = BitmapSource.Create(image.PixelWidth, image.PixelHeight, dpiX, dpiY, image.Format, image.Palette, array, num);
		image.Freeze();
		bitmapEncoder.Frames.Add(BitmapFrame.Create(image));
		string text3 = Path.Combine(Path.GetDirectoryName(destination)!, Guid.NewGuid() + ".tmp");
		try
		{
			using (FileStream stream = new FileStream(text3, FileMode.CreateNew))
			{
				bitmapEncoder.Save(stream);
			}
			File.Move(text3, destination);
		}
		finally
		{
			if (File.Exists(text3))
			{
				File.Delete(text3);
			}
		}
	}

	/// <summary>
	/// The staging file is removed on failure; after a successful commit it no longer exists.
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

	public static string PrepareResult(string source, string proposed, OutputSettings output, bool consumeDownload = false)
	{
		output.Validate();
		// The staging name takes the target extension, which CommitResult later reads back to
		// choose the final one.
		string fileExtension = ((output.Format == "original") ? ResultFormat(source) : output.Format);
		if (consumeDownload)
		{
			VerifyDownloadedResult(source, (output.Format == "original") ? fileExtension : ResultFormat(source));
		}
		string staging = Path.Combine(Path.GetDirectoryName(proposed)!, Guid.NewGuid() + "." + fileExtension);
		try
		{
			// Only an unchanged original with no DPI change is moved, which consumes the download;
			// every other path writes a new file.
			if (consumeDownload && output.Format == "original" && !output.Dpi300)
			{
				File.Move(source, staging);
			}
			else
			{
				WriteResult(source, staging, output, fileExtension);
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

	public static string ResultDestination(string proposed, string format)
	{
		string text = Path.GetExtension(proposed).TrimStart('.');
		string text2 = format.TrimStart('.');
		// Case-insensitive, and two JPEG spellings count as equal, so "a.jpeg" stays while "a.png"
		// with webp becomes "a.webp".
		if (!text.Equals(text2, StringComparison.OrdinalIgnoreCase) && (!RasterConversion.IsJpegExtension(text) || !RasterConversion.IsJpegExtension(text2)))
		{
			return Path.ChangeExtension(proposed, text2);
		}
		return proposed;
	}

	public static string CommitResult(string staging, string proposed, FileCollisionPolicy collision)
	{
		string path = ResultDestination(proposed, Path.GetExtension(staging));
		if (collision == FileCollisionPolicy.KeepBoth)
		{
			path = Unique(path);
		}
		// Under any policy other than KeepBoth or Overwrite, an existing file makes the move
		// throw.
		File.Move(staging, path, collision == FileCollisionPolicy.Overwrite);
		return path;
	}

	private static string WriteResult(string source, string destination, OutputSettings output, string format)
	{
		if (output.Format == "original" && !output.Dpi300)
		{
			File.Copy(source, destination);
			return destination;
		}
		if (output.Format == "original" && format == "webp")
		{
			string text = Path.Combine(Path.GetDirectoryName(destination)!, Guid.NewGuid() + ".webp");
			try
			{
				WebPTools.SetDensity(300.0, 300.0, source, text);
				File.Move(text, destination);
				return destination;
			}
			finally
			{
				if (File.Exists(text))
				{
					File.Delete(text);
				}
			}
		}

		if (output.Format == "original")
		{
			string text2 = Path.Combine(Path.GetDirectoryName(destination)!, Guid.NewGuid() + ".tmp");
			try
			{
				File.WriteAllBytes(text2, OriginalDensity.With300Dpi(File.ReadAllBytes(source), format));
				File.Move(text2, destination);
				return destination;
			}
			finally
			{
				if (File.Exists(text2))
				{
					File.Delete(text2);
				}
			}
		}

		(int width, int height, string) tuple = RasterConversion.Inspect(source);
		int width = tuple.width;
		int height = tuple.height;
		if (format == "webp" && OutputLimits.ExceedsWebP(width, height))
		{
			throw new InvalidDataException(OutputLimits.WebPMessage());
		}
		if ((format == "jpg" || format == "png") && RasterConversion.NeedsLargeImageEncoder(width, height))
		{
			RasterConversion.WriteLargeImage(source, destination, output);
			return destination;
		}
		BitmapSource image = Read(source, Path.GetDirectoryName(destination));
		Encode(image, destination, format, output.Quality, output.Dpi300);
		return destination;
	}

	public static string Save(string source, string proposed, string format, int quality)
	{
		string text = Unique(Path.ChangeExtension(proposed, format));
		Encode(Read(source), text, format, quality);
		return text;
	}
}
