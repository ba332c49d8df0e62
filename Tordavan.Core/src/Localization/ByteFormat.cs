namespace Tordavan.Core.Localization;

/// <summary>
/// File sizes in binary units, in the culture of the current language.
/// </summary>
public static class ByteFormat
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>A size such as 512 B, 1.5 MB or 240 GB; one decimal place below 100 of a unit.</summary>
    public static string Humanize(long bytes)
    {
        if (Math.Abs((double)bytes) < 1024) return NumberFormat.Count(bytes) + " " + Units[0];
        double value = bytes;
        var unit = 0;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        var number = Math.Abs(value) < 100 ? NumberFormat.Decimal1(value) : NumberFormat.Count((long)Math.Round(value));
        return number + " " + Units[unit];
    }
}
