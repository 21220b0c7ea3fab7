/*
 * Turns premultiplied BGRA pixels into the bytes of a PNG file. Encode first converts the pixels
 * into straight-alpha RGBA rows, each led by a filter byte, and then writes the signature, an IHDR
 * header, one zlib-compressed IDAT chunk and an empty IEND. Chunk frames each part with its length
 * and a CRC, and Crc builds its lookup table on first use.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Valberix.Windows.Fleet;

/// <summary>
/// The smallest PNG the installed entry's mark needs: 8-bit RGBA rows,
/// non-interlaced, with a CRC over each chunk. Alpha is unpremultiplied,
/// because a PNG carries straight alphas.
/// </summary>
internal static class Png
{
    /// <summary>
    /// Filled by the first call to Crc and reused after that.
    /// </summary>
    private static uint[]? table;

    /// <summary>Premultiplied BGRA pixels, <c>width</c> × <c>height</c>, in rows.</summary>
    public static byte[] Encode(byte[] bgra, int width, int height)
    {
        // Each row is one filter byte plus four bytes per pixel, so a width of 64 gives 257 bytes
        // per row.
        var rows = new byte[(width * 4 + 1) * height];

        for (var y = 0; y < height; y++)
        {
            rows[y * (width * 4 + 1)] = 0; // the row filter: None

            for (var x = 0; x < width; x++)
            {
                var source = (y * width + x) * 4;
                var target = y * (width * 4 + 1) + 1 + x * 4;
                var alpha = bgra[source + 3];

                // A fully transparent pixel gets zeroed colour, which also keeps the divisions
                // below from dividing by zero.
                if (alpha == 0)
                {
                    rows[target] = 0; rows[target + 1] = 0; rows[target + 2] = 0;
                }
                else
                {
                    // This undoes the premultiplication and swaps BGR into RGB order. For example,
                    // red 64 at alpha 128 gives 64*255/128 = 127. Min caps a channel that exceeds
                    // its alpha.
                    rows[target] = (byte)Math.Min(255, bgra[source + 2] * 255 / alpha);
                    rows[target + 1] = (byte)Math.Min(255, bgra[source + 1] * 255 / alpha);
                    rows[target + 2] = (byte)Math.Min(255, bgra[source] * 255 / alpha);
                }

                rows[target + 3] = alpha;
            }
        }

        using var output = new MemoryStream();

        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);

        // 8-bit RGBA (colour type 6), not interlaced.
        var header = new byte[13];

        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 6;
        Chunk(output, "IHDR", header);

        using var deflated = new MemoryStream();
        // leaveOpen keeps deflated readable after the zlib stream is disposed, and that disposal
        // flushes the final block before ToArray runs.
        using (var zlib = new ZLibStream(deflated, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(rows);

        Chunk(output, "IDAT", deflated.ToArray());

        Chunk(output, "IEND", Array.Empty<byte>());

        return output.ToArray();
    }

    private static void Chunk(Stream output, string type, byte[] data)
    {
        Span<byte> length = stackalloc byte[4];

        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        output.Write(length);

        // The CRC covers the type and the data but not the length.
        var checksummed = new byte[4 + data.Length];

        Encoding.ASCII.GetBytes(type).CopyTo(checksummed, 0);
        data.CopyTo(checksummed, 4);

        output.Write(checksummed);

        BinaryPrimitives.WriteUInt32BigEndian(length, Crc(checksummed));
        output.Write(length);
    }

    private static uint Crc(byte[] bytes)
    {
        if (table is null)
        {
            table = new uint[256];

            for (uint n = 0; n < 256; n++)
            {
                var c = n;

                for (var k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;

                table[n] = c;
            }
        }

        // The register starts at all ones and is inverted on return.
        var crc = 0xFFFFFFFF;

        foreach (var b in bytes)
            crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);

        return crc ^ 0xFFFFFFFF;
    }
}
