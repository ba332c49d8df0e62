using SkiaSharp;
using Tordavan.Core.Model;

namespace Tordavan.Core.Imaging;

/// <summary>
/// Stand-in for a bundled Canon CR3 decoder: none ships with the program, so it supports no
/// format and CR3 files stay flagged as unsupported.
/// </summary>
public static class BundledCanonRaw
{
    public static bool Supports(MediaFormat format) => false;

    public static (int Width, int Height)? TryGetSize(string path) => null;

    public static SKBitmap? TryDecode(string path, int maxEdge) => null;
}
