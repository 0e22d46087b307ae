/*
 * Writes WebP files with the cwebp and webpmux tools in a WebP folder beside the app, and stamps
 * pixel density into an EXIF block. Encode converts a PNG with cwebp and then calls SetDensity on
 * the result in place. SetDensity builds EXIF bytes, attaches them with webpmux into a temporary
 * file and moves that file over the output. At exactly 300 by 300 DPI, the source's existing EXIF
 * chunk is found by walking the RIFF chunks and passed to OriginalDensity.Exif300; otherwise a
 * minimal new block is written.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Brivizo;

public static class WebPTools
{
private static string DirectoryPath => Path.Combine(AppContext.BaseDirectory, "WebP");

  public static void Run(string name, params string[] args)
  {
    ProcessStartInfo info = new(Path.Combine(DirectoryPath, name + ".exe"))
    {
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true
    };
    foreach (string value in args) info.ArgumentList.Add(value);
    using Process process = Process.Start(info) ?? throw new IOException("WebP 编码工具不可用，请使用完整便携包");
    // Both pipes are drained at the same time, before the wait, so a full buffer can't stall the
    // child; the text itself is discarded.
    Task<string> output = process.StandardOutput.ReadToEndAsync();
    Task<string> errors = process.StandardError.ReadToEndAsync();
    process.WaitForExit();
    Task.WhenAll(output, errors).GetAwaiter().GetResult();
    // Any non-zero exit code becomes one IOException; the tool's output isn't included.
    if (process.ExitCode != 0) throw new IOException("WebP 保存失败，请尝试 PNG 或 JPG");
  }

  public static void Encode(string png, string output, int quality, double dpiX, double dpiY)
  {
    // Quality is clamped, so 150 becomes 100. The "--" ends the options, so an input path that
    // starts with '-' is still read as the file.
    Run("cwebp", "-quiet", "-q", Math.Clamp(quality, 0, 100).ToString(), "-metadata", "all", "-o", output, "--", png);
    SetDensity(dpiX, dpiY, output, output);
  }

  public static void SetDensity(double x, double y, string source, string output)
  {
    string directory = Path.GetDirectoryName(output)!;
    // Unique names in the output's own folder keep the temporary files from clashing with each
    // other or with existing files.
    string exif = Path.Combine(directory, Guid.NewGuid() + ".exif");
    string temp = Path.Combine(directory, Guid.NewGuid() + ".webp");
    try
    {
      File.WriteAllBytes(exif, DensityMetadata(x, y, source));
      Run("webpmux", "-set", "exif", exif, source, "-o", temp);
      // File.Move throws if the target exists, so the in-place case deletes the original first;
      // the new file is already complete in temp at this point.
      if (source == output) File.Delete(output);
      File.Move(temp, output);
    }
    finally
    {
      // Runs on success and on failure, so no .exif or .webp leftovers remain.
      if (File.Exists(exif)) File.Delete(exif);
      if (File.Exists(temp)) File.Delete(temp);
    }
  }

  private static byte[] DensityMetadata(double x, double y, string source)
  {
    if (x == 300 && y == 300)
    {
      byte[] data = File.ReadAllBytes(source);
      // The 12-byte RIFF header is skipped. Each chunk is a 4-byte ASCII id, a 4-byte
      // little-endian size and a payload padded to even length, so a size of 7 advances 8+7+1 = 16
      // bytes.
      for (int offset = 12; offset <= data.Length - 8;)
      {
        uint size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + 4, 4));
        // A chunk that claims more bytes than remain is rejected, not read past the end.
        if (size > data.Length - offset - 8) throw new InvalidDataException("WebP 元数据无效");
        if (Encoding.ASCII.GetString(data, offset, 4) == "EXIF")
          return OriginalDensity.Exif300(data.AsSpan(offset + 8, (int)size).ToArray());
        offset += 8 + (int)size + ((int)size & 1);
      }
    }
    // Used when the density isn't 300 by 300 or no EXIF chunk exists.
    return ExifDensity(x, y);
  }

  /// <summary>
  /// Creates little-endian TIFF metadata for WebP density.
  /// </summary>
  public static byte[] ExifDensity(double x, double y)
  {
    // NaN, infinity, zero and negative densities are all rejected.
    if (!double.IsFinite(x) || !double.IsFinite(y) || x <= 0 || y <= 0)
      throw new InvalidDataException("图片 DPI 无效");
    using MemoryStream stream = new();
    using BinaryWriter writer = new(stream);
    // The six-byte EXIF prefix is followed by "II" (little-endian TIFF), magic 42, and 8, which is
    // the first directory's offset from the "II".
    writer.Write(Encoding.ASCII.GetBytes("Exif\0\0II"));
    writer.Write((ushort)42);
    writer.Write((uint)8);
    writer.Write((ushort)3);
    // XResolution and YResolution are RATIONAL (type 5) at offsets 8+2+3*12+4 = 50 and 58.
    // ResolutionUnit is SHORT (type 3), and its value 2 (inches) fits inline in the offset field.
    foreach ((ushort tag, ushort type, uint offset) in new (ushort, ushort, uint)[]
             {
               (282, 5, 50),
               (283, 5, 58),
               (296, 3, 2)
             })
    {
      writer.Write(tag); writer.Write(type); writer.Write((uint)1); writer.Write(offset);
    }
    // A next-directory offset of zero marks this as the only directory.
    writer.Write((uint)0);
    foreach (double density in new[] { x, y })
    {
      // Whole values are stored as n/1, and others are scaled by 1000: 72.5 becomes 72500/1000 and
      // 300 becomes 300/1. The numerator is capped at uint.MaxValue.
      uint denominator = Math.Round(density) == density ? 1u : 1000u;
      writer.Write((uint)Math.Round(Math.Min(uint.MaxValue, density * denominator)));
      writer.Write(denominator);
    }
    return stream.ToArray();
  }
}
