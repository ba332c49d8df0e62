/*
 * Checks every non-English translation table, read from the core assembly's embedded JSON, against
 * the English one: the same keys in the same order, for plural entries exactly the forms the
 * language's rule can pick, and the same placeholders in every text. Each compared string is
 * prefixed with the language code or key, so a failing assertion names the entry.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Tordavan.Core.Localization;
using Xunit;

namespace Tordavan.Tests;

public class TranslationTests
{
    public static TheoryData<Language> Translated => new(Enum.GetValues<Language>().Where(l => l != Language.English));

    [Theory]
    [MemberData(nameof(Translated))]
    public void TableHoldsTheEnglishKeysWithTheFormsAndPlaceholdersItNeeds(Language language)
    {
        var code = AppLanguage.Code(language);
        var english = Table("en");
        var table = Table(code);
        Assert.Equal(english.Select(e => e.Name), table.Select(e => e.Name));

        // The forms that the language's rule picks for any count.
        var culture = CultureInfo.GetCultureInfo(code);
        // Counts 0 to 199 are taken as enough to reach every category the rule has; the result is
        // sorted and joined to compare as one string.
        var forms = string.Join(",", Enumerable.Range(0, 200).Select(n => Strings.PluralCategory(culture, n)).Distinct().Order());
        foreach (var (source, target) in english.Zip(table))
        {
            if (source.Value.ValueKind == JsonValueKind.Object)
            {
                Assert.Equal($"{code}.{target.Name}: {forms}",
                    $"{code}.{target.Name}: {string.Join(",", target.Value.EnumerateObject().Select(f => f.Name).Order())}");
                // English plural entries are compared through their other form, and every
                // translated form must carry the same placeholders.
                var placeholders = Placeholders(source.Name, source.Value.GetProperty("other"));
                foreach (var form in target.Value.EnumerateObject())
                    Assert.Equal(placeholders, Placeholders(target.Name, form.Value));
            }
            else
            {
                Assert.Equal(Placeholders(source.Name, source.Value), Placeholders(target.Name, target.Value));
            }
        }
    }

    private static List<JsonProperty> Table(string code)
    {
        using var stream = typeof(Strings).Assembly.GetManifestResourceStream($"Tordavan.Core.Localization.Strings.{code}.json");
        Assert.NotNull(stream);
        // Clone detaches the elements from the parsed document so they stay valid after this
        // method returns.
        return [.. JsonDocument.Parse(stream).RootElement.Clone().EnumerateObject()];
    }

    /// <summary>
    /// Collects brace tokens without nested braces, such as {0}, sorted so their order in the text
    /// does not matter.
    /// </summary>
    private static string Placeholders(string key, JsonElement text)
        => key + ": " + string.Join(" ", Regex.Matches(text.GetString()!, @"\{[^{}]*\}").Select(m => m.Value).Order());
}
