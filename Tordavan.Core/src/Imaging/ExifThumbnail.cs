using Tordavan.Core.Metadata;
using Tordavan.Core.Safety;

namespace Tordavan.Core.Imaging;

/// <summary>The JPEG thumbnail a camera embeds in EXIF (IFD1).</summary>
public static class ExifThumbnail
{
    /// <summary>Where the thumbnail lies in the file; Width and Height are 0 when EXIF does not state them.</summary>
    public sealed record Location(long Offset, int Length, int Width, int Height);

    public static Location? Locate(string path)
    {
        if (ExifBlock.Load(path) is not { } block) return null;
        int ifd1At = block.NextIfd(block.FirstIfd);
        if (ifd1At == 0) return null;
        var ifd1 = block.ReadIfd(ifd1At);
        if (block.Integer(ifd1, 0x0201) is not { } offset || block.Integer(ifd1, 0x0202) is not { } length || length <= 0)
            return null;
        return new Location(block.FileOffset + offset, (int)length,
            (int)(block.Integer(ifd1, 0x0100) ?? 0), (int)(block.Integer(ifd1, 0x0101) ?? 0));
    }

    /// <summary>The thumbnail's JPEG bytes, or null when there is none or it is not a JPEG.</summary>
    public static byte[]? Read(string path)
    {
        if (Locate(path) is not { } location) return null;
        try
        {
            using var stream = ReadOnlyFile.Open(path, 16384, FileOptions.RandomAccess);
            if (location.Offset + location.Length > stream.Length) return null;
            stream.Position = location.Offset;
            var bytes = new byte[location.Length];
            if (stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false) < bytes.Length) return null;
            return bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? bytes : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
