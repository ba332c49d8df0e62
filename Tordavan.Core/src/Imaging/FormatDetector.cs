/*
 * Detects an image or video format from a file's leading bytes, using the path's extension only as
 * a fallback. Detect(path) reads up to 32 bytes, returns Unknown on IO or access errors, and
 * passes the bytes read plus the path to the span overload. That overload tests signatures in a
 * fixed order and returns the first match. The extension matters only for TIFF-structured files
 * without the CR marker, for TGA (which needs both extension and header), and for the final
 * raw-extension lookup. HasInterestingExtension is a separate extension filter that reads no
 * bytes.
 */
using Tordavan.Core.Model;
using Tordavan.Core.Safety;

namespace Tordavan.Core.Imaging;

/// <summary>
/// Sniffs a file's real container format from its leading bytes, independent of its
/// extension.
/// </summary>
public static class FormatDetector
{
    /// <summary>
    /// The largest fixed offset any check reads is 17, so 32 bytes covers every signature test.
    /// </summary>
    public const int HeaderSize = 32;

    private static ReadOnlySpan<byte> PngSignature =>
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    /// <summary>
    /// Cheap header-only sniff: opens for random access, reads up to <see cref="HeaderSize"/>
    /// bytes, returns <see cref="MediaFormat.Unknown"/> on any IO error rather than throwing.
    /// No pixel decode is attempted.
    /// </summary>
    public static MediaFormat Detect(string path)
    {
        Span<byte> header = stackalloc byte[HeaderSize];
        int read;
        try
        {
            using FileStream stream = ReadOnlyFile.OpenRandomAccess(path, 4096);
            // With throwOnEndOfStream false, a file shorter than 32 bytes returns a smaller count
            // instead of throwing, so read can be anywhere from 0 to 32.
            read = stream.ReadAtLeast(header, HeaderSize, throwOnEndOfStream: false);
        }
        catch (IOException)
        {
            return MediaFormat.Unknown;
        }
        catch (UnauthorizedAccessException)
        {
            return MediaFormat.Unknown;
        }

        // Slicing to read keeps the uninitialised tail of the stack buffer out of the checks, so a
        // short file cannot match on bytes it never had.
        return Detect(header[..read], path);
    }

    public static MediaFormat Detect(ReadOnlySpan<byte> header, string path)
    {
        // Twelve bytes lets every later check index bytes 0 to 11 freely; checks that reach
        // further (BMP, CR2, CRW, TGA) test the length themselves. Files under 12 bytes are
        // Unknown even when the extension names a raw format.
        if (header.Length < 12)
        {
            return MediaFormat.Unknown;
        }
        if (header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF)
        {
            return MediaFormat.Jpeg;
        }
        if (header[0] == 0xFF && header[1] == 0x0A)
        {
            return MediaFormat.JpegXl; // codestream-only form
        }
        if (header[..12].SequenceEqual(new byte[]
            {
                0x00, 0x00, 0x00, 0x0C,
                0x4A, 0x58, 0x4C, 0x20,
                0x0D, 0x0A, 0x87, 0x0A,
            }))
        {
            return MediaFormat.JpegXl; // ISO-BMFF container form
        }
        if (header.StartsWith(PngSignature))
        {
            return MediaFormat.Png;
        }
        // DIB header size must be one of the known values
        // (12 OS/2 core, 40 BITMAPINFOHEADER, 52/56/64/108/124 V2/V3/V4/V5).
        if (header.Length >= 18 && header[0] == 0x42 && header[1] == 0x4D
            && (header[14] | ((uint)header[15] << 8) | ((uint)header[16] << 16) | ((uint)header[17] << 24))
                is 12 or 40 or 52 or 56 or 64 or 108 or 124)
        {
            return MediaFormat.Bmp;
        }
        if (header.StartsWith("GIF87a"u8) || header.StartsWith("GIF89a"u8))
        {
            return MediaFormat.Gif;
        }
        if (header.StartsWith("8BPS"u8) && header[4] == 0x00 && (header[5] == 0x01 || header[5] == 0x02))
        {
            return MediaFormat.Psd;
        }
        if (header.StartsWith(new byte[] { 0x76, 0x2F, 0x31, 0x01 }))
        {
            return MediaFormat.Exr;
        }
        if (header.StartsWith("#?RADIANCE"u8) || header.StartsWith("#?RGBE"u8))
        {
            return MediaFormat.Hdr;
        }
        // A RIFF file whose form type is neither WebP nor AVI returns Unknown at once and never
        // reaches the extension fallback.
        if (header.StartsWith("RIFF"u8))
        {
            if (header[8..12].SequenceEqual("WEBP"u8))
            {
                return MediaFormat.WebP;
            }
            if (header[8..12].SequenceEqual("AVI "u8))
            {
                return MediaFormat.Video;
            }
            return MediaFormat.Unknown;
        }
        // Bytes 4 to 7 hold the box type and bytes 8 to 11 the major brand; any ftyp file whose
        // brand is not listed is treated as video.
        if (header[4..8].SequenceEqual("ftyp"u8))
        {
            return ClassifyIsoBrand(header[8..12]);
        }
        if (header.StartsWith(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }))
        {
            return MediaFormat.Video;
        }

