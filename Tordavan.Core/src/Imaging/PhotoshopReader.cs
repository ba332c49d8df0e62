using System.Buffers.Binary;
using SkiaSharp;

namespace Tordavan.Core.Imaging;

/// <summary>
/// Decodes the composite (flattened) image of a Photoshop (.psd) file. Parses the header, skips the
/// color-mode, image-resource and layer/mask sections without touching them, then reads channel
/// 0..2 of the image-data section (Adobe Photoshop File Formats Specification, "Image Data"). Layer
/// content is never decoded. RAW samples or PackBits (RLE) compression; ZIP-compressed, CMYK, Lab and
/// indexed/Duotone files return null.
/// </summary>
public static class PhotoshopReader
{
    /// <summary>Largest pixel count decoded. Checked after the header is read, before decoding.</summary>
    public const long MaxPixels = 40_000_000L;

    /// <summary>Reads the file and returns the composite decoded (see the class summary), or null.</summary>
    public static SKBitmap? TryDecode(string path, int maxEdge)
    {
        // Only I/O, access and out-of-memory failures become null; any other exception reaches the
        // caller.
        try
        {
            return Decode(File.ReadAllBytes(path), maxEdge);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>Width and height from the fixed header alone, or null if it is not a usable PSD/PSB.</summary>
    public static (int Width, int Height)? TryGetSize(string path)
    {
        try
        {
            using var stream = Tordavan.Core.Safety.ReadOnlyFile.Open(path, HeaderSize, FileOptions.None);
            var header = new byte[HeaderSize];
            var read = stream.ReadAtLeast(header, HeaderSize, throwOnEndOfStream: false);
            return ReadHeader(header.AsSpan(0, read), out var info) ? (info.Width, info.Height) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Length of the fixed header, four-byte signature included. Same layout for PSD (1) and PSB (2).</summary>
    private const int HeaderSize = 26;
    /// <summary>Version number of a PSB (large document) file.</summary>
    private const int PsbVersion = 2;

    internal static SKBitmap? Decode(ReadOnlySpan<byte> data, int maxEdge)
    {
        if (!ReadHeader(data, out var info))
        {
            return null;
        }
        // The product is taken in 64 bits so it cannot wrap. The cap also keeps the BGRA buffer at
        // no more than 160,000,000 bytes.
        if ((long)info.Width * info.Height > MaxPixels)
        {
            return null;
        }
        // Depth 1 and depth 32 are rejected along with every mode other than greyscale (1) and RGB
        // (3).
        if (info.ColorMode is not (1 or 3) || info.Depth is not (8 or 16)) // greyscale / RGB only
        {
            return null;
        }
        var offset = HeaderSize;
        // The image-data section starts directly after the third section, so all three must be
        // stepped over in order.
        for (var section = 0; section < 3; section++) // color mode, image resources, layer and mask info (skipped unread)
        {
            if (!SkipSection(data, ref offset, info.Version, section))
            {
                return null;
            }
        }
        if (offset + 2 > data.Length)
        {
            return null;
        }
        var compression = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2));
        offset += 2;
        var planes = info.ColorMode == 3 ? 3 : 1;
        if (info.Channels < planes) // the file must carry every plane the color mode needs
        {
            return null;
        }
        int width = info.Width, height = info.Height;
        var bytesPerSample = info.Depth / 8;
        var channelData = new byte[planes][];
        switch (compression)
        {
            case 0: // raw
                for (var p = 0; p < planes; p++)
                {
                    // Raw planes are stored one after another, each width × height samples. For
                    // example, 100×50 at 16 bits is 10,000 bytes per plane. Any channels after the
                    // needed planes are left unread.
                    long rawSize = (long)width * height * bytesPerSample;
                    if (offset + rawSize > data.Length)
                    {
                        return null;
                    }
                    channelData[p] = data.Slice(offset, (int)rawSize).ToArray();
                    offset += (int)rawSize;
                }
                break;
            case 1: // PackBits, scanline lengths first
                if (!ReadRunLength(data, ref offset, info, planes, width, height, bytesPerSample, channelData))
                {
                    return null;
                }
                break;
            default:                    // 2/3 = ZIP, not supported
                return null;
        }
        long bgraBytes = (long)width * height * 4;
        var bgra = new byte[bgraBytes <= int.MaxValue ? (int)bgraBytes : 0];
        if (bgra.Length == 0)
        {
            return null;
        }
        var sixteenBit = info.Depth == 16;
        for (var i = 0; i < width * height; i++)
        {
            // Greyscale copies its single plane into R, G and B.
            byte r = Sample(channelData[0], i, sixteenBit), g = planes == 3 ? Sample(channelData[1], i, sixteenBit) : r, b = planes == 3 ? Sample(channelData[2], i, sixteenBit) : r;
            bgra[i * 4] = b;
            bgra[i * 4 + 1] = g;
            bgra[i * 4 + 2] = r;
            bgra[i * 4 + 3] = 255;
        }
        return BitmapFactory.FromBgra(bgra, width, height, maxEdge);
    }

    /// <summary>False if the data is not a usable PSD — only PSD (1) and PSB (2) versions are recognised.</summary>
    private static bool ReadHeader(ReadOnlySpan<byte> data, out Info info)
    {
        info = default;
        if (data.Length < HeaderSize)
        {
            return false;
        }
        if (!data.StartsWith("8BPS"u8))
        {
            return false;
        }
        var version = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(4, 2));
        if (version is not (1 or PsbVersion))
        {
            return false;
        }
        var channels = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(12, 2));
        // Header layout: signature 0-3, version 4-5, six reserved bytes, channels 12-13, height
        // 14-17, width 18-21, depth 22-23, mode 24-25. Height comes before width.
        var height = (int)BinaryPrimitives.ReadUInt32BigEndian(data.Slice(14, 4));
        var width = (int)BinaryPrimitives.ReadUInt32BigEndian(data.Slice(18, 4));
        var depth = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(22, 2));
        var colorMode = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(24, 2));
        if (channels is < 1 or > 56)
        {
            return false;
        }
        if (width <= 0 || height <= 0 || width > int.MaxValue || height > int.MaxValue)
        {
            return false;
        }
        info = new Info(version, channels, width, height, depth, colorMode);
        return true;
    }

    /// <summary>Steps past one length-prefixed section; in a PSB the layer and mask section's length is eight bytes wide.</summary>
    private static bool SkipSection(ReadOnlySpan<byte> data, ref int offset, int version, int index)
    {
        // Only section index 2 of a PSB has an eight-byte length; every other length is four
        // bytes.
        var lengthSize = version == PsbVersion && index == 2 ? 8 : 4;
        if (offset + lengthSize > data.Length)
        {
            return false;
        }
        var length = version == PsbVersion && index == 2 ? (long)BinaryPrimitives.ReadUInt64BigEndian(data.Slice(offset, 8)) : BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4));
        offset += lengthSize;
        // A 64-bit length above long.MaxValue turns negative in the cast, so the sign test rejects
        // it before it reaches the offset.
        if (length < 0 || offset + length > data.Length)
        {
            return false;
        }
        offset += (int)length;
        return true;
    }

    /// <summary>PackBits. One length per scanline per channel, all channels together, lengths first.</summary>
    private static bool ReadRunLength(ReadOnlySpan<byte> data, ref int offset, Info info, int planes, int width, int height, int bytesPerSample, byte[][] channelData)
    {
        var lengthSize = info.Version == PsbVersion ? 4 : 2;
        // The length table covers every channel in the file, not just the decoded planes. For
        // example, 1000 rows × 4 channels in a PSD is 8,000 bytes of lengths.
        var scanlines = (long)height * info.Channels;
        if (offset + scanlines * lengthSize > data.Length)
        {
            return false;
        }
        var lengths = new int[scanlines];
        for (var i = 0; i < scanlines; i++)
        {
            // A PSB length above int.MaxValue becomes negative here, and that row is rejected
            // below.
            lengths[i] = lengthSize == 2 ? BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset + i * 2, 2)) : (int)BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset + i * 4, 4));
        }
        offset += (int)(scanlines * lengthSize);
        var rowBytes = width * bytesPerSample;
        for (var p = 0; p < planes; p++)
        {
            var plane = new byte[(long)rowBytes * height];
            for (var y = 0; y < height; y++)
            {
                // Channel p's rows start at p × height because the table lists channels in order.
                var length = lengths[p * height + y];
                if (length < 0 || offset + (long)length > data.Length)
                {
                    return false;
                }
                // Each row must fill exactly rowBytes; a run that would overshoot fails the whole
                // image.
                if (!Unpack(data.Slice(offset, length), plane.AsSpan(y * rowBytes, rowBytes)))
                {
                    return false;
                }
                offset += length;
            }
            channelData[p] = plane;
        }
        return true;
    }

    /// <summary>PackBits run table: count byte N, then N+1 literals for N &gt;= 0, or one byte
    /// repeated 1-N times for N -1..-127; -128 is a no-op.</summary>
    private static bool Unpack(ReadOnlySpan<byte> source, Span<byte> target)
    {
        var i = 0;
        var o = 0;
        // Decoding stops once the row is full, and any leftover source bytes are ignored.
        while (o < target.Length)
        {
            if (i >= source.Length)
            {
                return false;
            }
            var n = unchecked((sbyte)source[i++]);
            if (n >= 0)
            {
                // For example, N = 2 copies the next three bytes.
                var run = n + 1;
                if (i + run > source.Length || o + run > target.Length)
                {
                    return false;
                }
                source.Slice(i, run).CopyTo(target[o..]);
                i += run;
                o += run;
            }
            else if (n != -128)
            {
                // For example, N = -3 (byte 0xFD) repeats the next byte four times.
                var run = 1 - n;
                if (i >= source.Length || o + run > target.Length)
                {
                    return false;
                }
                var value = source[i++];
                target.Slice(o, run).Fill(value);
                o += run;
            }
        }
        return true;
    }

    /// <summary>16-bit samples are stored big-endian; the high byte is the 8-bit value.</summary>
    private static byte Sample(byte[] plane, int index, bool sixteenBit)
    {
        var offset = sixteenBit ? index * 2 : index;
        return offset < plane.Length ? plane[offset] : (byte)0;
    }

    private readonly record struct Info(int Version, int Channels, int Width, int Height, int Depth, int ColorMode);
}
