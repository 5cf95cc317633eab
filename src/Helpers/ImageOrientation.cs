using System.Drawing;

namespace dalsaNo.Helpers;

/// <summary>
/// Turns a phone or camera photo the right way up: a JPEG's EXIF orientation tag (2–8) is applied
/// to the pixels and dropped, so every viewer shows it the same way.
/// </summary>
public static class ImageOrientation
{
    private const int OrientationTag = 0x0112;

    /// <summary>
    /// Returns the same bytes when the picture carries no turn (or is not a JPEG, or cannot be
    /// decoded on this system); otherwise the turned picture re-encoded in its own format.
    /// </summary>
    public static byte[] Upright(byte[] bytes)
    {
        int orientation = ReadOrientation(bytes);
        if (orientation is < 2 or > 8 || !OperatingSystem.IsWindows())
            return bytes;
        try
        {
            using var input = new MemoryStream(bytes);
            using var image = Image.FromStream(input);
            var format = image.RawFormat;
            image.RotateFlip(orientation switch
            {
                2 => RotateFlipType.RotateNoneFlipX,
                3 => RotateFlipType.Rotate180FlipNone,
                4 => RotateFlipType.Rotate180FlipX,
                5 => RotateFlipType.Rotate90FlipX,
                6 => RotateFlipType.Rotate90FlipNone,
                7 => RotateFlipType.Rotate270FlipX,
                _ => RotateFlipType.Rotate270FlipNone,
            });
            if (image.PropertyIdList.Contains(OrientationTag))
                image.RemovePropertyItem(OrientationTag);
            using var output = new MemoryStream();
            image.Save(output, format);
            return output.ToArray();
        }
        catch (Exception)
        {
            return bytes;
        }
    }

    /// <summary>The EXIF orientation of a JPEG (1 = upright), or 0 when there is none.</summary>
    public static int ReadOrientation(byte[] bytes)
    {
        if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8)
            return 0;
        int pos = 2;
        while (pos + 4 <= bytes.Length && bytes[pos] == 0xFF)
        {
            int marker = bytes[pos + 1];
            int length = (bytes[pos + 2] << 8) | bytes[pos + 3];
            if (marker == 0xDA || length < 2)
                return 0;
            int start = pos + 4;
            // APP1 holding "Exif\0\0" and then a TIFF header.
            if (marker == 0xE1 && start + 14 <= bytes.Length
                && bytes[start] == (byte)'E' && bytes[start + 1] == (byte)'x' && bytes[start + 2] == (byte)'i' && bytes[start + 3] == (byte)'f')
            {
                int tiff = start + 6;
                bool little = bytes[tiff] == (byte)'I';
                int Read16(int at) => at + 2 > bytes.Length ? -1 : little ? bytes[at] | (bytes[at + 1] << 8) : (bytes[at] << 8) | bytes[at + 1];
                int Read32(int at) => at + 4 > bytes.Length ? -1 : little
                    ? bytes[at] | (bytes[at + 1] << 8) | (bytes[at + 2] << 16) | (bytes[at + 3] << 24)
                    : (bytes[at] << 24) | (bytes[at + 1] << 16) | (bytes[at + 2] << 8) | bytes[at + 3];
                int ifd = Read32(tiff + 4);
                if (ifd < 0)
                    return 0;
                int entries = Read16(tiff + ifd);
                for (int i = 0; i < entries; i++)
                {
                    int entry = tiff + ifd + 2 + i * 12;
                    if (Read16(entry) == OrientationTag)
                        return Math.Max(0, Read16(entry + 8));
                }
                return 0;
            }
            pos = start - 2 + length;
        }
        return 0;
    }
}
