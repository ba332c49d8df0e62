namespace Tordavan.Core.Imaging;

/// <summary>The EXIF orientation tag (1-8): 1 is upright, 5-8 turn the picture by a quarter.</summary>
public static class ExifOrientation
{
    public static bool IsValid(int orientation) => orientation is >= 1 and <= 8;

    public static bool SwapsAxes(int orientation) => orientation is >= 5 and <= 8;

    /// <summary>The displayed size of a stored <paramref name="width"/> × <paramref name="height"/>.</summary>
    public static (int Width, int Height) Apply(int width, int height, int orientation)
        => SwapsAxes(orientation) ? (height, width) : (width, height);
}
