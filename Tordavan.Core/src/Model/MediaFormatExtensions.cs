namespace Tordavan.Core.Model;

/// <summary>What a <see cref="MediaFormat"/> is and which route decodes it.</summary>
public static class MediaFormatExtensions
{
    /// <summary>Every still-image format; unknown files and video are not photos.</summary>
    public static bool IsPhoto(this MediaFormat format) => format is not (MediaFormat.Unknown or MediaFormat.Video);

    public static bool IsRaw(this MediaFormat format) => format is >= MediaFormat.RawCr2 and <= MediaFormat.RawOther;

    /// <summary>Decoded by Skia or the program's own readers (TIFF, PSD, TGA, Radiance HDR) on every system.</summary>
    public static bool IsDecodable(this MediaFormat format) => format is MediaFormat.Jpeg or MediaFormat.Png
        or MediaFormat.WebP or MediaFormat.Bmp or MediaFormat.Gif or MediaFormat.Tiff or MediaFormat.Psd
        or MediaFormat.Tga or MediaFormat.Hdr;

    /// <summary>Readable only through a system codec (WIC) or a bundled decoder.</summary>
    public static bool NeedsSystemCodec(this MediaFormat format) => format is MediaFormat.Heic or MediaFormat.Avif
        or MediaFormat.JpegXl || format.IsRaw();

    public static string DisplayName(this MediaFormat format) => format switch
    {
        MediaFormat.Jpeg => "JPEG",
        MediaFormat.Png => "PNG",
        MediaFormat.WebP => "WebP",
        MediaFormat.Tiff => "TIFF",
        MediaFormat.Heic => "HEIC",
        MediaFormat.Avif => "AVIF",
        MediaFormat.JpegXl => "JPEG XL",
        MediaFormat.Bmp => "BMP",
        MediaFormat.Gif => "GIF",
        MediaFormat.Psd => "PSD",
        MediaFormat.Tga => "TGA",
        MediaFormat.Exr => "OpenEXR",
        MediaFormat.Hdr => "Radiance HDR",
        MediaFormat.RawCr2 => "Canon CR2",
        MediaFormat.RawNef => "Nikon NEF",
        MediaFormat.RawArw => "Sony ARW",
        MediaFormat.RawDng => "DNG",
        MediaFormat.RawCr3 => "Canon CR3",
        MediaFormat.RawOther => "RAW",
        MediaFormat.Video => "Video",
        _ => "?",
    };
}
