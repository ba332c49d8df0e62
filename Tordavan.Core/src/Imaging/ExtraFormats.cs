using Tordavan.Core.Model;
using SkiaSharp;

namespace Tordavan.Core.Imaging;

/// <summary>The native image formats the Skia managed codecs decline.</summary>
public static class ExtraFormats
{
    /// <summary>Whether anything here handles <paramref name="format"/> on this OS.</summary>
    public static bool Handles(MediaFormat format) =>
        format is MediaFormat.Tiff or MediaFormat.Psd or MediaFormat.Tga or MediaFormat.Hdr or MediaFormat.RawCr3 ||
        (format.NeedsSystemCodec() && !IsSkiaFirst(format) && SystemCodecs.Supports(format));

    /// <summary>Whether the decode for the format already applies the EXIF orientation to the pixels.</summary>
    public static bool AppliesOrientation(MediaFormat format) =>
        format is MediaFormat.Tiff or MediaFormat.Psd or MediaFormat.Tga;

    /// <summary>Whether a format with no native codec still decodes through the platform imaging
    /// stack - the fallback for camera RAW the embedded-preview routes can't crop or reduce.</summary>
    public static bool HandlesAsFallback(MediaFormat format) =>
        IsSkiaFirst(format) && SystemCodecs.Supports(format);

    /// <summary>Formats Skia is tried on first, with the platform codec only as a backstop:
    /// camera RAW with no codec of its own.</summary>
    public static bool IsSkiaFirst(MediaFormat format) =>
        format is MediaFormat.RawOther;

    /// <summary>The EXIF orientation still owed once an applied one is discounted.</summary>
    public static int RemainingOrientation(MediaFormat format, int orientation) =>
        AppliesOrientation(format) ? 1 : orientation;

    /// <summary>The file's displayed size, from the codec's headers alone. Null when the format has no
    /// route here at all (fall through to Skia, which might).</summary>
    public static (int Width, int Height)? TryGetSize(string path, MediaFormat format) => format switch
    {
        MediaFormat.Tiff => TiffReader.TryGetSize(path),
        MediaFormat.Psd => PhotoshopReader.TryGetSize(path),
        MediaFormat.Tga => TargaReader.TryGetSize(path),
        MediaFormat.Hdr => RadianceReader.TryGetSize(path),
        MediaFormat.Heic or MediaFormat.Avif => HeifSize(path, format),
        MediaFormat.JpegXl => BundledJxl.TryGetSize(path),
        MediaFormat.RawCr3 => BundledCanonRaw.TryGetSize(path),
        MediaFormat.RawOther => WicImageReader.TryGetSize(path),
        _ => null
    };

    /// <summary>
    /// Decodes with no size constraint, or when <paramref name="maxEdge"/> > 0 downscaled by the
    /// format's reader. Null when nothing here decodes it.
    /// </summary>
    public static SKBitmap? TryDecode(string path, MediaFormat format, int maxEdge) => format switch
    {
        MediaFormat.Tiff => TiffReader.TryDecode(path, maxEdge),
        MediaFormat.Psd => PhotoshopReader.TryDecode(path, maxEdge),
        MediaFormat.Tga => TargaReader.TryDecode(path, maxEdge),
        MediaFormat.Hdr => RadianceReader.TryDecode(path, maxEdge),
        MediaFormat.Heic or MediaFormat.Avif => HeifDecode(path, format, maxEdge),
        MediaFormat.JpegXl => BundledJxl.TryDecode(path, maxEdge),
        MediaFormat.RawCr3 => BundledCanonRaw.TryDecode(path, maxEdge),
        MediaFormat.RawOther => WicImageReader.TryDecode(path, maxEdge),
        _ => null
    };

    /// <summary>
    /// HEIF/AVIF through WIC when the system codec routes the format there; otherwise null,
    /// leaving the file to the plain Skia route.
    /// </summary>
    private static (int Width, int Height)? HeifSize(string path, MediaFormat format) =>
        SystemCodecs.ViaWic(format) ? WicImageReader.TryGetSize(path) : null;

    /// <summary>
    /// Decode counterpart of HeifSize and kept in step with it: both test SystemCodecs.ViaWic, so a
    /// HEIF/AVIF file that gets a size from WIC is also decoded by WIC, and one that gets null here
    /// falls through to the plain Skia route. If the two checks drifted apart, a file could be
    /// sized by one stack and decoded by another. The maxEdge rule is the same as for TryDecode,
    /// where a value above zero asks WicImageReader for a downscaled result and zero or less leaves
    /// the size unconstrained. AppliesOrientation is false for HEIF and AVIF, so
    /// RemainingOrientation returns the EXIF value unchanged for pixels decoded here and the caller
    /// still has to rotate them.
    /// </summary>
    private static SKBitmap? HeifDecode(string path, MediaFormat format, int maxEdge) =>
        SystemCodecs.ViaWic(format) ? WicImageReader.TryDecode(path, maxEdge) : null;
}
