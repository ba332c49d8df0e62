using System.Globalization;

namespace Tordavan.Core.Localization;

/// <summary>
/// The language the program shows, and the culture its numbers and dates follow.
/// </summary>
/// <remarks>
/// Program.cs sets the thread cultures to invariant, so the language's culture is kept here and
/// read through <see cref="NumberFormat.Current"/>; the thread cultures stay as Program.cs left them.
/// </remarks>
public static class AppLanguage
{
    private static Language _current = Language.English;

    /// <summary>The system's UI culture name, captured before Program.cs sets invariant defaults.</summary>
    public static string SystemCulture { get; set; } = CultureInfo.CurrentUICulture.Name;

    /// <summary>The culture of <see cref="Current"/> (the system culture when it has the same language).</summary>
    public static CultureInfo Culture { get; private set; } = CultureFor(Language.English);

    /// <summary>Raised after <see cref="Current"/> changed; texts read from <see cref="Strings"/> are then stale.</summary>
    public static event Action? Changed;

    /// <summary>The language shown; setting another one switches culture and texts and raises <see cref="Changed"/>.</summary>
    public static Language Current
    {
        get => _current;
        set
        {
            if (value == _current) return;
            _current = value;
            Culture = CultureFor(value);
            Changed?.Invoke();
        }
    }

    /// <summary>The language for a culture name (the system culture when none is given); English when none fits.</summary>
    public static Language Detect(string? cultureName = null)
    {
        var name = cultureName ?? SystemCulture;
        var code = name.Split('-', '_')[0].ToLowerInvariant();
        foreach (var language in Enum.GetValues<Language>())
        {
            if (Code(language) == code) return language;
        }
        return Language.English;
    }

    /// <summary>The two-letter code of a language, as the table files are named (en.json).</summary>
    internal static string Code(Language language) => language switch
    {
        Language.German => "de",
        Language.Spanish => "es",
        Language.French => "fr",
        Language.Italian => "it",
        Language.Polish => "pl",
        Language.Portuguese => "pt",
        Language.Hindi => "hi",
        Language.Chinese => "zh",
        Language.Japanese => "ja",
        _ => "en",
    };

    private static CultureInfo CultureFor(Language language)
    {
        var system = SystemCulture;
        try
        {
            // The system's own region keeps its date and number habits (en-GB, pt-BR, de-CH).
            if (system.Length > 0 && Detect(system) == language) return CultureInfo.GetCultureInfo(system);
        }
        catch (CultureNotFoundException)
        {
        }
        return CultureInfo.GetCultureInfo(language switch
        {
            Language.German => "de-DE",
            Language.Spanish => "es-ES",
            Language.French => "fr-FR",
            Language.Italian => "it-IT",
            Language.Polish => "pl-PL",
            Language.Portuguese => "pt-PT",
            Language.Hindi => "hi-IN",
            Language.Chinese => "zh-CN",
            Language.Japanese => "ja-JP",
            _ => "en-US",
        });
    }
}
