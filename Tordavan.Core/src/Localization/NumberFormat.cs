namespace Tordavan.Core.Localization;

/// <summary>
/// Numbers and dates in the culture of the current language (<see cref="AppLanguage.Culture"/>).
/// </summary>
public static class NumberFormat
{
    /// <summary>The format provider for templates from <see cref="Strings"/>.</summary>
    public static IFormatProvider Current => AppLanguage.Culture;

    /// <summary>A whole count with group separators, e.g. 12,345.</summary>
    public static string Count(long value) => value.ToString("N0", AppLanguage.Culture);

    /// <summary>One decimal place, e.g. 18.2.</summary>
    public static string Decimal1(double value) => value.ToString("N1", AppLanguage.Culture);

    /// <summary>A share from 0 to 1 as a whole percentage, e.g. 0.42 as 42%.</summary>
    public static string Percent(double share) => share.ToString("P0", AppLanguage.Culture);

    /// <summary>The short date.</summary>
    public static string Date(DateTime value) => value.ToString("d", AppLanguage.Culture);

    /// <summary>Month and year with the month abbreviated, e.g. Mar 2024.</summary>
    public static string MonthYear(DateTime value)
    {
        var culture = AppLanguage.Culture;
        return value.ToString(culture.DateTimeFormat.YearMonthPattern.Replace("MMMM", "MMM"), culture);
    }
}
