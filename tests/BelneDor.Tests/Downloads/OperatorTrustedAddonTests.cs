using System.IO.Compression;
using System.Net;
using System.Reflection;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;
using BelneDor.Services.Games;
using BelneDor.Services.Updates;
using BelneDor.Tests.Games;

namespace BelneDor.Tests.Downloads;

/// <summary>
/// An installed meccha-chameleon whose folder Chameleon/Content/Paks holds two files of the game
/// itself, and an operator-trusted add-on for that folder served on 127.0.0.1.
/// </summary>
public sealed class OperatorTrustedAddonTests : IDisposable
{
    private const string Slug = "meccha-chameleon";
    private readonly WorkspaceDirectory _workspace = WorkspaceDirectory.Create();
    private readonly RangeFileServer _server = new();
    private readonly List<IDisposable> _owned = [];

    [Fact]
    public async Task AnAddonIsDownloadedLaidOverTheGameAndRemovedLeavingTheGameAsItWas()
    {
        var game = _workspace.Path($"library/games/{Slug}");
        var paks = _workspace.Path($"library/games/{Slug}/Chameleon/Content/Paks");
        File.WriteAllText(Path.Combine(game, "Chameleon.exe"), "game");
        File.WriteAllText(Path.Combine(_workspace.Path($"library/games/{Slug}/Chameleon/Binaries/Win64"),
            "PenguinHotel-Win64-Shipping.exe"), "shipping");
        File.WriteAllText(Path.Combine(paks, "base.pak"), "base");
        File.WriteAllText(Path.Combine(paks, "keep.pak"), "keep");
        var before = Files(game);
        var zip = Zip(("Paks/base.pak", "add-on"), ("Paks/mods/new.pak", "new"));
        var (operations, package) = Operations(Slug, "Chameleon.exe", "Chameleon/Content/Paks", zip);

        // The game's own folder is not the add-on: the game card offers the install.
        Assert.False(operations.InspectOperatorTrustedAddon(Slug, package).IsInstalled);

        var installed = await operations.InstallOrRepairOperatorTrustedAddonAsync(Slug, package);

        Assert.True(installed.IsInstalled);
        Assert.Equal("add-on", File.ReadAllText(Path.Combine(paks, "base.pak")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(paks, "mods", "new.pak")));
        Assert.Equal("keep", File.ReadAllText(Path.Combine(paks, "keep.pak")));
        // The downloaded archive leaves the cache once the add-on is in place.
        Assert.Empty(Directory.GetFiles(game, "payload.zip", SearchOption.AllDirectories));

        await operations.UninstallOperatorTrustedAddonAsync(Slug, package);

        Assert.Equal(before, Files(game));
        Assert.False(operations.InspectOperatorTrustedAddon(Slug, package).IsInstalled);
    }

    [Fact]
    public async Task AnAddonInItsOwnFolderIsNoLongerInstalledOnceRemoved()
    {
        File.WriteAllText(Path.Combine(_workspace.Path("library/games/stand-in"), "Game.exe"), "game");
        var (operations, package) = Operations("stand-in", "Game.exe", "Addons/Pack", Zip(("Pack/maps/one.map", "map")));

        Assert.True((await operations.InstallOrRepairOperatorTrustedAddonAsync("stand-in", package)).IsInstalled);
        await operations.UninstallOperatorTrustedAddonAsync("stand-in", package);

        // The emptied folder is not taken for an add-on installed without a receipt.
        Assert.False(operations.InspectOperatorTrustedAddon("stand-in", package).IsInstalled);
    }

    /// <summary>
    /// The add-on path as the App joins it over one installed game; only the transport goes to
    /// 127.0.0.1 and the host resolves to a public address.
    /// </summary>
    private (AuthenticatedGameLibraryOperations, OperatorTrustedZipPackage) Operations(
        string slug, string executable, string addonTarget, byte[] zip)
    {
        var build = LauncherBuildInfo.Current();
        var library = _workspace.Path("library");
        var store = new JsonGameLibraryRecordStore(Path.Combine(_workspace.Root, "library.json"));
        store.Save([new InstalledGameRecord(1, slug, Guid.NewGuid(), string.Empty, "1.0.0", executable,
            DateTimeOffset.UtcNow, GamePackageTrustState.OperatorTrusted, ManagedLibraryRoot: library)]);
        _server.Add("/addons/pack.zip", zip);
        var package = new OperatorTrustedZipPackage(Guid.NewGuid(), OperatorTrustedZipKind.GameAddon, slug, null,
            "افزونه", "Add-on", "preview", "1.0.0", new Uri("https://dl.launcher.example/addons/pack.zip"), zip.Length,
            null, null, 1, build.Version, AddonTargetRelativePath: addonTarget);
        var queue = Owned(new AdvancedDownloadManager());
        var packages = new SafeEndpointPolicy(new PublicAddress(), new BriroBexQuickZipHostPolicy());
        var signed = Owned(new ResumablePackageDownloader(packages, queue: queue));
        var operatorDownloader = Owned(new OperatorTrustedZipDownloader(
            new HttpClient(new LoopbackMirrorHandler(_server.Port)), packages, ownsHttpClient: true));
        var auth = Owned(new LauncherAuthService(
            DispatchProxy.Create<ILauncherIdentityApi, PortableGameLaunchTests.UnusedIdentityApi>(), new SignedInStore()));
        var operations = new AuthenticatedGameLibraryOperations(
            new GameLibraryService(new PackageDeploymentService(signed, new SafePackageInstaller(), build.Version), store,
                library, _workspace.Path("cache"), new SafePortableGameLaunchExecutor(), new SafeGameLaunchExecutor(),
                new SteamGameInstallationLocator([]), // no Steam registry here
                new OperatorTrustedZipDeploymentService(operatorDownloader, build.Version),
                build.AllowsOperatorTrustedZip),
            new LauncherGameAccountAccess(auth), _ => Task.FromResult<IReadOnlyList<LauncherDownloadSummary>>([]), queue);
        return (operations, package);
    }

    private T Owned<T>(T disposable) where T : IDisposable
    {
        _owned.Add(disposable);
        return disposable;
    }

    /// <summary>The game's files and contents, leaving out the launcher's own ".psplay-" folders.</summary>
    private static Dictionary<string, string> Files(string root) => Directory
        .GetFiles(root, "*", SearchOption.AllDirectories)
        .Select(file => Path.GetRelativePath(root, file).Replace('\\', '/'))
        .Where(relative => !relative.StartsWith(".psplay-", StringComparison.Ordinal))
        .ToDictionary(relative => relative, relative => File.ReadAllText(Path.Combine(root, relative)));

    private static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var (name, content) in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(content);
            }
        return memory.ToArray();
    }

    private sealed class PublicAddress : IHostAddressResolver
    {
        public Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<IPAddress>>([IPAddress.Parse("203.0.113.30")]);
    }

    public void Dispose()
    {
        foreach (var owned in Enumerable.Reverse(_owned)) owned.Dispose();
        _server.Dispose();
        _workspace.Dispose();
    }
}
