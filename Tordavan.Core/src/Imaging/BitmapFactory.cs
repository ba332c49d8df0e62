using System.Runtime.InteropServices;
using SkiaSharp;

namespace Tordavan.Core.Imaging;

/// <summary>Wraps the BGRA buffers of the format readers in Skia bitmaps.</summary>
public static class BitmapFactory
{
    /// <summary>
    /// A BGRA8888 bitmap of <paramref name="bgra"/> (row-tight). With <paramref name="maxEdge"/> &gt; 0
    /// a larger picture is scaled down to that long edge, never up.
    /// </summary>
    public static SKBitmap? FromBgra(byte[] bgra, int width, int height, int maxEdge = 0)
    {
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4) return null;

        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        var pixels = bitmap.GetPixels();
        if (pixels == IntPtr.Zero)
        {
            bitmap.Dispose();
            return null;
        }
        for (var y = 0; y < height; y++)
            Marshal.Copy(bgra, y * width * 4, pixels + y * bitmap.RowBytes, width * 4);
        bitmap.NotifyPixelsChanged();

        var longEdge = Math.Max(width, height);
        if (maxEdge <= 0 || longEdge <= maxEdge) return bitmap;

        var scale = (double)maxEdge / longEdge;
        var target = new SKImageInfo(
            Math.Max(1, (int)Math.Round(width * scale)),
            Math.Max(1, (int)Math.Round(height * scale)),
            SKColorType.Bgra8888, SKAlphaType.Premul);
        using (bitmap)
            return bitmap.Resize(target, SKFilterQuality.Medium);
    }
}
