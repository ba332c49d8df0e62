using SkiaSharp;

namespace Tordavan.Core.Imaging;

/// <summary>
/// Decodes Radiance HDR (.hdr, RGBE): header lines, resolution string, then flat or RLE scanlines of
/// red/green/blue/exponent. The linear values are tone-mapped (Reinhard) and gamma-encoded to 8-bit
/// BGRA for previewing.
/// </summary>
public static class RadianceReader
{
    /// <summary>Header-only. Null if the file is not a usable Radiance image.</summary>
    public static (int Width, int Height)? TryGetSize(string path)
    {
        try
        {
            using var stream = Tordavan.Core.Safety.ReadOnlyFile.Open(path, 8192, FileOptions.SequentialScan);
            // Only the first 8 KB is searched, so a longer header gives null here even though
            // TryDecode reads the whole file.
            var buffer = new byte[Math.Min(8192, stream.Length)];
            // A shorter file fills only part of the buffer; read holds the real count.
            var read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            return ReadHeader(buffer.AsSpan(0, read), out var size, out _) ? size : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static SKBitmap? TryDecode(string path, int maxEdge)
    {
        try
        {
            return Decode(File.ReadAllBytes(path), maxEdge);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>Largest pixel count decoded. Checked after the header is read, before decoding.</summary>
    public const long MaxPixels = 40_000_000L;

    internal static SKBitmap? Decode(ReadOnlySpan<byte> data, int maxEdge)
    {
        if (!ReadHeader(data, out var size, out var offset))
        {
            return null;
        }
        var (width, height) = size;
        if ((long)width * height > MaxPixels)
        {
            return null;
        }
        // The pixel cap keeps this at no more than 160,000,000 bytes, so the int product cannot
        // overflow.
        var bgra = new byte[width * height * 4];
        // The buffer is reused for every row; each successful read rewrites all four bytes of
        // every pixel.
        var scanline = new byte[width * 4];
        for (var y = 0; y < height; y++)
        {
            if (!ReadScanline(data, ref offset, width, scanline))
            {
                return null;
            }
            ToBgra(scanline, width, bgra.AsSpan(y * width * 4, width * 4));
        }
        return BitmapFactory.FromBgra(bgra, width, height, maxEdge);
    }

    /// <summary>False if the data is not a usable Radiance image. Skips the header lines after the
    /// "#?" marker up to the resolution string and returns the offset of the pixel data.</summary>
    private static bool ReadHeader(ReadOnlySpan<byte> data, out (int Width, int Height) size, out int offset)
    {
        size = default;
        offset = 0;
        if (data.Length < 16)
        {
            return false;
        }
        if (!data.StartsWith("#?"u8))
        {
            return false;
        }
        var position = 0;
        while (position < data.Length)
        {
            // A line without a newline ends the search with false. This includes a line cut off at
            // the end of TryGetSize's 8 KB buffer.
            var lineEnd = data[position..].IndexOf((byte)'\n');
            if (lineEnd < 0)
            {
                return false;
            }
            var line = data.Slice(position, lineEnd);
            position += lineEnd + 1;
            if (line.Length == 0)
            {
                continue;
            }
            // The resolution string: "-Y height +X width". Other orientations are not accepted.
            var text = System.Text.Encoding.ASCII.GetString(line).Trim();
            // Every line not starting with "-Y", including the "#?" line and settings lines, is
            // passed over.
            if (!text.StartsWith("-Y", StringComparison.Ordinal))
            {
                continue;
            }
            var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // For example, "-Y 512 +X 768" gives height 512 and width 768. A "-Y" line in any
            // other shape fails the whole header.
            if (parts.Length != 4 || parts[2] != "+X")
            {
                return false;
            }
            if (!int.TryParse(parts[1], out var height) || !int.TryParse(parts[3], out var width))
            {
                return false;
            }
            if (width <= 0 || height <= 0)
            {
                return false;
            }
            size = (width, height);
            // Pixel data begins right after the resolution line's newline.
            offset = position;
            return true;
        }
        return false;
    }

    /// <summary>New-style RLE: each channel independently, a run byte of N &gt; 128 is followed by one
    /// value repeated N - 128 times, otherwise N literal values follow. A scanline that does not start
    /// with the 2, 2, width marker, or a width outside 8-32767, is read as flat RGBE.</summary>
    private static bool ReadScanline(ReadOnlySpan<byte> data, ref int offset, int width, byte[] scanline)
    {
        if (offset + 4 > data.Length)
        {
            return false;
        }
        // The marker is 2, 2, then the width as a big-endian 16-bit value. For example, width 1024
        // is 0x04 0x00.
        if (data[offset] != 2 || data[offset + 1] != 2 || ((data[offset + 2] << 8) | data[offset + 3]) != width || width < 8 || width >= 0x8000)
        {
            return ReadFlatScanline(data, ref offset, width, scanline);
        }
        offset += 4;
        // A channel's whole row is stored before the next channel's, so bytes are interleaved into
        // scanline at a stride of 4.
        for (var channel = 0; channel < 4; channel++)
        {
            var x = 0;
            while (x < width)
            {
                if (offset >= data.Length)
                {
                    return false;
                }
                var run = data[offset++];
                // For example, 130 repeats the next byte twice. A byte of exactly 128 takes the
                // literal branch as 128 values.
                if (run > 128)
                {
                    run -= 128;
                    if (offset >= data.Length || x + run > width)
                    {
                        return false;
                    }
                    var value = data[offset++];
                    for (var i = 0; i < run; i++)
                    {
                        scanline[(x + i) * 4 + channel] = value;
                    }
                }
                else
                {
                    // A zero count would leave x unchanged and loop forever, so it is rejected.
                    if (run == 0 || offset + run > data.Length || x + run > width)
                    {
                        return false;
                    }
                    for (var i = 0; i < run; i++)
                    {
                        scanline[(x + i) * 4 + channel] = data[offset + i];
                    }
                    offset += run;
                }
                x += run;
            }
        }
        return true;
    }

    private static bool ReadFlatScanline(ReadOnlySpan<byte> data, ref int offset, int width, byte[] scanline)
    {
        if (offset + width * 4 > data.Length)
        {
            return false;
        }
        for (var i = 0; i < width; i++)
        {
            for (var channel = 0; channel < 4; channel++)
            {
                scanline[i * 4 + channel] = data[offset + i * 4 + channel];
            }
        }
        offset += width * 4;
        return true;
    }

    /// <summary>RGBE to 8-bit BGRA: the exponent byte is the shared power-of-two scale, each mantissa
    /// is multiplied by 2^(e - 128 - 8); an exponent of 0 is black.</summary>
    private static void ToBgra(byte[] scanline, int width, Span<byte> target)
    {
        for (var i = 0; i < width; i++)
        {
            var rgbe = scanline[i * 4 + 3];
            // For example, exponent 136 scales by 2^0, so mantissa 128 gives 128.0, while exponent
            // 128 gives 0.5.
            float scale = rgbe == 0 ? 0 : MathF.Pow(2, rgbe - 128 - 8);
            // Source order is R, G, B, E; the target is B, G, R, A.
            target[i * 4 + 2] = Encode(scanline[i * 4] * scale);
            target[i * 4 + 1] = Encode(scanline[i * 4 + 1] * scale);
            target[i * 4] = Encode(scanline[i * 4 + 2] * scale);
            target[i * 4 + 3] = 255;
        }
    }

    /// <summary>
    /// Tone map: Reinhard (v / (1 + v)) compresses highlights into 0-1 instead of clipping them. Then
    /// a pow(1/2.2) gamma, because Radiance stores linear light.
    /// </summary>
    private static byte Encode(float value)
    {
        if (value <= 0)
        {
            return 0;
        }
        // For example, 1.0 maps to 0.5, then 0.7297 after gamma, then 186; 0.5 maps to 0.333 and
        // gives 155. Large values approach 255 without clipping.
        return (byte)Math.Clamp((int)MathF.Round(MathF.Pow(value / (1 + value), 1f / 2.2f) * 255f), 0, 255);
    }
}
