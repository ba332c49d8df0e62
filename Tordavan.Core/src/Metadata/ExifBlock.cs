using System.Buffers.Binary;
using System.Text;
using Tordavan.Core.Safety;
using Ifd = System.Collections.Generic.Dictionary<ushort, (ushort Type, int Count, int ValueAt)>;

namespace Tordavan.Core.Metadata;

/// <summary>
/// The TIFF structure that carries EXIF: the APP1 segment of a JPEG, or the head of a TIFF-based
/// file (TIFF, DNG and most camera RAW). Offsets inside it are relative to its start.
/// </summary>
internal sealed class ExifBlock
{
    /// <summary>How much of a TIFF-based file is read for its directories.</summary>
    private const int TiffHeadBytes = 256 * 1024;

    private readonly byte[] _data;
    private readonly bool _little;

    private ExifBlock(byte[] data, long fileOffset, bool fromJpeg)
    {
        _data = data;
        _little = data[0] == (byte)'I';
        FileOffset = fileOffset;
        FromJpeg = fromJpeg;
    }

    /// <summary>Where the block starts in the file.</summary>
    public long FileOffset { get; }

    public bool FromJpeg { get; }

    public static ExifBlock? Load(string path)
    {
        try
        {
            using var stream = ReadOnlyFile.Open(path, 16384, FileOptions.SequentialScan);
            var head = new byte[4];
            if (stream.ReadAtLeast(head, 4, throwOnEndOfStream: false) < 4) return null;
            if (head[0] == 0xFF && head[1] == 0xD8) return FromJpegStream(stream);
            if (!IsTiffHeader(head)) return null;
            var data = new byte[(int)Math.Min(stream.Length, TiffHeadBytes)];
            stream.Position = 0;
            var read = stream.ReadAtLeast(data, data.Length, throwOnEndOfStream: false);
            return read >= 8 ? new ExifBlock(data[..read], 0, false) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static bool IsTiffHeader(ReadOnlySpan<byte> b) =>
        b.Length >= 4 && ((b[0] == 'I' && b[1] == 'I' && b[2] == 42 && b[3] == 0) || (b[0] == 'M' && b[1] == 'M' && b[2] == 0 && b[3] == 42));

    /// <summary>Walks the JPEG markers after SOI up to the scan data, looking for APP1 "Exif".</summary>
    private static ExifBlock? FromJpegStream(Stream stream)
    {
        stream.Position = 2;
        var lengthBytes = new byte[2];
        while (true)
        {
            int b = stream.ReadByte();
            if (b < 0) return null;
            if (b != 0xFF) continue;
            int marker;
            do marker = stream.ReadByte(); while (marker == 0xFF);
            if (marker < 0 || marker == 0xDA || marker == 0xD9) return null;
            if (marker is 0x01 or (>= 0xD0 and <= 0xD7)) continue;
            if (stream.ReadAtLeast(lengthBytes, 2, throwOnEndOfStream: false) < 2) return null;
            int length = BinaryPrimitives.ReadUInt16BigEndian(lengthBytes) - 2;
            if (length < 0) return null;
            if (marker == 0xE1 && length >= 14)
            {
                var payload = new byte[length];
                long start = stream.Position;
                if (stream.ReadAtLeast(payload, length, throwOnEndOfStream: false) < length) return null;
                if (payload.AsSpan().StartsWith("Exif\0\0"u8) && IsTiffHeader(payload.AsSpan(6)))
                    return new ExifBlock(payload[6..], start + 6, true);
                continue;
            }
            stream.Seek(length, SeekOrigin.Current);
        }
    }

    public int FirstIfd => (int)U32(4);

    /// <summary>The entries of the directory at <paramref name="offset"/> by tag; empty when out of range.</summary>
    public Ifd ReadIfd(int offset)
    {
        var entries = new Ifd();
        if (offset < 8 || offset + 2 > _data.Length) return entries;
        int count = U16(offset);
        for (int i = 0; i < count; i++)
        {
            int at = offset + 2 + i * 12;
            if (at + 12 > _data.Length) break;
            ushort type = U16(at + 2);
            long n = U32(at + 4);
            int size = type switch { 3 => 2, 4 or 9 => 4, 5 or 10 => 8, _ => 1 };
            if (n <= 0 || n * size > _data.Length) continue;
            int valueAt = n * size <= 4 ? at + 8 : (int)U32(at + 8);
            if (valueAt < 0 || valueAt + n * size > _data.Length) continue;
            entries.TryAdd(U16(at), (type, (int)n, valueAt));
        }
        return entries;
    }

    /// <summary>Offset of the directory following the one at <paramref name="offset"/>, 0 for none.</summary>
    public int NextIfd(int offset)
    {
        if (offset < 8 || offset + 2 > _data.Length) return 0;
        int at = offset + 2 + U16(offset) * 12;
        return at + 4 <= _data.Length ? (int)U32(at) : 0;
    }

    /// <summary>A SHORT or LONG value.</summary>
    public long? Integer(Ifd ifd, ushort tag)
        => ifd.TryGetValue(tag, out var e) ? e.Type switch { 3 => U16(e.ValueAt), 4 or 9 => U32(e.ValueAt), 1 => _data[e.ValueAt], _ => null } : null;

    /// <summary>A RATIONAL value (or an integer one); null for a zero denominator.</summary>
    public double? Rational(Ifd ifd, ushort tag)
    {
        if (!ifd.TryGetValue(tag, out var e)) return null;
        if (e.Type is not (5 or 10)) return Integer(ifd, tag);
        double num = e.Type == 10 ? (int)U32(e.ValueAt) : U32(e.ValueAt);
        double den = e.Type == 10 ? (int)U32(e.ValueAt + 4) : U32(e.ValueAt + 4);
        return den == 0 ? null : num / den;
    }

    /// <summary>An ASCII value, trimmed; null when empty.</summary>
    public string? Text(Ifd ifd, ushort tag)
    {
        if (!ifd.TryGetValue(tag, out var e) || e.Type is not (2 or 7)) return null;
        var text = Encoding.Latin1.GetString(_data, e.ValueAt, e.Count).TrimEnd('\0', ' ').Trim();
        int nul = text.IndexOf('\0');
        if (nul >= 0) text = text[..nul].Trim();
        return text.Length > 0 ? text : null;
    }

    private ushort U16(int at) => _little ? BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(at)) : BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(at));

    private uint U32(int at) => _little ? BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(at)) : BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(at));
}
