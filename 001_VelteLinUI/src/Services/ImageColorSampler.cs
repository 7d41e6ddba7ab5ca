using SkiaSharp;

namespace VelteLin.UI.Services;

/// <summary>The main colours of an image, for the palette under an image asset.</summary>
public static class ImageColorSampler
{
    /// <summary>
    /// Samples the image on a grid, groups the samples into coarse colour buckets (4 bits a
    /// channel) and returns the most common buckets as "#RRGGBB", most common first. Transparent
    /// samples are skipped; bytes that are no image give an empty list.
    /// </summary>
    public static IReadOnlyList<string> ExtractFromImageBytes(byte[] bytes, int count)
    {
        using var bitmap = SKBitmap.Decode(bytes);
        if (bitmap is null || bitmap.Width == 0 || bitmap.Height == 0) return [];

        var step = Math.Max(1, (int)Math.Sqrt((double)bitmap.Width * bitmap.Height / 4096));
        var buckets = new Dictionary<int, (int Count, long R, long G, long B)>();
        for (var y = 0; y < bitmap.Height; y += step)
        for (var x = 0; x < bitmap.Width; x += step)
        {
            var c = bitmap.GetPixel(x, y);
            if (c.Alpha < 128) continue;
            var key = (c.Red >> 4) << 8 | (c.Green >> 4) << 4 | c.Blue >> 4;
            var b = buckets.GetValueOrDefault(key);
            buckets[key] = (b.Count + 1, b.R + c.Red, b.G + c.Green, b.B + c.Blue);
        }

        return buckets.Values.OrderByDescending(b => b.Count).Take(count)
            .Select(b => $"#{b.R / b.Count:X2}{b.G / b.Count:X2}{b.B / b.Count:X2}")
            .ToList();
    }
}
