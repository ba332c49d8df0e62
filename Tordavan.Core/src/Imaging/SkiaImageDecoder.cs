using Tordavan.Core.Abstractions;
using Tordavan.Core.Model;
using Tordavan.Core.Safety;
using SkiaSharp;

namespace Tordavan.Core.Imaging;

public sealed class SkiaImageDecoder : IImageDecoder
{
	/// <summary>
	/// Gray and its size may be smaller than the BGRA copy: gray is fitted to maxEdge, while the
	/// colour copy is fitted to SubjectEdge.
	/// </summary>
	private readonly record struct Decoded(byte[] Gray, int Width, int Height, byte[]? Bgra, int BgraWidth, int BgraHeight);

	/// <summary>Long edge when the color sampling path decodes. Color-classification input.</summary>
	public const int SubjectEdge = 896;

	public int ThumbnailHits { get; private set; }
	public int ScaledDecodes { get; private set; }

	public bool CanDecode(MediaFormat format) => SystemCodecs.CanDecode(format);

	public static bool CanOpen(string path)
	{
		// Probes with a full decode at a small size, so a file whose header parses but whose
		// pixels fail still counts as unopenable.
		try { return new SkiaImageDecoder().DecodeGray(path, 512, 320, 1, false) != null; }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
	}

	public ImageDimensions? ReadDimensions(string path)
	{
		var format = FormatDetector.Detect(path);
		// Formats with no Skia decoder skip SKCodec entirely; fallback formats try Skia first and
		// only then the extra decoders.
		if (ExtraFormats.Handles(format))
		{
			return ExtraFormats.TryGetSize(path, format) is { } size
				? new ImageDimensions(size.Width, size.Height) : null;
		}

		try
		{
			using var stream = ReadOnlyFile.Open(path, 32768, FileOptions.SequentialScan);
			using var codec = SKCodec.Create(stream);
			if (codec != null) return new ImageDimensions(codec.Info.Width, codec.Info.Height);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }

		return ExtraFormats.HandlesAsFallback(format) && ExtraFormats.TryGetSize(path, format) is { } fallback
			? new ImageDimensions(fallback.Width, fallback.Height) : null;
	}

	public GrayImage? DecodeGray(string path, int maxEdge, int minShortEdge, int orientation, bool allowEmbeddedThumbnail)
		=> DecodeGray(path, maxEdge, minShortEdge, orientation, allowEmbeddedThumbnail, false);

	/// <summary>
	/// <paramref name="withColor"/> also keeps a BGRA copy whose long edge is capped at <see cref="SubjectEdge"/>.
	/// </summary>
	public GrayImage? DecodeGray(string path, int maxEdge, int minShortEdge, int orientation, bool allowEmbeddedThumbnail, bool withColor)
	{
		var format = FormatDetector.Detect(path);
		if (ExtraFormats.Handles(format)) return DecodeExtraGray(path, format, maxEdge, orientation);

		// A thumbnail is only tried when the caller allows it; a rejected or unreadable one falls
		// through to the full decode.
		if (allowEmbeddedThumbnail && TryDecodeThumbnail(path, maxEdge, minShortEdge, orientation, withColor) is { } thumbnail)
		{
			ThumbnailHits++;
			return thumbnail;
		}

		var scaled = DecodeScaled(path, maxEdge, orientation, withColor);
		if (scaled != null)
		{
			ScaledDecodes++;
			return scaled;
		}

		// Null when neither the thumbnail, Skia, nor a fallback decoder produced pixels.
		return ExtraFormats.HandlesAsFallback(format) ? DecodeExtraGray(path, format, maxEdge, orientation) : null;
	}

	/// <summary>
	/// An embedded thumbnail whose short edge is below <paramref name="minShortEdge"/> is rejected.
	/// EXIF orientation still applies: the thumbnail carries its own rotation the same way the image does.
	/// </summary>
	private GrayImage? TryDecodeThumbnail(string path, int maxEdge, int minShortEdge, int orientation, bool withColor)
	{
		if (ExifThumbnail.Locate(path) is not { } location) return null;
		var shortEdge = Math.Min(location.Width, location.Height);
		// A zero EXIF size is treated as unknown rather than too small; the decoded size is
		// checked again below.
		if (shortEdge > 0 && shortEdge < minShortEdge) return null;

		var jpeg = ExifThumbnail.Read(path);
		if (jpeg == null) return null;

		using var data = SKData.CreateCopy(jpeg);
		using var codec = SKCodec.Create(data);
		if (codec == null) return null;

		// Trust the decoded size, not the EXIF claim.
		if (Math.Min(codec.Info.Width, codec.Info.Height) < minShortEdge) return null;

		var decoded = DecodeToGray(codec, maxEdge, withColor);
		// The thumbnail is decoded from an in-memory copy, so the file stream is not held during
		// decoding.
		return decoded is { } value ? Assemble(value, orientation, true) : null;
	}

