/*
 * Checks the English string table through its members and key lookup, plural form selection for
 * counts in several cultures, and the mapping from a culture name to an app language.
 */
using System.Globalization;
using Tordavan.Core.Localization;
using Xunit;

namespace Tordavan.Tests;

public class StringsTests
{
    [Fact]
    public void MembersAndKeysReadTheEnglishTable()
    {
        Assert.Equal("Cancel", Strings.Cancel);
        Assert.Equal(Strings.StatsFreed, Strings.Get(nameof(Strings.StatsFreed)));
        // An unknown key comes back as the key itself.
        Assert.Equal("NoSuchKey", Strings.Get("NoSuchKey"));
    }

    [Fact]
    public void PluralMembersPickTheFormOfTheCount()
    {
        Assert.Equal("Move 1 photo to the trash?", string.Format(Strings.ConfirmTrash(1), 1));
        Assert.Equal("Move 5 photos to the trash?", string.Format(Strings.ConfirmTrash(5), 5));
        // Rules for tables still to come: Polish has one/few/many, French counts 0 as singular.
        var polish = CultureInfo.GetCultureInfo("pl-PL");
        // Polish: 1 is one, 3 and 22 are few, 5 and 12 are many, since 12 falls in the teens.
        Assert.Equal(["one", "few", "many", "few", "many"],
            new long[] { 1, 3, 5, 22, 12 }.Select(n => Strings.PluralCategory(polish, n)));
        Assert.Equal("one", Strings.PluralCategory(CultureInfo.GetCultureInfo("fr-FR"), 0));
    }

    [Fact]
    public void DetectMapsTheCultureToItsLanguage()
    {
        Assert.Equal(Language.German, AppLanguage.Detect("de-AT"));
        Assert.Equal(Language.Chinese, AppLanguage.Detect("zh-Hans-CN"));
        // A culture with no table of its own falls back to English.
        Assert.Equal(Language.English, AppLanguage.Detect("sv-SE"));
    }
}
