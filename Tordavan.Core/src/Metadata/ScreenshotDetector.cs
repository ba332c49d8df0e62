using Tordavan.Core.Model;

namespace Tordavan.Core.Metadata;

/// <summary>Tells screenshots from photos by name and, for PNGs with EXIF, by a phone screen's shape.</summary>
public static class ScreenshotDetector
{
    /// <summary>What the common systems name their screenshots, lower-case.</summary>
    private static readonly string[] NameMarkers =
    {
        "screenshot", "screen shot", "bildschirmfoto", "capture d’écran", "capture d'écran",
        "schermafbeelding", "captura de pantalla", "schermata", "zrzut ekranu", "スクリーンショット", "屏幕截图",
    };

    /// <summary>
    /// <paramref name="width"/> and <paramref name="height"/> are the EXIF sizes (0 without EXIF): a
    /// phone saves its screenshots as PNG with EXIF, at least twice as tall as wide.
    /// </summary>
    public static bool IsScreenshot(string fileName, MediaFormat format, int width, int height, bool hasExif)
    {
        var name = fileName.ToLowerInvariant();
        if (NameMarkers.Any(marker => name.Contains(marker, StringComparison.Ordinal))) return true;
        return format == MediaFormat.Png && hasExif && width > 0 && height > 0
               && Math.Max(width, height) >= 2 * Math.Min(width, height);
    }
}
