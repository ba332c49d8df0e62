using System.Runtime.InteropServices;
using Tordavan.Core.Model;

namespace Tordavan.Core.Imaging;

/// <summary>
/// Whether a format can be decoded through a system codec (WIC) or a bundled decoder.
///</summary>
public static class SystemCodecs
{
	/// <summary>Whether the app can read this format at all.</summary>
	public static bool CanDecode(MediaFormat format)
		=> format.IsDecodable() || (format.NeedsSystemCodec() && Supports(format));

	/// <summary>Whether the app can read this format by any route at all.</summary>
	public static bool Supports(MediaFormat format) => format switch
	{
		MediaFormat.Heic or MediaFormat.Avif => HeifSupported.Value,
		MediaFormat.RawOther => RawSupported.Value,
		MediaFormat.JpegXl or MediaFormat.RawCr3 => BundledSupports(format),
		_ => false
	};

	/// <summary>
	/// Whether decoding this format goes through WIC. HEIF honours <see cref="HeifRoute"/>; the RAW
	/// formats depend on the WIC RAW codec.
	/// </summary>
	public static bool ViaWic(MediaFormat format) => format switch
	{
		MediaFormat.Heic or MediaFormat.Avif => HeifSupported.Value,
		MediaFormat.RawCr3 or MediaFormat.RawOther => RawSupported.Value,
		_ => false
	};

	private static bool Probe(Guid container)
	{
		// WIC exists only on Windows; elsewhere only Skia and the bundled decoders are available.
		if (!OperatingSystem.IsWindows()) return false;

		try
		{
			var factory = WicImageReader.Factory;
			if (factory == null) return false;

			// A missing decoder throws.
			factory.CreateDecoder(ref container, nint.Zero);
			return true;
		}
		catch (COMException e) when (e.HResult == WicConstants.ComponentNotFound) { return false; }
		catch (Exception e) when (e is COMException or InvalidCastException or NotSupportedException)
		{
			return false;
		}
	}

	/// <summary>Whether a bundled decoder covers this format.</summary>
	public static bool BundledSupports(MediaFormat format) => format switch
	{
		MediaFormat.JpegXl => BundledJxl.Available,
		MediaFormat.RawCr3 => BundledCanonRaw.Supports(format),
		_ => false
	};

	/// <summary>The HEIF route from the TORDAVAN_HEIF environment variable; "off" or "bundled" keep WIC out.</summary>
	private static class HeifRoute
	{
		/// <summary>
		/// Read once per process; a changed variable takes effect only after restart. Unset means
		/// "auto".
		/// </summary>
		private static readonly string Setting = (Environment.GetEnvironmentVariable("TORDAVAN_HEIF")?.Trim().ToLowerInvariant()) ?? "auto";

		public static bool AllowsWic => Setting is not ("off" or "bundled");
	}

	// Computed once: each probe creates a WIC decoder.
	private static readonly Lazy<bool> HeifSupported = new(() => HeifRoute.AllowsWic && Probe(WicGuids.ContainerFormatHeif));
	/// <summary>
	/// Lazy is thread-safe by default, so concurrent callers share one probe result.
	/// </summary>
	private static readonly Lazy<bool> RawSupported = new(() => Probe(WicGuids.ContainerFormatRaw));
}
