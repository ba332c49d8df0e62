/*
 * Decodes TIFF files into BGRA SkiaSharp bitmaps through LibTiff, and reads their stored width and
 * height from the header tags. Both entry points first install a silent error handler once for the
 * whole process. They then open the file and read IMAGEWIDTH and IMAGELENGTH, returning null on a
 * missing, zero or negative size or on the caught file and argument errors. TryDecode reads the
 * full raster at its stored size and unpacks it through ToBitmap, and only then shrinks it to the
 * requested long edge.
 */
using BitMiracle.LibTiff.Classic;
using SkiaSharp;
namespace Tordavan.Core.Imaging;
/// <summary>
/// TIFF pixel decode through LibTiff.
///
/// - Reads through LibTiff's ReadRGBAImageOriented, which applies the
///   photometric and orientation tags and yields packed 0xAABBGGRR ints.
/// - Errors are silenced process-wide: a damaged tag must be a skipped file,
///   never LibTiff reporting over the host.
/// </summary>
public static class TiffReader
{
    /// <summary>
    /// The pixel-count ceiling. Above it the header is trusted no longer:
    /// decoding a hostile directory would commit gigabytes.
    /// </summary>
    public const long MaxPixels = 40_000_000;
    /// <summary>
    /// Every handler body is empty, so LibTiff's errors and warnings are dropped instead of being
    /// reported.
    /// </summary>
    private sealed class SilentErrorHandler : TiffErrorHandler
    {
        public override void ErrorHandler(Tiff tiff, string method, string format, params object[] args) { }
        public override void WarningHandler(Tiff tiff, string method, string format, params object[] args) { }
        public override void ErrorHandlerExt(Tiff tiff, object? client, string method, string format, params object[] args) { }
        public override void WarningHandlerExt(Tiff tiff, object? client, string method, string format, params object[] args) { }
    }
    private static readonly object HandlerLock = new();
    /// <summary>
    /// Read and written only under HandlerLock; once true, later calls return without installing
    /// another handler.
    /// </summary>
    private static bool _handlerSet;
    private static void EnsureSilent()
    {
        lock (HandlerLock)
        {
            if (_handlerSet)
                return;
            // The handler is set process-wide, so it is installed once, under the lock so that two
            // threads cannot both install it.
            Tiff.SetErrorHandler(new SilentErrorHandler());
            _handlerSet = true;
        }
    }
    public static (int Width, int Height)? TryGetSize(string path)
    {
        EnsureSilent();
        try
        {
            using var tiff = Tiff.Open(path, "r");
            if (tiff == null)
                return null;
            var widthField = tiff.GetField(TiffTag.IMAGEWIDTH);
            var heightField = tiff.GetField(TiffTag.IMAGELENGTH);
            if (widthField == null || heightField == null)
                return null;
            var width = widthField[0].ToInt();
            var height = heightField[0].ToInt();
            // Stored size only: unlike TryDecode, no pixel ceiling is checked here.
            return width > 0 && height > 0 ? (width, height) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
    public static SKBitmap? TryDecode(string path, int maxEdge)
    {
        EnsureSilent();
        try
        {
            using var tiff = Tiff.Open(path, "r");
            if (tiff == null)
                return null;
            var widthField = tiff.GetField(TiffTag.IMAGEWIDTH);
            var heightField = tiff.GetField(TiffTag.IMAGELENGTH);
            if (widthField == null || heightField == null)
                return null;
            var width = widthField[0].ToInt();
            var height = heightField[0].ToInt();
            if (width <= 0 || height <= 0)
                return null;
            // The long product cannot overflow. For example, 8000 x 6000 = 48,000,000 exceeds
            // 40,000,000 and is refused before the raster is allocated. Any size under the ceiling
            // fits in an int.
            if ((long)width * height > MaxPixels)
                return null;
            var raster = new int[width * height];
            // TOPLEFT asks for rows top-first, which is the layout ToBitmap copies. With
            // stopOnError false, a damaged strip can still yield an image.
            if (!tiff.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT, stopOnError: false))
                return null;
            var source = ToBitmap(raster, width, height);
            if (source == null)
                return null;
            if (maxEdge <= 0 || Math.Max(width, height) <= maxEdge)
                return source;
            // For example, 6000 x 4000 with maxEdge 512 gives a scale of about 0.0853, which
            // produces 512 x 341.
            var scale = (double)maxEdge / Math.Max(width, height);
            var target = new SKImageInfo(
                Math.Max(1, (int)Math.Round(width * scale)),
                Math.Max(1, (int)Math.Round(height * scale)),
                SKColorType.Bgra8888, SKAlphaType.Premul);
            // The full-size source is disposed after resizing, and Resize's result, which may be
            // null, is returned as is.
            using (source)
                return source.Resize(target, SKFilterQuality.Medium);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException)
        {
            return null;
        }
    }
    // LibTiff's packed 0xAABBGGRR ints, unpacked channel by channel into BGRA bytes.
    private static unsafe SKBitmap? ToBitmap(int[] raster, int width, int height)
    {
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        var pixels = bitmap.GetPixels();
        if (pixels == IntPtr.Zero)
        {
            bitmap.Dispose();
            return null;
        }
        // Pixel i goes to byte i * 4, so rows are laid out back to back at width * 4 bytes.
        var dst = (byte*)pixels;
        for (var i = 0; i < raster.Length; i++)
        {
            var packed = raster[i];
            var p = i * 4;
            dst[p] = (byte)Tiff.GetB(packed);
            dst[p + 1] = (byte)Tiff.GetG(packed);
            dst[p + 2] = (byte)Tiff.GetR(packed);
            dst[p + 3] = (byte)Tiff.GetA(packed);
        }
        // Tells Skia that the pixels were changed directly through the pointer.
        bitmap.NotifyPixelsChanged();
        return bitmap;
    }
}
