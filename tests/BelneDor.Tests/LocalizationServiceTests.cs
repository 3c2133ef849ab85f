using System.Collections;
using System.Globalization;
using System.Resources;
using BelneDor.Services;

namespace BelneDor.Tests;

public sealed class LocalizationServiceTests
{
    [Fact]
    public void StringsArePersianByDefaultEnglishForEnUsAndEveryKeyHasAPersianValue()
    {
        var localizer = new LocalizationService();

        Assert.Equal("ذخیره", localizer["Save"]);
        // A missing key comes back as the key itself, not as an empty string or an exception.
        Assert.Equal("NoSuchStringKey", localizer["NoSuchStringKey"]);

        // The base name and assembly LocalizationService reads its strings from.
        var resources = new ResourceManager("BelneDor.Resources.Strings", typeof(LocalizationService).Assembly);
        Assert.Equal("ذخیره", resources.GetString("Save", CultureInfo.GetCultureInfo("fa-IR")));
        Assert.Equal("Save", resources.GetString("Save", CultureInfo.GetCultureInfo("en-US")));

        // tryParents is false, so keys missing from the Persian set are not filled in from the
        // neutral set and show up as untranslated.
        var neutral = resources.GetResourceSet(CultureInfo.InvariantCulture, true, false)!;
        var persian = resources.GetResourceSet(CultureInfo.GetCultureInfo("fa-IR"), true, false);
        Assert.NotNull(persian);
        var untranslated = neutral.Cast<DictionaryEntry>()
            .Select(entry => (string)entry.Key)
            .Where(key => string.IsNullOrWhiteSpace(persian.GetString(key)))
            .ToList();
        Assert.Empty(untranslated);
    }
}
