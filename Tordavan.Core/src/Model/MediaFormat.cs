namespace Tordavan.Core.Model;

/// <summary>
/// Format category detected from magic bytes at the start of the file.
/// </summary>
public enum MediaFormat
{
    /// <summary>
    /// Zero is the default value, so an uninitialised or undetected format reads as Unknown.
    /// </summary>
    Unknown = 0,
    Jpeg = 1,
    Png = 2,
    WebP = 3,
    Tiff = 4,
    Heic = 5,
    Avif = 6,
    JpegXl = 7,
    /// <summary>
    /// The gaps between ranges leave room for new members without renumbering stored values.
    /// </summary>
    Bmp = 8,
    Gif = 9,
    Psd = 10,
    Tga = 11,
    Exr = 12,
    Hdr = 13,

    /// <summary>Canon CR2 RAW container.</summary>
    RawCr2 = 20,

    /// <summary>Nikon RAW container.</summary>
    RawNef = 21,

    /// <summary>Sony RAW container.</summary>
    RawArw = 22,

    /// <summary>Adobe DNG — TIFF-based.</summary>
    RawDng = 23,

    /// <summary>Canon CR3 container.</summary>
    RawCr3 = 24,

    /// <summary>Any other camera RAW (ORF/RW2/RAF/PEF/...).</summary>
    RawOther = 25,

    /// <summary>Video container.</summary>
    Video = 40,
}
