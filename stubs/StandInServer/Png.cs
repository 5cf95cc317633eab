// Stand-in for the PhotoRoom segment server (POST /v1/segment). No real service is reproduced:
// instead of a segmentation model it clears the plain background that touches the picture's edge,
// using a tiny PNG reader/writer built on System.IO.Compression (zlib) because the SDK has no image
// library. It reads 8-bit, non-interlaced PNGs (grey, grey+alpha, RGB, RGBA, palette) and writes
// 8-bit RGBA PNGs.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace StandInServer;

public sealed record RgbaImage(int Width, int Height, byte[] Pixels);

public static class Png
{
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];
    private static readonly uint[] CrcTable = BuildCrcTable();

    public static bool IsPng(ReadOnlySpan<byte> data) =>
        data.Length > Signature.Length && data[..Signature.Length].SequenceEqual(Signature);

    public static RgbaImage Decode(byte[] data)
    {
        if (!IsPng(data))
            throw new InvalidDataException("Not a PNG file.");

        int pos = Signature.Length, width = 0, height = 0, depth = 0, colorType = -1, interlace = 0;
        byte[]? palette = null, transparency = null;
        using var idat = new MemoryStream();
        while (pos + 12 <= data.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos));
            if (length < 0 || pos + 12L + length > data.Length)
                throw new InvalidDataException("Truncated PNG chunk.");
            var type = Encoding.ASCII.GetString(data, pos + 4, 4);
            var body = data.AsSpan(pos + 8, length);
            switch (type)
            {
                case "IHDR":
                    width = BinaryPrimitives.ReadInt32BigEndian(body);
                    height = BinaryPrimitives.ReadInt32BigEndian(body[4..]);
                    depth = body[8];
                    colorType = body[9];
                    interlace = body[12];
                    break;
                case "PLTE": palette = body.ToArray(); break;
                case "tRNS": transparency = body.ToArray(); break;
                case "IDAT": idat.Write(body); break;
            }
            pos += 12 + length;
            if (type == "IEND")
                break;
        }

        if (depth != 8 || interlace != 0)
            throw new NotSupportedException("The stand-in reads 8-bit, non-interlaced PNGs only.");
        var channels = colorType switch
        {
            0 => 1,
            2 => 3,
            3 => 1,
            4 => 2,
            6 => 4,
            _ => throw new InvalidDataException("Unknown PNG colour type."),
        };
        if (width <= 0 || height <= 0 || (long)width * height > 40_000_000)
            throw new InvalidDataException("Unsupported PNG size.");
        if (colorType == 3 && palette is null)
            throw new InvalidDataException("Palette PNG without PLTE.");

        var stride = width * channels;
        var raw = new byte[(stride + 1) * height];
        idat.Position = 0;
        using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            z.ReadExactly(raw);

        var rgba = new byte[width * height * 4];
        var cur = new byte[stride];
        var prev = new byte[stride];
        for (var y = 0; y < height; y++)
        {
            var filter = raw[y * (stride + 1)];
            var line = raw.AsSpan(y * (stride + 1) + 1, stride);
            for (var i = 0; i < stride; i++)
            {
                int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                cur[i] = (byte)(line[i] + filter switch
                {
                    0 => 0,
                    1 => a,
                    2 => b,
                    3 => (a + b) >> 1,
                    4 => Paeth(a, b, c),
                    _ => throw new InvalidDataException("Unknown PNG filter."),
                });
            }

            for (var x = 0; x < width; x++)
            {
                var o = (y * width + x) * 4;
                var s = x * channels;
                switch (colorType)
                {
                    case 0:
                        rgba[o] = rgba[o + 1] = rgba[o + 2] = cur[s];
                        rgba[o + 3] = transparency is { Length: >= 2 } && transparency[1] == cur[s] ? (byte)0 : (byte)255;
                        break;
                    case 2:
                        rgba[o] = cur[s]; rgba[o + 1] = cur[s + 1]; rgba[o + 2] = cur[s + 2];
                        rgba[o + 3] = transparency is { Length: >= 6 } && transparency[1] == cur[s]
                                      && transparency[3] == cur[s + 1] && transparency[5] == cur[s + 2] ? (byte)0 : (byte)255;
                        break;
                    case 3:
                        var index = cur[s];
                        if (index * 3 + 2 >= palette!.Length)
                            throw new InvalidDataException("Palette index out of range.");
                        rgba[o] = palette[index * 3]; rgba[o + 1] = palette[index * 3 + 1]; rgba[o + 2] = palette[index * 3 + 2];
                        rgba[o + 3] = transparency is not null && index < transparency.Length ? transparency[index] : (byte)255;
                        break;
                    case 4:
                        rgba[o] = rgba[o + 1] = rgba[o + 2] = cur[s];
                        rgba[o + 3] = cur[s + 1];
                        break;
                    default:
                        cur.AsSpan(s, 4).CopyTo(rgba.AsSpan(o, 4));
                        break;
                }
            }

            (prev, cur) = (cur, prev);
        }

        return new RgbaImage(width, height, rgba);
    }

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

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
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
