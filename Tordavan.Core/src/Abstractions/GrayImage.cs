/*
 * Holds a grayscale image as one byte per pixel, plus an optional BGRA buffer that has its own
 * width and height.
 */
namespace Tordavan.Core.Abstractions;

/// <summary>Ein Graustufenbild, optional mit der BGRA-Fassung zur Anzeige.</summary>
public sealed class GrayImage
{
    public required int Width { get; init; }

    public required int Height { get; init; }

    public required byte[] Pixels { get; init; }

    public required bool FromEmbeddedThumbnail { get; init; }

    public byte[]? Bgra { get; init; }

    public int BgraWidth { get; init; }

    public int BgraHeight { get; init; }

    /// <summary>
    /// Pixels is row-major, so (x=3, y=2) in a 10-wide image reads index 2 * 10 + 3 = 23.
    /// </summary>
    public byte this[int x, int y] => Pixels[y * Width + x];
}