        bool tiffLe = header.StartsWith("II*\0"u8);
        bool tiffBe = header.StartsWith("MM\0*"u8);
        if (tiffLe || tiffBe)
        {
            if (header.Length >= 10 && header[8] == 0x43 && header[9] == 0x52)
            {
                // Canon CR2's proprietary "CR" marker at offsets 8-9.
                return MediaFormat.RawCr2;
            }
            // A TIFF-layout file without the CR marker is refined by extension, so a .nef becomes
            // RawNef. A TIFF-layout file with an unrecognised extension becomes Tiff.
            return FromRawExtension(path) ?? MediaFormat.Tiff;
        }
        if (header.StartsWith("FUJIFILMCCD-RAW"u8))
        {
            return MediaFormat.RawOther;
        }
        if (header.StartsWith("FOVb"u8))
        {
            return MediaFormat.RawOther; // Sigma X3F
        }
        if (header.StartsWith(new byte[] { 0x00, 0x4D, 0x52, 0x4D }))
        {
            return MediaFormat.RawOther; // Minolta MRW
        }
        if (header.StartsWith("IIRO"u8) || header.StartsWith("IIRS"u8) || header.StartsWith("MMOR"u8))
        {
            return MediaFormat.RawOther; // Olympus ORF
        }
        if (header.StartsWith(new byte[] { 0x49, 0x49, 0x55, 0x00 }))
        {
            return MediaFormat.RawOther; // Panasonic RW2
        }
        if (header.Length >= 14 && header.StartsWith("II"u8) && header[6..14].SequenceEqual("HEAPCCDR"u8))
        {
            return MediaFormat.RawOther; // Canon CRW
        }
        // This check runs only after every signature test fails, so a .tga file that starts with a
        // known magic is classified by that magic instead.
        if (Path.GetExtension(path).Equals(".tga", StringComparison.OrdinalIgnoreCase)
            && IsPlausibleTarga(header))
        {
            return MediaFormat.Tga; // TGA has no magic bytes; validate the header instead.
        }
        // A raw extension still wins when no header matched; a null from the lookup means Unknown.
        return FromRawExtension(path) ?? MediaFormat.Unknown;
    }

    /// <summary>
    /// Fields at bytes 1, 2 and 16 must each hold one of the listed values. Because TGA has no
    /// magic, this filters out arbitrary files renamed to .tga.
    /// </summary>
    private static bool IsPlausibleTarga(ReadOnlySpan<byte> header) => header.Length >= 18
        && header[1] <= 1
        && header[2] is <= 3 or 9 or 10 or 11
        && header[16] is 8 or 15 or 16 or 24 or 32;

    /// <summary>
    /// ftyp brand → HEIC/AVIF/CR3, else plain video (.mp4/.mov/.m4v/.m4a all share the same
    /// container family).
    /// </summary>
    private static MediaFormat ClassifyIsoBrand(ReadOnlySpan<byte> brand)
    {
        // Each brand byte is widened to a char with no decoding, so any four bytes form a string.
        // Any brand not in the list, including non-ASCII ones, falls to Video.
        Span<char> chars = stackalloc char[4];
        for (int i = 0; i < 4; i++)
        {
            chars[i] = (char)brand[i];
        }

        return new string(chars) switch
        {
            "heic" or "heix" or "heim" or "heis" or "hevc" or "hevx" or "hevm" or "hevs" or "mif1" or "msf1" => MediaFormat.Heic,
            "avif" or "avis" => MediaFormat.Avif,
            "crx " => MediaFormat.RawCr3,
            _ => MediaFormat.Video,
        };
    }

    /// <summary>
    /// GetExtension keeps the leading dot, and lowercasing makes ".NEF" match. Null means no raw
    /// mapping, so each caller picks its own default.
    /// </summary>
    private static MediaFormat? FromRawExtension(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".nef" => MediaFormat.RawNef,
        ".arw" or ".sr2" or ".srf" or ".arq" => MediaFormat.RawArw,
        ".dng" => MediaFormat.RawDng,
        ".cr2" => MediaFormat.RawCr2,
        ".cr3" => MediaFormat.RawCr3,
        ".nrw" or ".orf" or ".ori" or ".rw2" or ".raf" or ".pef" or ".ptx" or ".srw"
            or ".rwl" or ".x3f" or ".3fr" or ".fff" or ".iiq" or ".cap" or ".eip" or ".mrw"
            or ".erf" or ".crw" or ".mef" or ".mos" or ".kdc" or ".dcr" or ".k25" or ".dcs"
            or ".drf" or ".bay" or ".ari" or ".pxn" => MediaFormat.RawOther,
        _ => null,
    };

    /// <summary>
    /// Entries are stored without the dot and compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> KnownExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "jpe", "jfif", "png", "webp", "tif", "tiff", "mpo", "bmp", "gif",
        "psd", "psb", "tga", "exr", "hdr", "heic", "heif", "hif", "avif", "jxl",
        "cr2", "nef", "arw", "dng", "sr2", "srf", "cr3", "arq", "nrw", "orf", "ori",
        "rw2", "raf", "pef", "ptx", "srw", "rwl", "x3f", "3fr", "fff", "iiq", "cap",
        "eip", "mrw", "erf", "crw", "mef", "mos", "kdc", "dcr", "k25", "dcs", "drf",
        "bay", "ari", "pxn",
    };

    /// <summary>True when the path's extension is one the duplicate collector recognizes at all.</summary>
    public static bool HasInterestingExtension(string path)
    {
        string ext = Path.GetExtension(path);
        int len = ext.Length;
        // The extension includes its dot. The length bounds reject an empty or bare-dot extension
        // and anything over five characters after the dot. For example, "a.JPEG" gives ".JPEG"
        // (length 5), and "JPEG" matches "jpeg".
        return len > 1 && len <= 6 && KnownExtensions.Contains(ext[1..]);
    }
}
