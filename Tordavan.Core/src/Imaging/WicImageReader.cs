using System.Runtime.InteropServices;
using SkiaSharp;
namespace Tordavan.Core.Imaging;
/// <summary>
/// The Windows imaging component (WIC) decode path, for formats whose
/// codecs are installed on the system.
/// </summary>
public static class WicImageReader
{
    /// <summary>
    /// The pixel-count ceiling for a decoded image, matching TiffReader.
    /// </summary>
    public const long MaxPixels = 40_000_000;
    /// <summary>
    /// The ceiling any one edge of the source frame may reach: above it the
    /// decode is refused from the header alone, before any pixels are committed.
    /// </summary>
    private const uint MaxEdgeLength = 200_000;
    /// <summary>
    /// Each thread creates its own factory and never shares it with other threads.
    /// </summary>
    [ThreadStatic]
    private static IWICImagingFactory? _factory;
    /// <summary>
    /// The factory, created from its CLSID, once per thread.
    /// </summary>
    internal static IWICImagingFactory? Factory
    {
        get
        {
            // WIC is a Windows-only component-model object.
            if (!OperatingSystem.IsWindows())
                return null;
            if (_factory != null)
                return _factory;
            try
            {
                var type = Type.GetTypeFromCLSID(WicGuids.ImagingFactory);
                if (type == null)
                    return null;
                _factory = Activator.CreateInstance(type) as IWICImagingFactory;
            }
            catch (Exception e) when (e is COMException or InvalidCastException or NotSupportedException)
            {
                // A failed creation is not cached, so the next call on the same thread tries
                // again.
                _factory = null;
            }
            return _factory;
        }
    }
    public static Guid? TryGetContainerFormat(string path)
    {
        IWICBitmapDecoder? decoder = null;
        try
        {
            var factory = Factory;
            if (factory == null)
                return null;
            // Generic read access, metadata cached on demand.
            decoder = factory.CreateDecoderFromFilename(path, IntPtr.Zero, WicConstants.GenericRead, WicConstants.MetadataCacheOnDemand);
            decoder.GetContainerFormat(out var format);
            return format;
        }
        catch (Exception e) when (e is COMException or InvalidCastException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            Release(decoder);
        }
    }
    /// <summary>
    /// The frame's pixel dimensions, read from the image header alone. No pixels
    /// are decoded.
    ///
    /// - This is the natively-stored size; rotation is applied by the caller.
    /// - Null when WIC cannot read the file or reports an empty frame.
    /// </summary>
    public static (int Width, int Height)? TryGetSize(string path)
    {
        IWICBitmapDecoder? decoder = null;
        IWICBitmapFrameDecode? frame = null;
        try
        {
            var factory = Factory;
            if (factory == null)
                return null;
            decoder = factory.CreateDecoderFromFilename(path, IntPtr.Zero, WicConstants.GenericRead, WicConstants.MetadataCacheOnDemand);
            frame = decoder.GetFrame(0);
            frame.GetSize(out var width, out var height);
            return width != 0 && height != 0 ? ((int)width, (int)height) : null;
        }
        catch (Exception e) when (e is COMException or InvalidCastException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            Release(frame, decoder);
        }
    }
    /// <summary>
    /// Decode the first frame, scaled to fit the request with WIC's own scaler,
    /// and hand it back as a premultiplied BGRA bitmap.
    /// </summary>
    public static SKBitmap? TryDecode(string path, int maxEdge)
    {
        IWICBitmapDecoder? decoder = null;
        IWICBitmapFrameDecode? frame = null;
        IWICBitmapScaler? scaler = null;
        IWICFormatConverter? converter = null;
        try
        {
            var factory = Factory;
            if (factory == null)
                return null;
            decoder = factory.CreateDecoderFromFilename(path, IntPtr.Zero, WicConstants.GenericRead, WicConstants.MetadataCacheOnDemand);
            frame = decoder.GetFrame(0);
            frame.GetSize(out var sourceWidth, out var sourceHeight);
            if (sourceWidth == 0 || sourceHeight == 0)
                return null;
            // This check runs before the pixel-count check, so that huge sizes read from the
            // header are refused before anything is fitted or allocated.
            if (sourceWidth > MaxEdgeLength || sourceHeight > MaxEdgeLength)
                return null;
            var (width, height) = Fit(sourceWidth, sourceHeight, maxEdge);
            // The limit applies to the size after scaling, so a large frame fitted to a small edge
            // is still accepted.
            if ((long) width * height > MaxPixels)
                return null;
            IWICBitmapSource source = (IWICBitmapSource)frame;
            if (width != sourceWidth || height != sourceHeight)
            {
                scaler = factory.CreateBitmapScaler();
                scaler.Initialize(source, width, height, WicConstants.InterpolationModeFant);
                // A scaler is added only when the size changes; a frame that already fits is
                // converted directly.
                source = (IWICBitmapSource)scaler;
            }
            var format = WicGuids.PixelFormat32bppPBGRA;
            converter = factory.CreateFormatConverter();
            converter.Initialize(source, ref format, WicConstants.DitherTypeNone, IntPtr.Zero, 0,
                WicConstants.PaletteTypeCustom);
            var stride = width * 4;
            // The checked cast turns an over-large buffer into an OverflowException, which is
            // caught below, instead of producing a negative length.
            var bytes = new byte[checked((int)((long) stride * height))];
            // The array is pinned so its address cannot move while native code writes into it.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                converter.CopyPixels(IntPtr.Zero, stride, (uint)bytes.Length, handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
            return BitmapFactory.FromBgra(bytes, (int)width, (int)height);
        }
        catch (Exception e) when (e is COMException or InvalidCastException or ArgumentException or IOException or UnauthorizedAccessException or OutOfMemoryException or OverflowException)
        {
            return null;
        }
        finally
        {
            Release(converter, scaler, frame, decoder);
        }
    }
    /// <summary>
    /// Releases the COM objects at once, so the decoder lets go of the file instead of holding it
    /// until finalization.
    /// </summary>
    private static void Release(params object?[] objects)
    {
        foreach (var o in objects)
            if (o != null && OperatingSystem.IsWindows())
                Marshal.ReleaseComObject(o);
    }
    /// <summary>
    /// The size a long-edge request produces: the frame fits inside it and is
    /// never upscaled.
    /// </summary>
    private static (uint Width, uint Height) Fit(uint width, uint height, int maxEdge)
    {
        if (maxEdge <= 0)
            return (width, height);
        var longest = Math.Max(width, height);
        if (longest <= (uint)maxEdge)
            return (width, height);
        var scale = (double)maxEdge / longest;
        // Each side is kept at least 1, which matches ScaleToEdge and the TIFF resize. For
        // example, 40000x100 fitted to 512 gives 512x1.
        return (Math.Max(1u, (uint)Math.Round(width * scale)), Math.Max(1u, (uint)Math.Round(height * scale)));
    }
}