	private static GrayImage? DecodeScaled(string path, int maxEdge, int orientation, bool withColor)
	{
		try
		{
			using var stream = ReadOnlyFile.Open(path, 128 * 1024, FileOptions.SequentialScan);
			using var codec = SKCodec.Create(stream);
			if (codec == null) return null;

			var decoded = DecodeToGray(codec, maxEdge, withColor);
			return decoded is { } value ? Assemble(value, orientation, false) : null;
		}
		// SkiaSharp throws ArgumentException rather than returning null on some malformed files.
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
	}

	private static GrayImage? Assemble(Decoded decoded, int orientation, bool fromThumbnail)
	{
		var (pixels, width, height) = GrayOps.ApplyOrientation(decoded.Gray, decoded.Width, decoded.Height, orientation);
		byte[]? bgra = null;
		var bgraWidth = 0;
		var bgraHeight = 0;
		if (decoded.Bgra != null)
		{
			(bgra, bgraWidth, bgraHeight) = GrayOps.ApplyOrientationBgra(decoded.Bgra, decoded.BgraWidth, decoded.BgraHeight, orientation);
		}

		return new GrayImage { Width = width, Height = height, Pixels = pixels, FromEmbeddedThumbnail = fromThumbnail, Bgra = bgra, BgraWidth = bgraWidth, BgraHeight = bgraHeight };
	}

	/// <summary>
	/// Formats without a Skia decoder. The extra decoders apply their own embedded rotation, so
	/// only the difference against <paramref name="orientation"/> is left to apply here.
	/// </summary>
	private static GrayImage? DecodeExtraGray(string path, MediaFormat format, int maxEdge, int orientation)
	{
		using var bitmap = ExtraFormats.TryDecode(path, format, maxEdge);
		if (bitmap == null) return null;

		var gray = GrayOps.ToGray(bitmap);
		var width = bitmap.Width;
		var height = bitmap.Height;

		// For example 4000x3000 with maxEdge 1024 scales
		// by 0.256 to 1024x768.
		var longEdge = Math.Max(width, height);
		if (maxEdge > 0 && longEdge > maxEdge)
		{
			var scale = (double)maxEdge / longEdge;
			var targetWidth = Math.Max(1, (int)Math.Round(width * scale));
			var targetHeight = Math.Max(1, (int)Math.Round(height * scale));
			gray = GrayOps.Resample(gray, width, height, targetWidth, targetHeight);
			width = targetWidth;
			height = targetHeight;
		}

		// Orientation runs after the resample, so the rotated result keeps the capped long edge.
		var (pixels, outWidth, outHeight) = GrayOps.ApplyOrientation(gray, width, height, ExtraFormats.RemainingOrientation(format, orientation));
		return new GrayImage { Width = outWidth, Height = outHeight, Pixels = pixels, FromEmbeddedThumbnail = false };
	}

