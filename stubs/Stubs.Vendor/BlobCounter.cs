// Stand-in for the AForge.Imaging blob counter, which no registry serves. It does the real work:
// connected-component labelling (8-connected) of an image in which every non-black pixel is
// foreground, giving each blob's bounding rectangle and pixel area, with optional size filtering.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AForge.Imaging;

/// <summary>One connected group of foreground pixels.</summary>
public sealed class Blob
{
    public Blob(int id, Rectangle rectangle, int area)
    {
        ID = id;
        Rectangle = rectangle;
        Area = area;
    }

    /// <summary>1-based number in the order the blobs were found (top to bottom, left to right).</summary>
    public int ID { get; }

    /// <summary>Smallest rectangle holding every pixel of the blob.</summary>
    public Rectangle Rectangle { get; }

    /// <summary>Number of pixels in the blob.</summary>
    public int Area { get; }
}

/// <summary>Finds the blobs of an image. Call <see cref="ProcessImage"/>, then read the results.</summary>
public sealed class BlobCounter
{
    private Blob[] _blobs = Array.Empty<Blob>();

    /// <summary>When true, blobs smaller than <see cref="MinWidth"/> / <see cref="MinHeight"/> are dropped.</summary>
    public bool FilterBlobs { get; set; }

    public int MinWidth { get; set; } = 1;

    public int MinHeight { get; set; } = 1;

    /// <summary>
    /// With coupled filtering a blob is dropped only when it is both narrower than MinWidth and
    /// shorter than MinHeight; otherwise it is dropped when it is either.
    /// </summary>
    public bool CoupledSizeFiltering { get; set; }

    /// <summary>Labels the image. Any pixel whose red, green or blue is non-zero is foreground.</summary>
    public void ProcessImage(Bitmap image)
    {
        ArgumentNullException.ThrowIfNull(image);
        int width = image.Width, height = image.Height;
        var foreground = new bool[width * height];
        var data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            var row = new byte[width * 4];
            for (var y = 0; y < height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int x = 0, i = 0; x < width; x++, i += 4)
                    foreground[y * width + x] = (row[i] | row[i + 1] | row[i + 2]) != 0; // B, G, R
            }
        }
        finally
        {
            image.UnlockBits(data);
        }

        ProcessMask(foreground, width, height);
    }

    /// <summary>The blobs of the last processed image, after filtering.</summary>
    public Blob[] GetObjectsInformation() => (Blob[])_blobs.Clone();

    private void ProcessMask(bool[] foreground, int width, int height)
    {
        var found = Label(foreground, width, height);
        _blobs = found.Where(Keep).Select((b, i) => new Blob(i + 1, b.Rectangle, b.Area)).ToArray();
    }

    private bool Keep(Blob blob)
    {
        if (!FilterBlobs)
            return true;
        var tooNarrow = blob.Rectangle.Width < MinWidth;
        var tooShort = blob.Rectangle.Height < MinHeight;
        return CoupledSizeFiltering ? !(tooNarrow && tooShort) : !(tooNarrow || tooShort);
    }

    /// <summary>Two-pass labelling with union-find over the already visited 8-neighbours.</summary>
    private static List<Blob> Label(bool[] foreground, int width, int height)
    {
        var labels = new int[width * height];
        var parent = new List<int> { 0 }; // label 0 = background

        int Find(int label)
        {
            while (parent[label] != label)
            {
                parent[label] = parent[parent[label]];
                label = parent[label];
            }
            return label;
        }

        void Union(int a, int b)
        {
            a = Find(a);
            b = Find(b);
            if (a != b)
                parent[Math.Max(a, b)] = Math.Min(a, b);
        }

        Span<int> neighbours = stackalloc int[4];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var p = y * width + x;
                if (!foreground[p])
                    continue;

                var label = 0;
                // Neighbours already visited: west, north-west, north, north-east.
                neighbours[0] = x > 0 ? labels[p - 1] : 0;
                neighbours[1] = x > 0 && y > 0 ? labels[p - width - 1] : 0;
                neighbours[2] = y > 0 ? labels[p - width] : 0;
                neighbours[3] = x < width - 1 && y > 0 ? labels[p - width + 1] : 0;
                foreach (var n in neighbours)
                {
                    if (n == 0)
                        continue;
                    if (label == 0)
                        label = n;
                    else
                        Union(label, n);
                }

                if (label == 0)
                {
                    label = parent.Count;
                    parent.Add(label);
                }

                labels[p] = label;
            }
        }

        // Second pass: gather bounds and area per root, in order of each blob's first pixel.
        var slot = new Dictionary<int, int>();
        var bounds = new List<(int MinX, int MinY, int MaxX, int MaxY, int Area)>();
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var label = labels[y * width + x];
                if (label == 0)
                    continue;
                var root = Find(label);
                if (!slot.TryGetValue(root, out var s))
                {
                    s = bounds.Count;
                    slot[root] = s;
                    bounds.Add((x, y, x, y, 0));
                }

                var b = bounds[s];
                bounds[s] = (Math.Min(b.MinX, x), b.MinY, Math.Max(b.MaxX, x), y, b.Area + 1);
            }
        }

        return bounds
            .Select((b, i) => new Blob(i + 1,
                new Rectangle(b.MinX, b.MinY, b.MaxX - b.MinX + 1, b.MaxY - b.MinY + 1), b.Area))
            .ToList();
    }
}
