using System.Globalization;

namespace Tordavan.Core.Metadata;

/// <summary>The shot values as photographers write them; null when the value is missing.</summary>
public static class ExifWords
{
    public static string? Aperture(double? fNumber)
        => fNumber is > 0 ? "f/" + fNumber.Value.ToString("0.#", CultureInfo.CurrentCulture) : null;

    /// <summary>Below a second as a fraction ("1/250 s"), from a second on in seconds ("2.5 s").</summary>
    public static string? ExposureTime(double? seconds) => seconds switch
    {
        not > 0 => null,
        < 1 => "1/" + Math.Round(1 / seconds.Value).ToString(CultureInfo.CurrentCulture) + " s",
        _ => seconds.Value.ToString("0.#", CultureInfo.CurrentCulture) + " s",
    };

    public static string? Iso(int? iso) => iso is > 0 ? "ISO " + iso.Value.ToString(CultureInfo.CurrentCulture) : null;

    /// <summary>"50 mm", with the 35 mm equivalent added when it differs ("24 mm (36 mm equiv.)").</summary>
    public static string? FocalLength(double? focalLength, double? focalLength35)
    {
        static string Mm(double v) => v.ToString("0.#", CultureInfo.CurrentCulture) + " mm";
        double? f35 = focalLength35 is > 0 ? focalLength35 : null;
        if (focalLength is not > 0) return f35 is { } only ? Mm(only) + " equiv." : null;
        var f = focalLength.Value;
        return f35 is { } e && Math.Abs(e - f) >= 0.5 ? $"{Mm(f)} ({Mm(e)} equiv.)" : Mm(f);
    }
}
