using System.Reflection;
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Games;
using BelneDor.ViewModels;

namespace BelneDor.Tests.Servers;

public sealed class GameServerListTests
{
    [Fact]
    public void DayZServersLeadInCatalogOrderTheRestFollowTheChosenSortAndEachServerIsFoundByItsDetails()
    {
        var localizer = new LocalizationService();
        // Answers only InspectServerInstallation, with "not found"; any other call throws.
        var library = DispatchProxy.Create<IGameLibraryOperations, NoInstall>();
        var rust = new LauncherGameSummary(2, "rust", "راست", "Rust", null, null);
        GameServerItemViewModel Server(string name, string slug, int? ping, int position, LauncherGameSummary? game = null) =>
            new(localizer, library, new LauncherGameServerSummary(Guid.NewGuid().ToString("D"), slug, name, "play.example", 28015,
                "online", false, ping, 10, 50, "Chernarus", "eu", null, null, PublicMods: ["@CF"]), game,
                isGameRunning: (_, _, _) => false) { CatalogPosition = position };
        var slowRust = Server("Slow Rust", "rust", 180, 0, rust);
        var dayzSecond = Server("DayZ Two", "dayz", 10, 2);
        var unmeasured = Server("Quiet Rust", "rust", null, 1, rust);
        var dayzFirst = Server("DayZ One", "dayz", 90, 3);
        var fastRust = Server("Fast Rust", "rust", 20, 4, rust);
        List<GameServerItemViewModel> servers = [slowRust, dayzSecond, unmeasured, dayzFirst, fastRust];

        // DayZ servers come first by CatalogPosition (2, then 3) regardless of ping. The rest sort
        // by ping ascending (20, 180), and the unmeasured server goes last.
        servers.Sort(new GameServerItemComparer(() => "ping").Compare);

        Assert.Equal([dayzSecond, dayzFirst, fastRust, slowRust, unmeasured], servers);
        // Search text includes the game's Persian name, host:port and the public mods.
        Assert.Contains(rust.NameFa, fastRust.SearchText);
        Assert.Contains("play.example:28015", fastRust.SearchText);
        Assert.Contains("@CF", fastRust.SearchText);
    }

    public class NoInstall : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod?.Name == nameof(IGameLibraryOperations.InspectServerInstallation)
                ? new GameServerInstallationInspection(GameServerInstallationSource.None, null, null, "game_server_install_not_found")
                : throw new InvalidOperationException("not expected to be called");
    }
}
