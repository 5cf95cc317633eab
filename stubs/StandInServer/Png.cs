// Stand-in for the PhotoRoom segment server (POST /v1/segment). No real service is reproduced:
// instead of a segmentation model it clears the plain background that touches the picture's edge.
// The picture (JPEG, PNG and the other formats StbImageSharp reads) is decoded by StbImageSharp;
// the answer is written here as an 8-bit RGBA PNG with System.IO.Compression (zlib).
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace StandInServer;

public sealed record RgbaImage(int Width, int Height, byte[] Pixels);

public static class Png
{
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];
    private static readonly uint[] CrcTable = BuildCrcTable();

    public static byte[] Encode(RgbaImage image)
    {
        using var png = new MemoryStream();
        png.Write(Signature);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, image.Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), image.Height);
        header[8] = 8; // bit depth
        header[9] = 6; // RGBA
        WriteChunk(png, "IHDR", header);

        using var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true))
        {
            var stride = image.Width * 4;
            for (var y = 0; y < image.Height; y++)
            {
                z.WriteByte(0); // filter: none
                z.Write(image.Pixels, y * stride, stride);
            }
        }
        WriteChunk(png, "IDAT", packed.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>
    /// Makes the plain background transparent: a flood fill starts at every border pixel whose colour
    /// is within <paramref name="tolerance"/> (per channel) of the top-left corner colour and spreads
    /// through 4-connected pixels that are equally close. Returns how many pixels were cleared.
    /// </summary>
    public static int RemoveEdgeBackground(RgbaImage image, int tolerance = 40)
    {
        int w = image.Width, h = image.Height;
        var p = image.Pixels;
        byte r0 = p[0], g0 = p[1], b0 = p[2], a0 = p[3];
        var seen = new bool[w * h];
        var stack = new int[w * h];
        var top = 0;

        bool Close(int i) =>
            Math.Abs(p[i * 4] - r0) <= tolerance && Math.Abs(p[i * 4 + 1] - g0) <= tolerance &&
            Math.Abs(p[i * 4 + 2] - b0) <= tolerance && Math.Abs(p[i * 4 + 3] - a0) <= tolerance;

        void Push(int i)
        {
            if (!seen[i] && Close(i))
            {
                seen[i] = true;
                stack[top++] = i;
            }
        }

        for (var x = 0; x < w; x++) { Push(x); Push((h - 1) * w + x); }
        for (var y = 0; y < h; y++) { Push(y * w); Push(y * w + w - 1); }

        var cleared = 0;
        while (top > 0)
        {
            var i = stack[--top];
            p[i * 4 + 3] = 0;
            cleared++;
            int x = i % w, y = i / w;
            if (x > 0) Push(i - 1);
            if (x < w - 1) Push(i + 1);
            if (y > 0) Push(i - w);
            if (y < h - 1) Push(i + w);
        }

        return cleared;
    }

    private static void WriteChunk(Stream s, string type, byte[] body)
    {
        Span<byte> four = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(four, body.Length);
        s.Write(four);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        s.Write(typeBytes);
        s.Write(body);
        var crc = Crc(0xFFFFFFFFu, typeBytes);
        crc = Crc(crc, body) ^ 0xFFFFFFFFu;
        BinaryPrimitives.WriteUInt32BigEndian(four, crc);
        s.Write(four);
    }

    private static uint Crc(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}
