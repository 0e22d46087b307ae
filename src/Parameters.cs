/*
 * Upscale settings: scale 2, 4, 8 or 16 maps to one to four passes, any other scale throws, and
 * scale 16 costs two credits.
 */
using System.IO;

namespace Brivizo;

public record Parameters(int Scale = 2, string Style = "photo", int Noise = 0)
{
    public int Passes => Scale switch
    {
        2 => 1,
        4 => 2,
        8 => 3,
        16 => 4,
        _ => throw new InvalidDataException("放大倍数无效")
    };

    public int Credits => Scale == 16 ? 2 : 1;

    public void Validate()
    {
        // Reading Passes rejects bad scales.
        _ = Passes;
        if (Noise is < -1 or > 3 || Style is not ("photo" or "art"))
            throw new InvalidDataException("放大参数无效");
    }
}
