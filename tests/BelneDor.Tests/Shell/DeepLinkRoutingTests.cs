using BelneDor.Core.Games;
using BelneDor.ViewModels;

namespace BelneDor.Tests.Shell;

public sealed class DeepLinkRoutingTests
{
    private const string ServerId = "3f2504e0-4f89-41d3-9a0c-0305e82c3301";

    [Theory]
    [InlineData("psplay://game/dayz", "dayz", null)]
    [InlineData("psplay://server/" + ServerId, null, "3F2504E0-4F89-41D3-9A0C-0305E82C3301")]
    public void GameAndServerLinksReachTheirGameCentreTarget(string link, string? slug, string? serverId)
    {
        Assert.True(LauncherDeepLinkParser.TryParse(link, out var deepLink, out _));

        var resolution = GameCenterDeepLinkResolver.Resolve(
            deepLink!,
            ["rust", "dayz"],
            ["not-a-guid", "3F2504E0-4F89-41D3-9A0C-0305E82C3301"]);

        Assert.Equal(new GameCenterDeepLinkResolution(slug, serverId), resolution);
    }

    [Theory]
    [InlineData("psplay://server/3F2504E0-4F89-41D3-9A0C-0305E82C3301", "invalid_server_deep_link")]
    [InlineData("psplay://game/dayz?ref=x", "invalid_deep_link")]
    [InlineData("psplay://room/dayz", "unsupported_deep_link_target")]
    public void InvalidLinksGiveTheirErrorCode(string link, string errorCode)
    {
        Assert.False(LauncherDeepLinkParser.TryParse(link, out var deepLink, out var code));
        Assert.Null(deepLink);
        Assert.Equal(errorCode, code);
    }

    [Theory]
    [InlineData("Servers", true, ShellSection.Servers)]
    [InlineData("gamecenter", true, ShellSection.GameCenter)]
    [InlineData("6", false, ShellSection.Home)]
    [InlineData("Portal,Commerce", false, ShellSection.Home)]
    [InlineData(null, false, ShellSection.Home)]
    public void NavigationRoutesParseOnlyAsSingleSectionNames(string? route, bool parsed, ShellSection section)
    {
        Assert.Equal(parsed, ShellNavigationContract.TryParse(route, out var destination));
        Assert.Equal(section, destination);
    }
}
