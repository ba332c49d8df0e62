namespace Tordavan.Core.Imaging;

/// <summary>A decoded preview: row-tight BGRA8888, four bytes per pixel.</summary>
public sealed record ThumbnailPixels(int Width, int Height, byte[] Bgra);
