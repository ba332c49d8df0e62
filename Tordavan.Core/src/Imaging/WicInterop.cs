/*
 * Declares COM interop views of the Windows Imaging Component. A factory opens decoders from a
 * file name and creates format converters and scalers, a decoder yields frames, and bitmap sources
 * let their pixels be copied out. COM calls go by vtable position, not by name, so each interface
 * lists its methods in order. Placeholder slot methods hold the positions of entries that are not
 * used.
 */
using System.Runtime.InteropServices;

namespace Tordavan.Core.Imaging;

#region WIC-COM-Schnittstellen

/// <summary>
/// Because the interface is IUnknown-based, the runtime supplies QueryInterface, AddRef and
/// Release, and the first declared method follows them.
/// </summary>
[ComImport]
[Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IWICImagingFactory
{
    [return: MarshalAs(UnmanagedType.Interface)]
    IWICBitmapDecoder CreateDecoderFromFilename(
        [MarshalAs(UnmanagedType.LPWStr)] string filename, nint vendor, uint desiredAccess, int metadataOptions);
    /// <summary>
    /// The Slot entries only reserve their position; removing one would shift CreateDecoder and
    /// every later call onto the wrong method.
    /// </summary>
    void Slot2_CreateDecoderFromStream();
    void Slot3_CreateDecoderFromFileHandle();
    void Slot4_CreateComponentInfo();
    [return: MarshalAs(UnmanagedType.Interface)]
    IWICBitmapDecoder CreateDecoder(ref Guid containerFormat, nint vendor);
    void Slot6_CreateEncoder();
    void Slot7_CreatePalette();
    [return: MarshalAs(UnmanagedType.Interface)]
    IWICFormatConverter CreateFormatConverter();
    [return: MarshalAs(UnmanagedType.Interface)]
    IWICBitmapScaler CreateBitmapScaler();
}

[ComImport]
[Guid("9edde9e7-8dee-47ea-99df-e6faf2ed44bf")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IWICBitmapDecoder
{
    void Slot1_QueryCapability();
    void Slot2_Initialize();
    /// <summary>
    /// GetContainerFormat and GetFrameCount sit between reserved slots, so their positions depend
    /// on every Slot entry around them.
    /// </summary>
    void GetContainerFormat(out Guid format);
    void Slot4_GetDecoderInfo();
    void Slot5_CopyPalette();
    void Slot6_GetMetadataQueryReader();
    void Slot7_GetPreview();
    void Slot8_GetColorContexts();
    void Slot9_GetThumbnail();
    void GetFrameCount(out uint count);
    [return: MarshalAs(UnmanagedType.Interface)]
    IWICBitmapFrameDecode GetFrame(uint index);
}

[ComImport]
[Guid("3b16811b-6a43-4ec9-a813-3d930c13b940")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IWICBitmapFrameDecode
{
    /// <summary>
    /// Frame, source, converter and scaler begin with the same five bitmap-source methods in the
    /// same order, so their shared calls line up.
    /// </summary>
    void GetSize(out uint width, out uint height);
    void GetPixelFormat(out Guid format);
    void GetResolution(out double dpiX, out double dpiY);
    void CopyPalette(nint palette);
    /// <summary>
    /// The buffer is raw caller memory of bufferSize bytes in rows of stride bytes; the caller must
    /// allocate it and keep it valid for the call.
    /// </summary>
    void CopyPixels(nint rectangle, uint stride, uint bufferSize, nint buffer);
    void Slot6_GetMetadataQueryReader();
    void Slot7_GetColorContexts();
    void Slot8_GetThumbnail();
}

[ComImport]
[Guid("00000120-a8f2-4877-ba0a-fd2b6645fb94")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IWICBitmapSource
{
    void GetSize(out uint width, out uint height);
    void GetPixelFormat(out Guid format);
    void GetResolution(out double dpiX, out double dpiY);
    void CopyPalette(nint palette);
    void CopyPixels(nint rectangle, uint stride, uint bufferSize, nint buffer);
}

[ComImport]
[Guid("00000301-a8f2-4877-ba0a-fd2b6645fb94")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IWICFormatConverter
{
    void GetSize(out uint width, out uint height);
    void GetPixelFormat(out Guid format);
    void GetResolution(out double dpiX, out double dpiY);
    void CopyPalette(nint palette);
    void CopyPixels(nint rectangle, uint stride, uint bufferSize, nint buffer);
    /// <summary>
    /// Takes the source and the target pixel format by reference; the converter then serves
    /// converted pixels through its own CopyPixels.
    /// </summary>
    void Initialize(IWICBitmapSource source, ref Guid destinationFormat,
        int dither, nint palette, double alphaThreshold, int paletteTranslate);
    /// <summary>
    /// The answer comes back through the out parameter, not a return value.
    /// </summary>
    void CanConvert(ref Guid from, ref Guid to, out bool can);
}

[ComImport]
[Guid("00000302-a8f2-4877-ba0a-fd2b6645fb94")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IWICBitmapScaler
{
    void GetSize(out uint width, out uint height);
    void GetPixelFormat(out Guid format);
    void GetResolution(out double dpiX, out double dpiY);
    void CopyPalette(nint palette);
    void CopyPixels(nint rectangle, uint stride, uint bufferSize, nint buffer);
    /// <summary>
    /// Takes the target width and height and an interpolation mode such as InterpolationModeFant.
    /// </summary>
    void Initialize(IWICBitmapSource source, uint width, uint height, int interpolationMode);
}

/// <summary>Konstanten für die Aufrufe des Windows-Imaging-Components.</summary>
internal static class WicConstants
{
    // GENERIC_READ
    public const uint GenericRead = 0x80000000;
    /// <summary>
    /// These values fill the int and uint arguments of the calls declared above.
    /// </summary>
    public const int MetadataCacheOnDemand = 0;
    public const int DitherTypeNone = 0;
    public const int PaletteTypeCustom = 0;
    public const int InterpolationModeFant = 3;
    // WINCODEC_ERR_COMPONENTNOTFOUND
    public const int ComponentNotFound = unchecked((int)0x88982F50);
}

#endregion
