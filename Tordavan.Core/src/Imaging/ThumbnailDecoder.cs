using SkiaSharp;
namespace Tordavan.Core.Imaging;
/// <summary>
/// The fast preview path: the camera's own JPEG thumbnail (EXIF IFD1), decoded,
/// with the file's main image as the fallback.
/// </summary>
public static class ThumbnailDecoder
{
    /// <summary>
    /// Requests whose long edge is at most this try the embedded thumbnail first.
    /// </summary>
    private const int EmbeddedThumbnailCeiling = 512;
    /// <summary>
    /// The pixel dimensions a decode of this file would produce, without decoding
    /// any pixels.
    ///
    /// - Header only: for the codec path the header is the first thing read, so cost is
    ///   bytes, not pixels.
    /// - For formats with their own decoder, the stored size is scaled and
    ///   corrected for the file's rotation.
    /// - Null when the file cannot be read or measured.
    /// </summary>
    public static (int Width, int Height)? MeasureDecoded(string path, int maxEdge, int orientation)
    {
        // Formats with their own decoder never reach the codec; their size comes from that
        // decoder, with only the orientation it leaves still to apply.
        var format = FormatDetector.Detect(path);
        if (ExtraFormats.Handles(format))
            return MeasureOwn(path, format, maxEdge, orientation);

        try
        {
            // A 64 KB buffer is enough here because only the header is read.
            using var stream = Safety.ReadOnlyFile.Open(path, 65536, FileOptions.SequentialScan);
            using var codec = SKCodec.Create(stream);
            // A null codec or an unusable header falls through to the native fallback below; it is
            // not treated as an error.
            if (codec != null && PlanScaledSize(codec, maxEdge) is { } size)
                return ExifOrientation.Apply(size.Width, size.Height, orientation);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An unreadable file returns null at once; the fallback decoder is not tried, because
            // it would fail to open the file too.
            return null;
        }

        // The same fallback chain Decode uses: a file the primary codec refuses may
        // still decode through its own native decoder, and the stored size is measured
        // there rather than guessed at.
        return ExtraFormats.HandlesAsFallback(format) ? MeasureOwn(path, format, maxEdge, orientation) : null;
    }
    /// <summary>
    /// Size from the format's own decoder, capped to the requested edge,
    /// then corrected for the orientation still left to apply.
    /// </summary>
    private static (int Width, int Height)? MeasureOwn(string path, Model.MediaFormat format,
        int maxEdge, int orientation)
    {
        var size = ExtraFormats.TryGetSize(path, format);
        if (size == null)
            return null;
        var (width, height) = ScaleToEdge(size.Value.Width, size.Value.Height, maxEdge);
        return ExifOrientation.Apply(width, height, ExtraFormats.RemainingOrientation(format, orientation));
    }
    /// <summary>
    /// Fit (width, height) inside <paramref name="maxEdge"/>, never enlarging.
    /// </summary>
    private static (int Width, int Height) ScaleToEdge(int width, int height, int maxEdge)
    {
        // A zero or negative edge means no limit, so the stored size is returned as it is.
        if (maxEdge <= 0)
            return (width, height);
        var longest = Math.Max(width, height);
        if (longest <= maxEdge)
            return (width, height);
        var ratio = (double)maxEdge / longest;
        // Each side is rounded and kept at least 1 so that a thin strip cannot collapse. For
        // example, 6000x4000 fitted to 512 gives a ratio of 0.0853 and a result of 512x341.
        return (Math.Max(1, (int)Math.Round(width * ratio)), Math.Max(1, (int)Math.Round(height * ratio)));
    }
    /// <summary>
    /// Decode straight into caller-owned memory, rotated by the orientation.
    ///
    /// - The pixels are decoded once and rotated while they are copied
    ///   into the destination.
    /// - <paramref name="destination"/> must be large enough for the rotated
    ///   image at <paramref name="destinationStride"/> bytes per row.
    /// </summary>
    public static bool DecodeInto(string path, int maxEdge, int orientation,
        nint destination, int destinationStride)
    {
        var format = FormatDetector.Detect(path);
        if (ExtraFormats.Handles(format))
        {
            using var own = ExtraFormats.TryDecode(path, format, maxEdge);
            if (own == null)
                return false;
            // The native decoder may already have applied part of the orientation, so only what is
            // left of it is applied here.
            CopyRotated(own, ExtraFormats.RemainingOrientation(format, orientation),
                destination, destinationStride);
            return true;
        }

        try
        {
            using var stream = Safety.ReadOnlyFile.Open(path, 131072, FileOptions.SequentialScan);
            using var codec = SKCodec.Create(stream);
            if (codec != null)
            {
                // On a scaled decode the codec has already carried out the request, so
                // only the final rotation is left to do.
                using var bitmap = DecodeToBitmap(codec, maxEdge);
                if (bitmap != null)
                {
                    // The plain codec path never applies the orientation itself, so the full EXIF
                    // value is used.
                    CopyRotated(bitmap, orientation, destination, destinationStride);
                    return true;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An I/O or access failure returns false without trying the fallback; only a codec
            // refusal reaches it.
            return false;
        }
        // Where the primary codec could not decode, a native decoder takes its turn.
        if (!ExtraFormats.HandlesAsFallback(format))
            return false;
        using var fallback = ExtraFormats.TryDecode(path, format, maxEdge);
        if (fallback == null)
            return false;
        CopyRotated(fallback, ExtraFormats.RemainingOrientation(format, orientation),
            destination, destinationStride);
        return true;
    }
    private static unsafe void CopyRotated(SKBitmap source, int orientation,
        nint destination, int destinationStride)
    {
        var width = source.Width;
        var height = source.Height;
        var sourceBytes = (byte*)source.GetPixels();
        var destinationBytes = (byte*)destination;
        var sourceStride = source.RowBytes;
        // Invalid orientations are copied as if they were 1, so an unknown tag never scatters the
        // pixels.
        if (orientation == 1 || !ExifOrientation.IsValid(orientation))
        {
            // No turn: whole rows are copied.
            var copy = width * 4;
            for (var y = 0; y < height; y++)
                Buffer.MemoryCopy(
                    sourceBytes + y * sourceStride,
                    destinationBytes + (nint)y * destinationStride,
                    copy, copy);
            return;
        }
        for (var y = 0; y < height; y++)
        {
            var row = (uint*)(sourceBytes + (nint)y * sourceStride);
            for (var x = 0; x < width; x++)
            {
                // For orientations 5 to 8, dx ranges over the source height and dy over the source
                // width. The destination therefore needs rows of at least height*4 bytes and width
                // rows in total.
                var (dx, dy) = orientation switch
                {
                    2 => (width - 1 - x, y),
                    3 => (width - 1 - x, height - 1 - y),
                    4 => (x, height - 1 - y),
                    5 => (y, x),
                    6 => (height - 1 - y, x),
                    7 => (height - 1 - y, width - 1 - x),
                    8 => (y, width - 1 - x),
                    _ => (x, y)
                };
                *(uint*)(destinationBytes + (nint)dy * destinationStride + dx * 4) = row[x];
            }
        }
    }
    public static ThumbnailPixels? Decode(string path, int maxEdge, int orientation)
    {
        // Only small requests try the embedded thumbnail; a larger request would upscale it.
        if (maxEdge <= EmbeddedThumbnailCeiling)
        {
            var embedded = FromEmbeddedThumbnail(path, maxEdge);
            if (embedded != null)
                return Rotate(embedded, orientation);
        }

        var decoded = FromFile(path, maxEdge);
        if (decoded == null)
            return null;
        // A format whose own decoder already applies part of the orientation
        // leaves only the remainder to turn.
        return Rotate(decoded, ExtraFormats.RemainingOrientation(FormatDetector.Detect(path), orientation));
    }
    private static ThumbnailPixels? FromEmbeddedThumbnail(string path, int maxEdge)
    {
        var bytes = ExifThumbnail.Read(path);
        if (bytes == null)
            return null;
        // The bytes are copied into SKData so that the codec owns a buffer that does not depend on
        // the array.
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        if (codec is null)
            return null;
        // A thumbnail smaller than the request is not used; the main image
        // is decoded instead.
        if (Math.Min(codec.Info.Width, codec.Info.Height) < maxEdge)
            return null;
        return DecodeWith(codec, maxEdge);
    }
    private static ThumbnailPixels? FromFile(string path, int maxEdge)
    {
        var format = FormatDetector.Detect(path);
        if (ExtraFormats.Handles(format))
        {
            using var bitmap = ExtraFormats.TryDecode(path, format, maxEdge);
            return bitmap == null ? null : FromBitmap(bitmap);
        }

        try
        {
            using var stream = Safety.ReadOnlyFile.Open(path, 131072, FileOptions.SequentialScan);
            using var codec = SKCodec.Create(stream);
            if (codec != null)
            {
                var decoded = DecodeWith(codec, maxEdge);
                if (decoded != null)
                    return decoded;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An I/O or access failure ends the attempt; only a codec that returns null or fails
            // to decode passes on to the native decoder.
            return null;
        }

        // A file the platform decoder refuses is not necessarily undecodable:
        // where the format has its own native decoder, it gets the turn.
        if (!ExtraFormats.HandlesAsFallback(format))
            return null;
        using var own = ExtraFormats.TryDecode(path, format, maxEdge);
        return own == null ? null : FromBitmap(own);
    }
    /// <summary>
    /// The scaled size the codec delivers for a request, with the same fit the
    /// decode uses and none of its pixels.
    /// </summary>
    private static SKSizeI? PlanScaledSize(SKCodec codec, int maxEdge)
    {
        var sourceWidth = codec.Info.Width;
        var sourceHeight = codec.Info.Height;
        if (sourceWidth <= 0 || sourceHeight <= 0)
            return null;
        var longestEdge = Math.Max(sourceWidth, sourceHeight);
        // A scale of 1 is used when the image already fits, so it is never enlarged.
        var scale = longestEdge <= maxEdge ? 1f : (float)maxEdge / longestEdge;
        var scaled = codec.GetScaledDimensions(scale);
        if (scaled.Width <= 0 || scaled.Height <= 0)
            scaled = new SKSizeI(sourceWidth, sourceHeight);
        // A codec may round scaled dimensions above the request: make sure the
        // answer still honours it.
        var actual = Math.Max(scaled.Width, scaled.Height);
        if (actual <= maxEdge)
            return scaled;
        // This repeats the final resize in DecodeToBitmap, so the measured size matches the
        // decoded size.
        var ratio = (double)maxEdge / actual;
        return new SKSizeI(Math.Max(1, (int)Math.Round(scaled.Width * ratio)),
            Math.Max(1, (int)Math.Round(scaled.Height * ratio)));
    }
    /// <summary>
    /// The returned bitmap is owned by the caller, who must dispose it.
    /// </summary>
    private static SKBitmap? DecodeToBitmap(SKCodec codec, int maxEdge)
    {
        // Ask the codec for the longest-side-fit size - it can deliver JPEG/PNG/WebP
        // already downsampled at decode time.
        var sourceWidth = codec.Info.Width;
        var sourceHeight = codec.Info.Height;
        if (sourceWidth <= 0 || sourceHeight <= 0)
            return null;
        var longestEdge = Math.Max(sourceWidth, sourceHeight);
        // The scale follows the same rule as PlanScaledSize; if either one changes, the other must
        // change too, or the measured size will no longer match the decode.
        var scale = longestEdge <= maxEdge ? 1f : (float)maxEdge / longestEdge;
        var scaledSize = codec.GetScaledDimensions(scale);
        if (scaledSize.Width <= 0 || scaledSize.Height <= 0)
            scaledSize = new SKSizeI(sourceWidth, sourceHeight);

        var scaledInfo = new SKImageInfo(scaledSize.Width, scaledSize.Height,
            SKColorType.Bgra8888, SKAlphaType.Premul);
        var bitmap = new SKBitmap(scaledInfo);
        var pixels = bitmap.GetPixels();
        var result = codec.GetPixels(scaledInfo, pixels);
        // IncompleteInput is accepted, so a truncated file still yields a partly decoded image
        // rather than nothing.
        if (result != SKCodecResult.Success
            && result != SKCodecResult.IncompleteInput)
        {
            // Hard failure (unsupported pixel layout, OOM, truncated header).
            // Dispose the bitmap and let the caller surface the soft placeholder.
            bitmap.Dispose();
            return null;
        }

        // Codec downsampled at decode time. If the codec couldn't honour
        // the scale exactly (e.g. asked for jpg at 30% but the format only
        // supports powers-of-two), do a one-shot resize afterwards so callers
        // can rely on the long edge being <= maxEdge.
        var actualEdge = Math.Max(bitmap.Width, bitmap.Height);
        if (actualEdge <= maxEdge)
            return bitmap;

        var finalScale = (double)maxEdge / actualEdge;
        var finalInfo = new SKImageInfo(
            Math.Max(1, (int)Math.Round(bitmap.Width * finalScale)),
            Math.Max(1, (int)Math.Round(bitmap.Height * finalScale)),
            SKColorType.Bgra8888, SKAlphaType.Premul);
        var resized = bitmap.Resize(finalInfo, SKFilterQuality.Medium);
        // If the resize fails, the oversized bitmap is returned anyway, so the long edge can
        // exceed maxEdge on this path.
        if (resized == null)
            return bitmap;
        bitmap.Dispose();
        return resized;
    }
    private static ThumbnailPixels? DecodeWith(SKCodec codec, int maxEdge)
    {
        using var bitmap = DecodeToBitmap(codec, maxEdge);
        return bitmap == null ? null : FromBitmap(bitmap);
    }
    private static ThumbnailPixels FromBitmap(SKBitmap source)
    {
        // Copy into a row-tight buffer: whole rows go, skipping any row padding.
        var width = source.Width;
        var height = source.Height;
        // A 512x341 image takes 512*341*4 = 698,368 bytes, with no padding between rows.
        var buffer = new byte[width * height * 4];
        var span = source.GetPixelSpan();
        var stride = source.RowBytes;
        var rowBytes = width * 4;
        for (var y = 0; y < height; y++)
            span.Slice(y * stride, rowBytes).CopyTo(buffer.AsSpan(y * rowBytes));
        return new ThumbnailPixels(width, height, buffer);
    }
    /// <summary>
    /// Turn pixels by an EXIF orientation, copying only the buffer that changes:
    /// a turned frame costs one allocation, a frame that needs no turn costs none.
    /// </summary>
    private static ThumbnailPixels Rotate(ThumbnailPixels source, int orientation)
    {
        // No turn is needed, so the same instance is returned with no copy.
        if (orientation == 1 || !ExifOrientation.IsValid(orientation))
            return source;
        var width = source.Width;
        var height = source.Height;
        var swapAxes = ExifOrientation.SwapsAxes(orientation);
        var outWidth = swapAxes ? height : width;
        var outHeight = swapAxes ? width : height;
        // A turn keeps the pixel count, so the buffer length stays the same while width and height
        // swap.
        var buffer = new byte[source.Bgra.Length];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            // 2-4 flip or turn in place, 5-8 swap axes.
            var (outX, outY) = orientation switch
            {
                2 => (width - 1 - x, y),
                3 => (width - 1 - x, height - 1 - y),
                4 => (x, height - 1 - y),
                5 => (y, x),
                6 => (height - 1 - y, x),
                7 => (height - 1 - y, width - 1 - x),
                8 => (y, width - 1 - x),
                _ => (x, y)
            };
            source.Bgra.AsSpan((y * width + x) * 4, 4)
                .CopyTo(buffer.AsSpan((outY * outWidth + outX) * 4, 4));
        }
        return new ThumbnailPixels(outWidth, outHeight, buffer);
    }
}
