using SkiaSharp;

namespace Tordavan.Core.Imaging;

/// <summary>
/// Targa (.tga) decoder. Handles uncompressed and RLE data, colour-mapped, truecolor and grayscale images
/// at 8, 16, 24 and 32 bits, and honours the top-left origin flag.
/// </summary>
public static class TargaReader
{
	/// <summary>Largest pixel count that is decoded.</summary>
	public const long MaxPixels = 40_000_000;

	private const int HeaderSize = 18;

	public static SKBitmap? TryDecode(string path, int maxEdge)
	{
		try { return Decode(File.ReadAllBytes(path), maxEdge); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or OutOfMemoryException) { return null; }
	}

	/// <summary>Width and height from the 18-byte header, or null when the header is not one Decode accepts.</summary>
	public static (int Width, int Height)? TryGetSize(string path)
	{
		try
		{
			using var stream = Tordavan.Core.Safety.ReadOnlyFile.Open(path, HeaderSize, FileOptions.None);
			var header = new byte[HeaderSize];
			if (stream.ReadAtLeast(header, HeaderSize, throwOnEndOfStream: false) < HeaderSize) return null;
			var width = header[12] | (header[13] << 8);
			var height = header[14] | (header[15] << 8);
			var baseType = header[2] is 9 or 10 or 11 ? header[2] - 8 : header[2];
			if (width <= 0 || height <= 0 || baseType is not (1 or 2 or 3) || header[16] is not (8 or 16 or 24 or 32)) return null;
			return (width, height);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
	}

	/// <summary>Decode a .tga's bytes. Exposed for tests.</summary>
	internal static SKBitmap? Decode(ReadOnlySpan<byte> data, int maxEdge)
	{
		// The fixed 18-byte header must be complete before any field is read.
		if (data.Length < HeaderSize) return null;

		var idLength = data[0];
		var colorMapType = data[1];
		var rawType = data[2];
		var colorMapLength = data[5] | (data[6] << 8);
		var colorMapDepth = data[7];
		var width = data[12] | (data[13] << 8);
		var height = data[14] | (data[15] << 8);
		var bitsPerPixel = data[16];
		var descriptor = data[17];

		if (width <= 0 || height <= 0) return null;
		// Checked before allocating the BGRA buffer; the 16-bit fields cap each side at 65535, and
		// a long multiply avoids overflow.
		if ((long)width * height > MaxPixels) return null;

		// Types 9 to 11 are the RLE forms of 1 to 3, so subtracting 8 yields the base type.
		var runLength = rawType is 9 or 10 or 11;
		var baseType = runLength ? rawType - 8 : rawType;
		if (baseType is not (1 or 2 or 3)) return null;
		if (bitsPerPixel is not (8 or 16 or 24 or 32)) return null;

		var pixelOffset = HeaderSize + idLength;
		if (pixelOffset > data.Length) return null;
		byte[]? palette = null;
		if (colorMapType == 1 && colorMapLength > 0)
		{
			// Rounds bits up to bytes, so a 15-bit map uses 2-byte entries.
			var entrySize = (colorMapDepth + 7) / 8;
			if (entrySize is not (2 or 3 or 4)) return null;

			var length = colorMapLength * entrySize;
			if (pixelOffset + length > data.Length) return null;

			// The palette is stored expanded to BGRA, so each index reads 4 bytes.
			palette = new byte[colorMapLength * 4];
			for (var i = 0; i < colorMapLength; i++)
				ReadPixel(data.Slice(pixelOffset + i * entrySize, entrySize), entrySize * 8, palette.AsSpan(i * 4, 4));

			// The colour map sits between the image ID and the pixel data, so the pixels start
			// after it.
			pixelOffset += length;
		}
		// Truecolor and grayscale images may carry a colour map too; it is skipped, not applied.
		if (baseType != 1) palette = null;

		// A colour-mapped image cannot be decoded without its palette.
		if (baseType == 1 && palette == null) return null;

		var bytesPerPixel = bitsPerPixel / 8;
		var pixelCount = width * height;
		// Cannot overflow: MaxPixels times 4 is 160 million, well below int.MaxValue.
		var bgra = new byte[pixelCount * 4];

		var pixelData = data[pixelOffset..];
		var decoded = runLength
			? ReadRunLength(pixelData, bytesPerPixel, bitsPerPixel, palette, bgra, pixelCount)
			: ReadFlat(pixelData, bytesPerPixel, bitsPerPixel, palette, bgra, pixelCount);
		if (!decoded) return null;

		// Bit 5 of the descriptor marks a top-left origin; without it the rows are stored bottom-up.
		if ((descriptor & 0x20) == 0) FlipVertically(bgra, width, height);

		return BitmapFactory.FromBgra(bgra, width, height, maxEdge);
	}

	private static bool ReadFlat(ReadOnlySpan<byte> source, int bytesPerPixel, int depth, byte[]? palette, byte[] target, int pixelCount)
	{
		// The payload must hold every declared pixel.
		if (source.Length < (long)pixelCount * bytesPerPixel) return false;

		for (var i = 0; i < pixelCount; i++)
			WritePixel(source.Slice(i * bytesPerPixel, bytesPerPixel), depth, palette, target.AsSpan(i * 4, 4));

		return true;
	}

	private static bool ReadRunLength(ReadOnlySpan<byte> source, int bytesPerPixel, int depth, byte[]? palette, byte[] target, int pixelCount)
	{
		var pos = 0;
		var written = 0;

		Span<byte> pixel = stackalloc byte[4];
		while (written < pixelCount)
		{
			if (pos >= source.Length) return false;
			var header = source[pos++];
			var run = (header & 0x7F) + 1;
			// A run that crosses the declared pixel count fails the file instead of being clipped.
			if (written + run > pixelCount) return false;

			// The high bit marks a repeated pixel stored once; otherwise run literal pixels
			// follow.
			if ((header & 0x80) != 0)
			{
				if (pos + bytesPerPixel > source.Length) return false;
				WritePixel(source.Slice(pos, bytesPerPixel), depth, palette, pixel);
				pos += bytesPerPixel;

				for (var i = 0; i < run; i++) pixel.CopyTo(target.AsSpan((written + i) * 4, 4));
			}
			else
			{
				if (pos + run * bytesPerPixel > source.Length) return false;
				for (var i = 0; i < run; i++)
					WritePixel(source.Slice(pos + i * bytesPerPixel, bytesPerPixel), depth, palette, target.AsSpan((written + i) * 4, 4));
				pos += run * bytesPerPixel;
			}

			written += run;
		}

		return true;
	}

	private static void WritePixel(ReadOnlySpan<byte> source, int depth, byte[]? palette, Span<byte> target)
	{
		if (palette != null)
		{
			// Out-of-range indices leave the pixel transparent black rather than failing the file.
			var index = (depth == 8 ? source[0] : source[0] | (source[1] << 8)) * 4;
			if (index + 4 <= palette.Length)
			{
				palette.AsSpan(index, 4).CopyTo(target);
			}
			else
			{
				target.Clear();
			}

			return;
		}

		ReadPixel(source, depth, target);
	}

	/// <summary>Targa stores B, G, R[, A]. Depths without an alpha channel get opaque alpha.</summary>
	private static void ReadPixel(ReadOnlySpan<byte> source, int bits, Span<byte> target)
	{
		switch (bits)
		{
			case 8:
				target[0] = target[1] = target[2] = source[0];
				target[3] = 255;
				break;
			// Expands 5 bits to 8 by shifting, so the brightest channel is 248, not 255.
			case 15 or 16:
				// 1-5-5-5 with the top bit ignored; the pixel is opaque.
				var p16 = source[0] | (source[1] << 8);
				target[0] = (byte)((p16 & 0x1F) << 3);
				target[1] = (byte)(((p16 >> 5) & 0x1F) << 3);
				target[2] = (byte)(((p16 >> 10) & 0x1F) << 3);
				target[3] = 255;
				break;
			case 24:
				target[0] = source[0];
				target[1] = source[1];
				target[2] = source[2];
				target[3] = 255;
				break;
			// 32-bit data and 32-bit palette entries land here; their fourth byte is alpha.
			default:
				target[0] = source[0];
				target[1] = source[1];
				target[2] = source[2];
				target[3] = source[3];
				break;
		}
	}

	private static void FlipVertically(byte[] pixels, int width, int height)
	{
		var stride = width * 4;
		var row = new byte[stride];

		// The middle row of an odd height stays where it is.
		for (var y = 0; y < height / 2; y++)
		{
			var top = y * stride;
			var bottom = (height - 1 - y) * stride;
			Array.Copy(pixels, top, row, 0, stride);
			Array.Copy(pixels, bottom, pixels, top, stride);
			Array.Copy(row, 0, pixels, bottom, stride);
		}
	}
}
