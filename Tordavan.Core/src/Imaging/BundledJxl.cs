using SkiaSharp;

namespace Tordavan.Core.Imaging;

/// <summary>
/// Stand-in for a bundled JPEG XL decoder: none ships with the program, so it reports itself
/// unavailable and JPEG XL files stay flagged as unsupported.
/// </summary>
public static class BundledJxl
{
    public static bool Available => false;

    public static (int Width, int Height)? TryGetSize(string path) => null;

    public static SKBitmap? TryDecode(string path, int maxEdge) => null;
}
