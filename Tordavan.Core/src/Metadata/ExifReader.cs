using System.Globalization;
using Tordavan.Core.Model;

namespace Tordavan.Core.Metadata;

/// <summary>Reads the EXIF values the library keeps from a JPEG's APP1 segment or a TIFF-based file.</summary>
public static class ExifReader
{
    private const ushort ImageWidth = 0x0100, ImageLength = 0x0101, Make = 0x010F, Model = 0x0110,
        OrientationTag = 0x0112, DateTimeTag = 0x0132, NewSubfileType = 0x00FE, ExifIfd = 0x8769,
        ExposureTime = 0x829A, FNumber = 0x829D, Iso = 0x8827, DateTimeOriginal = 0x9003,
        DateTimeDigitized = 0x9004, FocalLength = 0x920A, SubSecTimeOriginal = 0x9291,
        PixelXDimension = 0xA002, PixelYDimension = 0xA003, FocalLength35 = 0xA405;

    /// <summary>Never throws for an unreadable or EXIF-less file: it gets <see cref="ExifData.None"/>.</summary>
    public static ExifData Read(string path)
    {
        if (ExifBlock.Load(path) is not { } block) return ExifData.None;

        var ifd0 = block.ReadIfd(block.FirstIfd);
        if (ifd0.Count == 0) return ExifData.None;
        var exif = block.Integer(ifd0, ExifIfd) is { } exifAt ? block.ReadIfd((int)exifAt) : [];

        // A TIFF-based RAW's first directory is often a reduced preview; its size is not the picture's.
        bool fullImage = (block.Integer(ifd0, NewSubfileType) ?? 0) == 0;
        int width = (int)(block.Integer(exif, PixelXDimension) ?? (fullImage ? block.Integer(ifd0, ImageWidth) : null) ?? 0);
        int height = (int)(block.Integer(exif, PixelYDimension) ?? (fullImage ? block.Integer(ifd0, ImageLength) : null) ?? 0);

        var taken = ParseDate(block.Text(exif, DateTimeOriginal))
                    ?? ParseDate(block.Text(exif, DateTimeDigitized))
                    ?? ParseDate(block.Text(ifd0, DateTimeTag));
        if (taken is { } t && block.Text(exif, SubSecTimeOriginal) is { } sub && sub.All(char.IsAsciiDigit))
            taken = t.AddTicks((long)(double.Parse("0." + sub, CultureInfo.InvariantCulture) * TimeSpan.TicksPerSecond));

        int orientation = (int)(block.Integer(ifd0, OrientationTag) ?? 1);
        double? focal35 = block.Integer(exif, FocalLength35) is { } f35 and > 0 ? f35 : null;
        return new ExifData
        {
            HasExif = block.FromJpeg || exif.Count > 0,
            Width = Math.Max(0, width),
            Height = Math.Max(0, height),
            TakenAt = taken,
            CameraMake = block.Text(ifd0, Make),
            CameraModel = block.Text(ifd0, Model),
            Orientation = orientation is >= 1 and <= 8 ? orientation : 1,
            Shot = new ShotData(
                Positive(block.Rational(exif, FNumber)),
                Positive(block.Rational(exif, ExposureTime)),
                block.Integer(exif, Iso) is { } iso and > 0 ? (int)iso : null,
                Positive(block.Rational(exif, FocalLength)),
                focal35),
        };
    }

    private static double? Positive(double? value) => value is > 0 ? value : null;

    /// <summary>"yyyy:MM:dd HH:mm:ss", the camera's local time; null for blanks and zeros.</summary>
    private static DateTime? ParseDate(string? text)
        => text is { Length: >= 19 } && DateTime.TryParseExact(text[..19], "yyyy:MM:dd HH:mm:ss",
               CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? value
            : null;
}
