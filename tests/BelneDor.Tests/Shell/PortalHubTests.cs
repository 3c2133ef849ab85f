using BelneDor.Services;
using BelneDor.Services.Portal;
using BelneDor.ViewModels;

namespace BelneDor.Tests.Shell;

/// <summary>
/// The wallets entry has to open within the production policy, so the hub reports no error and the
/// browser receives exactly one address.
/// </summary>
public sealed class PortalHubTests
{
    [Fact]
    public void TheHubOpensAWebsitePageInTheBrowserAndRefusesOneOutsideThePolicy()
    {
        var browser = new RecordingBrowser();
        var portal = new LauncherPortalService(LauncherPortalUriPolicy.CreateProduction(), browser);
        using var hub = new PortalHubViewModel(new LocalizationService(), portal);

        hub.AccountItems.Single(item => item.Destination == LauncherPortalDestination.Wallets).OpenCommand.Execute(null);

        Assert.False(hub.HasError);
        Assert.Equal("https://play.brirobex.com/account/wallets", Assert.Single(browser.Opened).AbsoluteUri);
        // A relative path that climbs out of the game area is refused before the browser is
        // reached, which the unchanged count of opened pages confirms.
        Assert.Throws<ArgumentException>(() => portal.OpenGame("../account"));
        Assert.Single(browser.Opened);
    }

    /// <summary>Stands in for the system browser.</summary>
    private sealed class RecordingBrowser : IExternalPortalLauncher
    {
        public List<Uri> Opened { get; } = [];

        public void Open(Uri uri) => Opened.Add(uri);
    }
}
