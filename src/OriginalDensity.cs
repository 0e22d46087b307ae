/*
 * Rewrites the resolution metadata of PNG or JPEG bytes so the image reports 300 dots per inch,
 * returning a new array without touching pixel data. For PNG, chunks are copied in order, every
 * pHYs chunk is dropped, a new pHYs chunk is placed right after IHDR, and an eXIf chunk is rebuilt
 * with a fresh CRC. For JPEG, header segments are copied while the JFIF density fields are patched
 * and an Exif APP1 payload is passed through Exif; a missing JFIF or Exif segment is added just
 * before the scan starts. Exif, used by both paths, appends a new first IFD with the resolution
 * tags at the end of the TIFF block, so existing offsets stay valid. Malformed or truncated input
 * raises InvalidDataException.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Brivizo
{
    public static class OriginalDensity
    {
        /// <summary>
        /// Only the exact strings "png" and "jpg" are handled; any other format string throws.
        /// </summary>
        public static byte[] With300Dpi(byte[] input, string format) => format switch
        {
            "png" => PNG(input),
            "jpg" => JPEG(input),
            _ => throw new InvalidDataException("原格式无法写入 DPI"),
        };

        private static byte[] PNG(byte[] input)
        {
            if (input.Length < 20) throw new InvalidDataException("PNG 文件不完整");
            using var output = new MemoryStream();
            output.Write(input, 0, 8);
            var written = false;
            // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, so a chunk
            // occupies length + 12 bytes.
            for (var offset = 8; offset < input.Length;)
            {
                // At least the 12 fixed bytes of a chunk must remain before the length field can
                // be trusted.
                if (offset > input.Length - 12) throw new InvalidDataException("PNG 文件不完整");
                var length = BinaryPrimitives.ReadUInt32BigEndian(input.AsSpan(offset, 4));
                // Comparing against the bytes left after the 12 fixed ones keeps the cast to int
                // and the later offset sum from leaving the array.
                if (length > (uint)(input.Length - offset - 12)) throw new InvalidDataException("PNG 数据无效");
                var total = (int)length + 12;
                var type = Encoding.ASCII.GetString(input, offset + 4, 4);
                // The CRC covers the chunk type and data, so a changed eXIf payload needs a new
                // CRC rather than a copy of the old one.
                if (type == "eXIf")
                {
                    var id = Encoding.ASCII.GetBytes("eXIf");
                    var payload = Exif300(input.AsSpan(offset + 8, (int)length).ToArray());
                    var chunk = id.Concat(payload).ToArray();
                    WritePNGChunk(output, chunk);
                }
                else if (type != "pHYs") output.Write(input, offset, total);
                // The new pHYs follows IHDR directly, so it comes before any other chunk copied
                // afterwards.
                if (type == "IHDR")
                {
                    // 21 bytes is 4 length + 4 type + 9 data + 4 CRC; the length field written
                    // next is the 9 data bytes.
                    var physical = new byte[21];
                    BinaryPrimitives.WriteUInt32BigEndian(physical.AsSpan(0, 4), 9);
                    Encoding.ASCII.GetBytes("pHYs").CopyTo(physical, 4);
                    BinaryPrimitives.WriteUInt32BigEndian(physical.AsSpan(8, 4), 11811);
                    BinaryPrimitives.WriteUInt32BigEndian(physical.AsSpan(12, 4), 11811);
                    // In the PNG pHYs layout, a unit byte of 1 means the two values above are per
                    // metre.
                    physical[16] = 1;
                    // Standard reflected CRC-32 over the 13 bytes of type and data, the same loop
                    // as WritePNGChunk.
                    var crc = 0xffffffffu;
                    foreach (var value in physical.AsSpan(4, 13))
                    {
                        crc ^= value;
                        for (var index = 0; index < 8; index++)
                            crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0u : 0xedb88320u);
                    }
                    BinaryPrimitives.WriteUInt32BigEndian(physical.AsSpan(17, 4), ~crc);
                    output.Write(physical);
                    written = true;
                }
                offset += total;
            }
            // Without an IHDR chunk no pHYs was written, so the output would carry no density.
            if (!written) throw new InvalidDataException("PNG 缺少图片信息");
            return output.ToArray();
        }

        public static byte[] Exif300(byte[] input)
        {
            // Input may come with or without the six-byte "Exif\0\0" header; Exif needs it, so it
            // is added for the call and removed again from the result.
            var hasHeader = input.Length >= 6 && Encoding.ASCII.GetString(input, 0, 6) == "Exif\0\0";
            var bytes = Exif(hasHeader ? input : Encoding.ASCII.GetBytes("Exif\0\0").Concat(input).ToArray());
            return hasHeader ? bytes : bytes.AsSpan(6).ToArray();
        }

        private static void WritePNGChunk(Stream output, byte[] content)
        {
            Span<byte> number = stackalloc byte[4];
            // The content starts with the 4-byte chunk type, which the length field does not
            // count, while the CRC below covers both type and data.
            BinaryPrimitives.WriteUInt32BigEndian(number, (uint)(content.Length - 4));
            output.Write(number);
            output.Write(content);
            var crc = 0xffffffffu;
            foreach (var value in content)
            {
                crc ^= value;
                for (var index = 0; index < 8; index++)
                    crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0u : 0xedb88320u);
            }
            BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
            output.Write(number);
        }

        private static byte[] JPEG(byte[] input)
        {
            if (input.Length < 4 || input[0] != 0xff || input[1] != 0xd8) throw new InvalidDataException("JPEG 数据无效");
            using var output = new MemoryStream();
            output.Write(input, 0, 2);
            var foundJfif = false;
            var foundExif = false;
            // Segments are copied one by one until a start-of-scan or end-of-image marker, after
            // which the rest is copied unparsed.
            for (var offset = 2; offset < input.Length;)
            {
                var markerStart = offset;
                if (input[offset++] != 0xff) throw new InvalidDataException("JPEG 数据无效");
                while (offset < input.Length && input[offset] == 0xff) offset++;
                if (offset >= input.Length) throw new InvalidDataException("JPEG 文件不完整");
                int marker = input[offset++];
                // Missing JFIF and Exif segments are inserted here, after all copied header
                // segments and before the scan data.
                if (marker == 0xda || marker == 0xd9)
                {
                    if (!foundJfif) WriteSegment(output, 0xe0, new byte[] { 0x4a, 0x46, 0x49, 0x46, 0, 1, 2, 1, 1, 0x2c, 1, 0x2c, 0, 0 });
                    if (!foundExif) WriteSegment(output, 0xe1, WebPTools.ExifDensity(300d, 300d));
                    output.Write(input, markerStart, input.Length - markerStart);
                    return output.ToArray();
                }
                // Restart markers and TEM carry no length field, so only the marker bytes are
                // copied.
                if ((marker >= 0xd0 && marker <= 0xd7) || marker == 0x01)
                {
                    output.Write(input, markerStart, offset - markerStart);
                    continue;
                }
                if (offset > input.Length - 2) throw new InvalidDataException("JPEG 文件不完整");
                var length = BinaryPrimitives.ReadUInt16BigEndian(input.AsSpan(offset, 2));
                // The length counts its own two bytes, so 2 is the minimum and the whole segment
                // must fit in the input.
                if (length < 2 || length > input.Length - offset) throw new InvalidDataException("JPEG 数据无效");
                var payload = input.AsSpan(offset + 2, length - 2).ToArray();
                // In JFIF the units byte sits at payload index 7 and the X and Y densities at 8–9
                // and 10–11 big-endian; 0x01 0x2c is 300, and unit 1 means dots per inch.
                if (marker == 0xe0 && payload.Length >= 14 &&
                    payload.AsSpan(0, 5).SequenceEqual("JFIF\0"u8))
                {
                    payload[7] = 1;
                    payload[8] = payload[10] = 1;
                    payload[9] = payload[11] = 0x2c;
                    foundJfif = true;
                }
                if (marker == 0xe1 && payload.Length >= 14 && Encoding.ASCII.GetString(payload, 0, 6) == "Exif\0\0")
                {
                    payload = Exif(payload);
                    foundExif = true;
                }
                WriteSegment(output, marker, payload);
                offset += length;
            }
            // Reached only if the input ends without a start-of-scan or end-of-image marker.
            throw new InvalidDataException("JPEG 缺少图像数据");
        }

        private static void WriteSegment(Stream output, int marker, byte[] payload)
        {
            // The 16-bit length field includes its own two bytes, so the payload can be at most
            // 0xfffd bytes (0xfffd + 2 = 0xffff).
            if (payload.Length > 0xfffd) throw new InvalidDataException("JPEG 元数据过大，无法写入 DPI");
            output.WriteByte(0xff);
            output.WriteByte((byte)marker);
            Span<byte> number = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(number, (ushort)(payload.Length + 2));
            output.Write(number);
            output.Write(payload);
        }

        private static byte[] Exif(byte[] payload)
        {
            var tiff = payload.AsSpan(6).ToArray();
            // TIFF byte order is "II" for little-endian or "MM" for big-endian; all reads and
            // writes below follow it.
            var little = tiff[0] == 0x49 && tiff[1] == 0x49;
            ushort U16(int offset) => little
                ? BinaryPrimitives.ReadUInt16LittleEndian(tiff.AsSpan(offset, 2))
                : BinaryPrimitives.ReadUInt16BigEndian(tiff.AsSpan(offset, 2));
            uint U32(int offset) => little
                ? BinaryPrimitives.ReadUInt32LittleEndian(tiff.AsSpan(offset, 4))
                : BinaryPrimitives.ReadUInt32BigEndian(tiff.AsSpan(offset, 4));
            // Builds a 12-byte IFD entry with count 1; a SHORT value (type 3) sits in the first
            // two bytes of the value field, other types fill all four.
            byte[] Entry(ushort tag, ushort type, uint value)
            {
                var bytes = new byte[12];
                Put16(bytes, 0, tag, little);
                Put16(bytes, 2, type, little);
                Put32(bytes, 4, 1, little);
                if (type == 3) Put16(bytes, 8, (ushort)value, little);
                else Put32(bytes, 8, value, little);
                return bytes;
            }

            if (!little && (tiff[0] != 0x4d || tiff[1] != 0x4d))
                throw new InvalidDataException("EXIF 数据无效");
            var first = U32(4);
            // The two-byte entry count at the first IFD offset must lie inside the block.
            if (first > tiff.Length - 2) throw new InvalidDataException("EXIF 数据无效");
            var directory = (int)first;
            var count = U16(directory);
            // The bound leaves room for count entries of 12 bytes plus the two-byte count and the
            // four-byte next-IFD pointer that is read later.
            if (count > (tiff.Length - directory - 6) / 12)
                throw new InvalidDataException("EXIF 数据无效");
            var entries = new SortedDictionary<ushort, byte[]>();
            for (var index = 0; index < count; index++)
            {
                var offset = directory + 2 + index * 12;
                var tag = U16(offset);
                // `and` binds tighter than `or`, so only tags 282, 283 and 296 (XResolution,
                // YResolution, ResolutionUnit) are dropped; all other entries keep their bytes and
                // any offsets in them.
                if (tag is < 282 or > 283 and not 296) entries[tag] = tiff.AsSpan(offset, 12).ToArray();
            }
            // The new IFD starts at the next even offset after the old data, which stays in place
            // so existing offsets still point at it.
            var align = tiff.Length + (tiff.Length & 1);
            // newDirectory is where the two RATIONAL values go, after the count, the entries plus
            // three new ones, and the next-IFD pointer; for a 101-byte block with 5 kept entries:
            // 102 + 2 + 96 + 4 = 204.
            var newDirectory = align + 2 + (entries.Count + 3) * 12 + 4;
            // Type 5 is RATIONAL, whose eight-byte value does not fit in the entry, so the entry
            // holds the offset of its 300/1 pair.
            entries[282] = Entry(282, 5, (uint)newDirectory);
            entries[283] = Entry(283, 5, (uint)(newDirectory + 8));
            // ResolutionUnit 2 means inches.
            entries[296] = Entry(296, 3, 2);
            var result = new byte[newDirectory + 16];
            tiff.CopyTo(result, 0);
            // The header's first-IFD offset now points at the new directory; the old one stays in
            // the bytes but is no longer referenced.
            Put32(result, 4, (uint)align, little);
            Put16(result, align, (ushort)entries.Count, little);
            var writeAt = align + 2;
            foreach (var entry in entries.Values)
            {
                entry.CopyTo(result, writeAt);
                writeAt += 12;
            }
            // The old IFD's next-IFD pointer is carried over so any following IFD chain stays
            // linked.
            Put32(result, writeAt, U32(directory + 2 + count * 12), little);
            Put32(result, newDirectory, 300, little);
            Put32(result, newDirectory + 4, 1, little);
            Put32(result, newDirectory + 8, 300, little);
            Put32(result, newDirectory + 12, 1, little);
            // The original six-byte header is put back in front of the rebuilt TIFF block.
            return payload.AsSpan(0, 6).ToArray().Concat(result).ToArray();
        }

        private static void Put16(byte[] bytes, int offset, ushort value, bool little)
        {
            if (little) BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(offset, 2), value);
            else BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(offset, 2), value);
        }

        private static void Put32(byte[] bytes, int offset, uint value, bool little)
        {
            if (little) BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset, 4), value);
            else BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(offset, 4), value);
        }
    }
}
