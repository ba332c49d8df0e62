using System;
using System.Buffers.Binary;
using System.IO;

namespace CymeFen.Png;

/// <summary>
/// Mastering display color volume (mDCv chunk) per
/// https://www.w3.org/TR/png/#mDCv-chunk and ITU-T H.273.
/// </summary>
/// <remarks>
/// All chromaticity and luminance fields are stored exactly as they appear on the
/// wire; callers compute the floating-point values via
/// <c>value / 50000.0</c> for chromaticity and <c>value / 10000.0</c> for luminance,
/// per the encoding in the PNG 3 spec.
/// </remarks>
public sealed record MdcvChunk(
    ushort RedX, ushort RedY,
    ushort GreenX, ushort GreenY,
    ushort BlueX, ushort BlueY,
    ushort WhitePointX, ushort WhitePointY,
    uint MaxLuminanceUnits, uint MinLuminanceUnits)
{
    internal static MdcvChunk Read(ReadOnlySpan<byte> chunkData)
    {
        // Both shorter and longer input are rejected, so trailing bytes never pass silently; a
        // zero-length chunk fails here too.
        if (chunkData.Length != 24)
        {
            throw new InvalidDataException(
                $"mDCv chunk length must be 24, got {chunkData.Length}");
        }

        // The layout is eight 2-byte fields followed by two 4-byte luminance fields, and the order
        // must match Write for a round trip to be byte-identical.
        return new MdcvChunk(
            BinaryPrimitives.ReadUInt16BigEndian(chunkData[0..2]),
            BinaryPrimitives.ReadUInt16BigEndian(chunkData[2..4]),
            BinaryPrimitives.ReadUInt16BigEndian(chunkData[4..6]),
            BinaryPrimitives.ReadUInt16BigEndian(chunkData[6..8]),
            BinaryPrimitives.ReadUInt16BigEndian(chunkData[8..10]),
            BinaryPrimitives.ReadUInt16BigEndian(chunkData[10..12]),
            BinaryPrimitives.ReadUInt16BigEndian(chunkData[12..14]),
            BinaryPrimitives.ReadUInt16BigEndian(chunkData[14..16]),
            BinaryPrimitives.ReadUInt32BigEndian(chunkData[16..20]),
            BinaryPrimitives.ReadUInt32BigEndian(chunkData[20..24]));
    }

    /// <summary>
    /// dst needs at least 24 bytes, or the range slicing throws before anything is written; bytes
    /// past 24 are left untouched.
    /// </summary>
    internal void Write(Span<byte> dst)
    {
        BinaryPrimitives.WriteUInt16BigEndian(dst[0..2], RedX);
        BinaryPrimitives.WriteUInt16BigEndian(dst[2..4], RedY);
        BinaryPrimitives.WriteUInt16BigEndian(dst[4..6], GreenX);
        BinaryPrimitives.WriteUInt16BigEndian(dst[6..8], GreenY);
        BinaryPrimitives.WriteUInt16BigEndian(dst[8..10], BlueX);
        BinaryPrimitives.WriteUInt16BigEndian(dst[10..12], BlueY);
        BinaryPrimitives.WriteUInt16BigEndian(dst[12..14], WhitePointX);
        BinaryPrimitives.WriteUInt16BigEndian(dst[14..16], WhitePointY);
        // A stored 10000000 yields 1000.0 after dividing by 10000.0.
        BinaryPrimitives.WriteUInt32BigEndian(dst[16..20], MaxLuminanceUnits);
        BinaryPrimitives.WriteUInt32BigEndian(dst[20..24], MinLuminanceUnits);
    }
}

/// <summary>
/// Content light level info (cLLI chunk) per the PNG 3 spec.
/// </summary>
/// <remarks>
/// Both fields are stored exactly as they appear on the wire; callers compute the
/// floating-point values via <c>value / 10000.0</c> per the encoding in the PNG 3
/// spec.
/// </remarks>
public sealed record ClliChunk(uint MaxCllUnits, uint MaxFallUnits)
{
    internal static ClliChunk Read(ReadOnlySpan<byte> chunkData)
    {
        // Only exactly 8 bytes are accepted.
        if (chunkData.Length != 8)
        {
            throw new InvalidDataException(
                $"cLLI chunk length must be 8, got {chunkData.Length}");
        }

        return new ClliChunk(
            BinaryPrimitives.ReadUInt32BigEndian(chunkData[0..4]),
            BinaryPrimitives.ReadUInt32BigEndian(chunkData[4..8]));
    }

    /// <summary>
    /// dst needs at least 8 bytes; the field order matches Read.
    /// </summary>
    internal void Write(Span<byte> dst)
    {
        BinaryPrimitives.WriteUInt32BigEndian(dst[0..4], MaxCllUnits);
        BinaryPrimitives.WriteUInt32BigEndian(dst[4..8], MaxFallUnits);
    }
}
