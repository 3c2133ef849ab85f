using BelneDor.Services;

namespace BelneDor.Tests;

public sealed class LocalizationServiceTests
{
    [Fact]
    public void KeysResolveFromEmbeddedStringsAndUnknownKeysFallBackToTheKey()
    {
        var localizer = new LocalizationService();

        Assert.Equal("Save", localizer["Save"]);
        Assert.Equal("NoSuchStringKey", localizer["NoSuchStringKey"]);
    }
}