	/// <summary>
	/// The color path is bounded by <see cref="SubjectEdge"/> rather than <paramref name="maxEdge"/>.
	/// </summary>
	private static Decoded? DecodeToGray(SKCodec codec, int maxEdge, bool withColor = false)
	{
		var width = codec.Info.Width;
		var height = codec.Info.Height;
		if (width <= 0 || height <= 0) return null;

		// With colour the decode is at least SubjectEdge, so for example maxEdge 256 still decodes
		// near 896 and the gray copy is fitted down afterwards.
		var decodeEdge = withColor ? Math.Max(maxEdge, SubjectEdge) : maxEdge;
		var longEdge = Math.Max(width, height);
		// GetScaledDimensions may return a size other than the exact scale, since codecs only
		// support certain scales.
		var scale = longEdge <= decodeEdge ? 1f : (float)decodeEdge / longEdge;
		var size = codec.GetScaledDimensions(scale);
		if (size.Width <= 0 || size.Height <= 0) size = new SKSizeI(width, height);

		// Color sampling needs the full decode edge, so the scale steps up until the decoded size reaches it.
		if (withColor)
		{
			// Each step raises the scale by 25%, stopping at 1; the loop also ends once a
			// supported size reaches decodeEdge.
			while (Math.Max(size.Width, size.Height) < decodeEdge && scale < 1f)
			{
				scale = Math.Min(1f, scale * 1.25f);
				var next = codec.GetScaledDimensions(scale);
				if (next.Width <= 0 || next.Height <= 0) break;
				size = next;
			}
		}

		using var decoded = DecodePixels(codec, size, width, height, decodeEdge);
		if (decoded == null) return null;

		var gray = GrayOps.ToGray(decoded);
		var decodedWidth = decoded.Width;
		var decodedHeight = decoded.Height;

		byte[]? bgra = null;
		var bgraWidth = 0;
		var bgraHeight = 0;
		if (withColor)
		{
			// The decoded bitmap is already BGRA; the color buffer is copied from it, or from a smaller fit
			// when it is larger than SubjectEdge.
			SKBitmap? copy = null;
			// The colour copy is taken before the gray resample below, so it stays at up to
			// SubjectEdge even when maxEdge is smaller.
			if (Math.Max(decoded.Width, decoded.Height) > SubjectEdge) copy = Fit(decoded, SubjectEdge);
			// Disposes only the resized copy; the decoded bitmap is disposed by its own using.
			using var owned = copy;
			var frame = owned ?? decoded;
			bgra = frame.GetPixelSpan().ToArray();
			bgraWidth = frame.Width;
			bgraHeight = frame.Height;
		}

		var edge = Math.Max(decodedWidth, decodedHeight);
		// With maxEdge at or below zero every positive edge exceeds it, so the gray copy is always
		// resampled and collapses to 1x1.
		if (edge > maxEdge)
		{
			var fit = (double)maxEdge / edge;
			var targetWidth = Math.Max(1, (int)Math.Round(decodedWidth * fit));
			var targetHeight = Math.Max(1, (int)Math.Round(decodedHeight * fit));
			gray = GrayOps.Resample(gray, decodedWidth, decodedHeight, targetWidth, targetHeight);
			decodedWidth = targetWidth;
			decodedHeight = targetHeight;
		}

		return new Decoded(gray, decodedWidth, decodedHeight, bgra, bgraWidth, bgraHeight);
	}

	private static SKBitmap? Fit(SKBitmap bitmap, int edge)
	{
		var longEdge = Math.Max(bitmap.Width, bitmap.Height);
		// Null means no resize is needed, and the caller then uses the source bitmap.
		if (longEdge <= edge) return null;

		var fit = (double)edge / longEdge;
		var info = new SKImageInfo(Math.Max(1, (int)Math.Round(bitmap.Width * fit)), Math.Max(1, (int)Math.Round(bitmap.Height * fit)), SKColorType.Bgra8888, SKAlphaType.Premul);
		return bitmap.Resize(info, SKFilterQuality.Medium);
	}

	/// <summary>
	/// When decoding at the requested size fails, power-of-two scales are tried from the smallest that still
	/// covers <paramref name="decodeEdge"/> up to full size. Always yields a BGRA bitmap.
	/// </summary>
	private static SKBitmap? DecodePixels(SKCodec codec, SKSizeI size, int srcWidth, int srcHeight, int decodeEdge)
	{
		var bitmap = TryDecode(codec, size);
		if (bitmap != null) return bitmap;

		var source = Math.Max(srcWidth, srcHeight);
		var factor = 1;
		// Finds the largest power of two that keeps the long edge at or above decodeEdge; for
		// example 6000 with 896 gives factor 4 (1500).
		for (; source / (factor * 2) >= decodeEdge; factor *= 2) { }

		for (; factor >= 1; factor /= 2)
		{
			var fallback = codec.GetScaledDimensions(1f / factor);
			// The requested size has already failed, so it is not decoded again.
			if (fallback == size) continue;

			var decoded = TryDecode(codec, fallback);
			if (decoded != null) return decoded;
		}

		return null;
	}

	private static SKBitmap? TryDecode(SKCodec codec, SKSizeI size)
	{
		if (size.Width <= 0 || size.Height <= 0) return null;

		var info = new SKImageInfo(size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
		var bitmap = new SKBitmap(info);
		var result = codec.GetPixels(info, bitmap.GetPixels());
		// Incomplete input is still accepted; the undecoded rows are kept, so truncated files
		// still give an image.
		if (result is SKCodecResult.Success or SKCodecResult.IncompleteInput) return bitmap;

		// The bitmap is owned here until it is returned, so a failed decode must release it.
		bitmap.Dispose();
		return null;
	}
}
