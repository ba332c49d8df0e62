using System.Runtime.CompilerServices;
using SkiaSharp;

namespace Tordavan.Core.Imaging;

/// <summary>
/// Byte-array transforms over the luma plane: just a byte array plus width/height.
/// Everything here uses SKBitmap.GetPixelSpan() and plain byte indexing into
/// self-allocated arrays only.
/// </summary>
public static class GrayOps
{
    /// <summary>Fixed-point BT.601-ish luma (77·R + 150·G + 29·B) >> 8.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte Luma(byte r, byte g, byte b) => (byte)((r * 77 + g * 150 + b * 29) >> 8);

    /// <summary>
    /// Converts any supported SKColorType to an 8-bit single-channel gray plane of the same
    /// dimensions, reading pixels straight out of the SKBitmap's span. Byte order
    /// is decoded per the bitmap's own ColorType.
    /// </summary>
    public static byte[] ToGray(SKBitmap bitmap)
    {
        int width = bitmap.Width;
        int height = bitmap.Height;
        // Output is packed with no row padding, whereas the source rows are RowBytes apart and may
        // be padded.
        byte[] gray = new byte[width * height];
        ReadOnlySpan<byte> src = bitmap.GetPixelSpan();
        int bpp = bitmap.BytesPerPixel;
        SKColorType colorType = bitmap.ColorType;
        int rowBytes = bitmap.RowBytes;

        for (int y = 0; y < height; y++)
        {
            // Each row is sliced at its RowBytes offset but only width·bpp bytes long, which skips
            // any padding at the row end.
            ReadOnlySpan<byte> row = src.Slice(y * rowBytes, width * bpp);
            int grayRow = y * width;
            for (int x = 0; x < width; x++)
            {
                ReadOnlySpan<byte> p = row.Slice(x * bpp, bpp);
                gray[grayRow + x] = colorType switch
                {
                    SKColorType.Bgra8888 => Luma(p[2], p[1], p[0]),
                    SKColorType.Rgba8888 => Luma(p[0], p[1], p[2]),
                    SKColorType.Gray8 => p[0],
                    _ => Luma(p[Math.Min(2, bpp - 1)], p[Math.Min(1, bpp - 1)], p[0]),
                };
            }
        }

        return gray;
    }

    /// <summary>
    /// Rotates/flips a row-major gray plane into an upright orientation in self-allocated
    /// arrays. Returns the new plane and its new width/height (swapped for 5-8).
    /// Orientation 1 and values that are not valid return the input unchanged.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height) ApplyOrientation(byte[] src, int w, int h, int orientation)
    {
        if (orientation == 1 || !ExifOrientation.IsValid(orientation))
        {
            return (src, w, h);
        }

        bool swapped = ExifOrientation.SwapsAxes(orientation);
        int ow = swapped ? h : w;
        int oh = swapped ? w : h;
        // Rotation only rearranges pixels, so the output keeps the same length; for 5-8 only width
        // and height swap.
        byte[] dst = new byte[src.Length];

        for (int y = 0; y < h; y++)
        {
            int srcRow = y * w;
            for (int x = 0; x < w; x++)
            {
                (int dx, int dy) = orientation switch
                {
                    2 => (w - 1 - x, y),
                    3 => (w - 1 - x, h - 1 - y),
                    4 => (x, h - 1 - y),
                    5 => (y, x),
                    6 => (h - 1 - y, x),
                    7 => (h - 1 - y, w - 1 - x),
                    8 => (y, w - 1 - x),
                    _ => (x, y),
                };
                // Destination rows use the output width ow, which differs from w when axes swap;
                // indexing with w would scramble a rotated plane.
                dst[dy * ow + dx] = src[srcRow + x];
            }
        }

        return (dst, ow, oh);
    }

    /// <summary>
    /// Color-version counterpart of <see cref="ApplyOrientation"/>: the same source→
    /// destination grid mapping, applied to a BGRA8888 plane (4 bytes per pixel) instead of
    /// the gray plane. Orientation 1 and values that are not valid return the input unchanged.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height) ApplyOrientationBgra(byte[] src, int w, int h, int orientation)
    {
        if (orientation == 1 || !ExifOrientation.IsValid(orientation))
        {
            return (src, w, h);
        }

        bool swapped = ExifOrientation.SwapsAxes(orientation);
        int ow = swapped ? h : w;
        int oh = swapped ? w : h;
        byte[] dst = new byte[src.Length];

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                (int dx, int dy) = orientation switch
                {
                    2 => (w - 1 - x, y),
                    3 => (w - 1 - x, h - 1 - y),
                    4 => (x, h - 1 - y),
                    5 => (y, x),
                    6 => (h - 1 - y, x),
                    7 => (h - 1 - y, w - 1 - x),
                    8 => (y, w - 1 - x),
                    _ => (x, y),
                };
                // Source offsets use w, destination offsets ow; all four channels move together so
                // alpha stays with its pixel.
                int s = (y * w + x) * 4;
                int d = (dy * ow + dx) * 4;
                dst[d] = src[s];
                dst[d + 1] = src[s + 1];
                dst[d + 2] = src[s + 2];
                dst[d + 3] = src[s + 3];
            }
        }

        return (dst, ow, oh);
    }

    /// <summary>
    /// Deterministic area-averaging downsample for the byte-array pipeline.
    /// </summary>
    public static byte[] Resample(byte[] src, int sw, int sh, int dw, int dh)
    {
        byte[] dst = new byte[dw * dh];
        for (int y = 0; y < dh; y++)
        {
            // Integer bounds split the source into contiguous, non-overlapping spans; for sh 100
            // and dh 32, row 0 covers source rows 0-2 and row 1 covers 3-5.
            int syStart = y * sh / dh;
            // Forcing at least one source row keeps count above zero when upscaling, where the
            // span would otherwise be empty.
            int syEnd = Math.Max(syStart + 1, (y + 1) * sh / dh);
            for (int x = 0; x < dw; x++)
            {
                int sxStart = x * sw / dw;
                int sxEnd = Math.Max(sxStart + 1, (x + 1) * sw / dw);
                int sum = 0, count = 0;
                for (int sy = syStart; sy < syEnd; sy++)
                {
                    int row = sy * sw;
                    for (int sx = sxStart; sx < sxEnd; sx++)
                    {
                        sum += src[row + sx];
                        count++;
                    }
                }
                // Integer division truncates the mean, so results are reproducible across runs and
                // platforms.
                dst[y * dw + x] = (byte)(sum / count);
            }
        }
        return dst;
    }
}
