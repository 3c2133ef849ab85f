using BelneDor.Services.Downloads;
using BelneDor.Services.Games;

namespace BelneDor.Tests.Games;

public sealed class InstalledGameMoveAndUninstallTests
{
    [Fact]
    public async Task AnInstalledGameMovesToAnotherLibraryAndIsThenUninstalledFromThere()
    {
        using var workspace = WorkspaceDirectory.Create();
        // The executable sits at bin/Game.exe under the game's folder, matching the record's
        // relative executable path.
        File.WriteAllText(Path.Combine(workspace.Path("library/games/stand-in/bin"), "Game.exe"), "game");
        var store = new JsonGameLibraryRecordStore(Path.Combine(workspace.Root, "game-library.json"));
        store.Save([new InstalledGameRecord(1, "stand-in", Guid.NewGuid(), new string('a', 64), "1.0.0", "bin/Game.exe",
            DateTimeOffset.UtcNow)]);
        // As the App builds it, over this test's own folders; no Steam library (the registry is Windows').
        using var downloader = new ResumablePackageDownloader(
            new SafeEndpointPolicy(new DnsHostAddressResolver(), new BriroBexQuickZipHostPolicy()));
        var library = new GameLibraryService(new PackageDeploymentService(downloader, new SafePackageInstaller(), "1.0.0"),
            store, workspace.Path("library"), workspace.Path("cache"), new SafePortableGameLaunchExecutor(),
            new SafeGameLaunchExecutor(), new SteamGameInstallationLocator([]));
        // A target folder name with a space exercises paths that need no quoting trouble.
        var other = workspace.Path("other library");

        var moved = await library.MoveAsync("stand-in", other);

        Assert.True(moved.IsReady);
        Assert.Equal(Path.Combine(other, "games", "stand-in", "bin", "Game.exe"), moved.ExecutablePath);
        // After the move the old install folder must be gone, not copied.
        Assert.False(Directory.Exists(Path.Combine(workspace.Root, "library", "games", "stand-in")));

        var removed = await library.UninstallAsync("stand-in");

        // CleanupPending false means the files were removed during the uninstall itself.
        Assert.False(removed.CleanupPending);
        Assert.Empty(store.Load());
        // Registry, health and folder must all agree that the game is gone.
        Assert.Equal(GameInstallHealth.NotInstalled, library.Inspect("stand-in").Health);
        Assert.False(Directory.Exists(Path.Combine(other, "games", "stand-in")));
    }
}
