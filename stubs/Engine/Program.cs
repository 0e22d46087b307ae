// Stands in for the two offline upscaling engine executables (brivizo-engine-photo.exe and
// brivizo-engine-art.exe): it takes the arguments EnginePlan.Start passes and writes the input
// enlarged by -s as a PNG, using WPF imaging instead of a model.
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Brivizo;

public static class Program
{
    private static readonly string[] Options = ["-i", "-o", "-s", "-n", "-m", "-t", "-j"];

    [STAThread]
    public static int Main(string[] args)
    {
        var values = new Dictionary<string, string>();
        for (int index = 0; index < args.Length; index += 2)
        {
            if (!Options.Contains(args[index]) || index + 1 == args.Length)
                return Fail(1, $"invalid argument: {args[index]}");
            values[args[index]] = args[index + 1];
        }
        if (!values.TryGetValue("-i", out string? input) || !values.TryGetValue("-o", out string? output))
            return Fail(1, "usage: -i input -o output -s scale [-n model] [-m modeldir] [-t tile] [-j threads]");
        if (!int.TryParse(values.GetValueOrDefault("-s"), out int scale) || scale < 1)
            return Fail(1, $"invalid scale: {values.GetValueOrDefault("-s")}");
        // The -t value is only checked to be a non-negative number, and the -n, -m and -j values
        // are never read, so the image comes out scaled the same whatever model, model folder,
        // tile size or thread count is passed.
        if (values.TryGetValue("-t", out string? tile) && (!int.TryParse(tile, out int size) || size < 0))
            return Fail(1, $"invalid tile size: {tile}");
        try
        {
            BitmapSource image;
            using (FileStream stream = File.OpenRead(input))
                image = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(new TransformedBitmap(image, new ScaleTransform(scale, scale))));
            using FileStream file = File.Create(output);
            encoder.Save(file);
        }
        catch (Exception error)
        {
            return Fail(2, $"{input} -> {output}: {error.Message}");
        }
        return 0;
    }

    private static int Fail(int code, string message)
    {
        Console.Error.WriteLine(message);
        return code;
    }
}
