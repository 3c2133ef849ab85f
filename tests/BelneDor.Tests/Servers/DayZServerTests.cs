using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BelneDor.Core.Distribution;
using BelneDor.Core.Games;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;
using BelneDor.Services.Games;
using BelneDor.Tests.Core;
using BelneDor.Tests.Downloads;

namespace BelneDor.Tests.Servers;

/// <summary>
/// One Steam DayZ install in a temporary folder, a signed mod set naming one mod, and the mod's
/// signed archive served on 127.0.0.1.
/// </summary>
public sealed class DayZServerTests : IDisposable
{
    /// <summary>
    /// ServerId is part of the mod-set path and the signed mod set. ModArtifact ties the signed mod
    /// entry to its download summary.
    /// </summary>
    private static readonly Guid ServerId = Guid.Parse("3c5d7e9f-1a2b-4c3d-8e4f-5a6b7c8d9e0f");
    private static readonly Guid ModArtifact = Guid.Parse("6f1e2d3c-4b5a-4968-8776-a5b4c3d2e1f0");
    private static readonly ManagedGameLaunchDescriptor Descriptor = new("dayz", "DayZ_x64.exe", "203.0.113.10", 2302, ["@CF"]);
    /// <summary>
    /// One attempt per mirror, so a failed download surfaces at once. A zero disk reserve keeps
    /// small temporary disks from refusing the install.
    /// </summary>
    private static readonly DownloadEngineOptions Options = new() { MaximumAttemptsPerMirror = 1, DiskReserveBytes = 0 };
    private readonly WorkspaceDirectory _workspace = WorkspaceDirectory.Create();
    private readonly RangeFileServer _server = new();
    private readonly Ed25519TestKey _key = new();
    private readonly byte[] _pbo = RandomNumberGenerator.GetBytes(64 * 1024);
    private readonly string _steam;
    private readonly string _game;
    private readonly IReadOnlyList<LauncherDownloadSummary> _downloads;
    private readonly ModSetDocuments _documents;

    public DayZServerTests()
    {
        _steam = _workspace.Path("Steam");
        _game = _workspace.Path("Steam/steamapps/common/DayZ");
        File.WriteAllBytes(Path.Combine(_steam, "steam.exe"), []);
        File.WriteAllBytes(Path.Combine(_game, "DayZ_x64.exe"), []);
        // installdir "DayZ" points the Steam locator at steamapps/common/DayZ. buildid 17238454
        // must equal required_game_build in the mod set.
        File.WriteAllText(Path.Combine(_steam, "steamapps", "appmanifest_221100.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"221100\"\n\t\"installdir\"\t\t\"DayZ\"\n\t\"buildid\"\t\t\"17238454\"\n}\n");
        (string, byte[])[] content = [("Addons/cf.pbo", _pbo), ("mod.cpp", "name = \"CF\";"u8.ToArray())];
        var archive = Zip(content);
        _server.Add("/cf.zip", archive);
        _documents = new ModSetDocuments(ModSet(archive, content));
        // The game needs no trust. The mod is Verified, carries its signed archive manifest and is
        // a ServerMod whose id matches artifact_id in the mod set.
        _downloads =
        [
            new(Guid.NewGuid(), "dayz", "DayZ", "DayZ", "stable", "1.28.0", LauncherDownloadAccess.Public,
                LauncherDownloadTrustState.NotRequired, null, null),
            new(ModArtifact, "dayz", "CF", "CF", "stable", "1.4.0", LauncherDownloadAccess.Public,
                LauncherDownloadTrustState.Verified, null, ArchiveManifest(archive), LauncherDownloadArtifactKind.ServerMod),
        ];
    }

    [Fact]
    public async Task MissingModIsInspectedThenDownloadedVerifiedAndInstalled_AndALaterChangeIsSeen()
    {
        await using var queue = new AdvancedDownloadManager(Options);
        var manager = Manager(queue);

        var before = await manager.InspectAsync(ServerId, Descriptor, _downloads);
        var installed = await manager.InstallAsync(ServerId, Descriptor, _downloads, repairAll: false);

        Assert.Equal(DayZModHealth.Missing, Assert.Single(before.Mods).Health);
        Assert.False(before.IsReady);
        Assert.True(installed.IsReady);
        // The archive's "@CF/" entry prefix becomes the mod folder under Resource.
        var pbo = Path.Combine(_game, "Resource", "@CF", "Addons", "cf.pbo");
        Assert.Equal(_pbo, File.ReadAllBytes(pbo));
        // A file changed after the install no longer matches its signed content.
        File.WriteAllBytes(pbo, [.. _pbo.Take(_pbo.Length - 1), 0]);
        var changed = await manager.InspectAsync(ServerId, Descriptor, _downloads);
        Assert.Equal(DayZModHealth.Corrupt, Assert.Single(changed.Mods).Health);
    }

    [Fact]
    public async Task ModChangesAreRefusedWhileTheGameRunsFromTheInstall()
    {
        // The stand-in game is a copy of sleep named like the game, which only Unix runs as is.
        if (OperatingSystem.IsWindows()) return;
        var game = Path.Combine(_game, "DayZ_x64");
        // Runs from inside the game folder under the game's name, without ".exe".
        File.Copy("/bin/sleep", game);
        using var running = Process.Start(game, "30");
        try
        {
            await using var queue = new AdvancedDownloadManager(Options);

            var refused = await Assert.ThrowsAsync<DayZModManagerException>(() =>
                Manager(queue).InstallAsync(ServerId, Descriptor, _downloads, repairAll: false));

            Assert.Equal("dayz_game_running", refused.Code);
            // The refusal comes before anything is written to the install.
            Assert.False(Directory.Exists(Path.Combine(_game, "Resource", "@CF")));
        }
        finally
        {
            running.Kill();
        }
    }

    [Fact]
    public async Task JoiningAServerAuthorizesTheAccountHoldsItsModsAndStartsTheGameWithThem()
    {
        // The stand-in game is a shell script, which only Unix starts as an executable.
        if (OperatingSystem.IsWindows()) return;
        var arguments = Path.Combine(_workspace.Root, "arguments.txt");
        // The script records its arguments and then sleeps, so the process is still alive for
        // GetProcessById.
        File.WriteAllText(Path.Combine(_game, "DayZ_x64.exe"), $"#!/bin/sh\necho \"$@\" > '{arguments}'\nsleep 30\n");
        File.SetUnixFileMode(Path.Combine(_game, "DayZ_x64.exe"),
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await using var queue = new AdvancedDownloadManager(Options);
        var manager = Manager(queue);
        await manager.InstallAsync(ServerId, Descriptor, _downloads, repairAll: false);
        // Unused throws on any call, so the join must never reach the identity API.
        using var auth = new LauncherAuthService(DispatchProxy.Create<ILauncherIdentityApi, Unused>(), new SignedInStore());
        var passwords = new JoinCredentials();
        var joins = new GameServerJoinCredentialService(auth, passwords);
        var operations = new AuthenticatedGameLibraryOperations(Library(), new LauncherGameAccountAccess(auth),
            _ => Task.FromResult(_downloads), serverJoinAuthorization: joins, dayZReadiness: manager, nativeServerPassword: joins);

        var launched = operations.LaunchServer("dayz", new GameServerLaunchRequest("online", false, null, Descriptor,
            DateTimeOffset.UtcNow, "Player One", ServerId));

        using var process = Process.GetProcessById(launched.ProcessId);
        try
        {
            await WaitForAsync(() => File.Exists(arguments) && File.ReadAllText(arguments).Length > 0);
            var line = File.ReadAllText(arguments);
            Assert.Contains("-connect=203.0.113.10", line);
            // The mod path is relative to the game folder and uses a backslash.
            Assert.Contains("-mod=Resource\\@CF", line);
            // The join credential is asked once: the authorization's answer serves the password step.
            Assert.Equal(1, passwords.Calls);
            // The signed mod set is read again for the join, after the one read of the install.
            Assert.Equal(2, _documents.Paths.Count);
        }
        finally
        {
            process.Kill();
            launched.Witness?.Dispose();
        }
    }

    [Fact]
    public void AChosenDayZGameFolderBecomesTheServerInstall_AndAnIncompleteOneIsRefused()
    {
        var chosen = _workspace.Path("Games/My DayZ");
        File.WriteAllBytes(Path.Combine(chosen, "DayZ_x64.exe"), []);
        // Addons alone is refused; the install is accepted only once dta also exists.
        _workspace.Path("Games/My DayZ/Addons");
        var library = Library();

        var incomplete = Assert.Throws<GameLibraryException>(() => library.RegisterExistingDayZ(chosen));
        _workspace.Path("Games/My DayZ/dta");
        library.RegisterExistingDayZ(chosen);

        Assert.Equal("dayz_selected_install_invalid", incomplete.Code);
        var server = library.InspectServerInstallation("dayz");
        Assert.Equal((GameServerInstallationSource.Portable, chosen), (server.Source, server.InstallPath));
    }

    private static async Task WaitForAsync(Func<bool> condition)
    {
        // Checks up to 100 times, 50 ms apart (about 5 s), then asserts once more so a timeout
        // fails the test.
        for (var attempt = 0; attempt < 100 && !condition(); attempt++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// The package deployment proxy throws if called, and the Steam locator searches only the
    /// workspace Steam folder.
    /// </summary>
    private GameLibraryService Library() => new(DispatchProxy.Create<IGamePackageDeployment, Unused>(),
        new JsonGameLibraryRecordStore(Path.Combine(_workspace.Root, "library.json")), _workspace.Path("library"),
        _workspace.Path("cache"), new SafePortableGameLaunchExecutor(), new SafeGameLaunchExecutor(),
        new SteamGameInstallationLocator([_steam]));

    private DayZModManager Manager(AdvancedDownloadManager queue) => new(
        new LauncherServerModManifestApi(_documents, new ServerModManifestParser(_key.Verifier, "modset-1")), Library(),
        new JsonDayZModReceiptStore(Path.Combine(_workspace.Root, "receipts.json")), new DayZModContentHasher(),
        new DayZModActivator(), new DayZModMutationGuard(), new DayZ130PatchService(null, _workspace.Root),
        downloader: new ResumablePackageDownloader(new HttpClient(new LoopbackMirrorHandler(_server.Port)),
            new SafeEndpointPolicy(new PublicAddress(), new CdnOnly()), options: Options, ownsHttpClient: true,
            enableAdvancedEngine: true, queue: queue),
        queue: queue, options: Options);

    private byte[] ModSet(byte[] archive, (string Path, byte[] Content)[] content)
    {
        // The "sha256-tree" digest: one "path\nlength\nsha256\n" line per file, in ordinal path order.
        var tree = string.Concat(content.OrderBy(file => file.Path, StringComparer.Ordinal).Select(file =>
            $"{file.Path}\n{file.Content.Length}\n{Convert.ToHexStringLower(SHA256.HashData(file.Content))}\n"));
        var now = DateTimeOffset.UtcNow;
        return Ed25519TestKey.Json(_key.Envelope(Ed25519TestKey.Json(new
        {
            schema = 2, kind = "server_mod_set", publishing_key_id = "modset-1", server_id = ServerId.ToString("D"),
            game_slug = "dayz", revision = 3, issued_at = now.AddMinutes(-1).ToString("yyyy-MM-dd'T'HH:mm:ssK"),
            expires_at = now.AddHours(1).ToString("yyyy-MM-dd'T'HH:mm:ssK"), required_game_build = "17238454",
            set_sha256 = new string('e', 64),
            mods = new[]
            {
                new
                {
                    // For this set: content size 65536 + 12 = 65548 bytes across 2 files.
                    order = 1, slug = "cf", display_name_fa = "CF", display_name_en = "CF", folder = "@CF", version = "1.4",
                    archive_size_bytes = archive.Length, archive_sha256 = Convert.ToHexStringLower(SHA256.HashData(archive)),
                    content_size_bytes = content.Sum(file => file.Content.Length), content_file_count = content.Length,
                    content_sha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(tree))),
                    content_digest_algorithm = "sha256-tree", artifact_id = ModArtifact.ToString("D"),
                    artifact_version = "1.4.0", artifact_channel = "stable",
                },
            },
        })));
    }

    /// <summary>A signed schema 2 server-mod release whose one file is the archive.</summary>
    private VerifiedDownloadManifest ArchiveManifest(byte[] archive)
    {
        var entry = _key.Envelope(Ed25519TestKey.Json(new
        {
            schema = 2, kind = "server_mod", artifact_id = ModArtifact.ToString("D"), game_slug = "dayz", channel = "stable",
            version = "1.4.0", minimum_launcher_version = "1.0.0",
            files = new[] { new { name = "cf.zip", size_bytes = archive.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(archive)),
                mirrors = new[] { "https://cdn.example/cf.zip" }, compression = "zip" } },
            install_steps = new[] { new { type = "extract_zip", source = "cf.zip", target = "." } },
            published_at = (string?)null,
        }));
        // These outer fields repeat the signed payload's header. Files and install steps are left
        // empty outside it.
        entry["schema"] = 2;
        entry["kind"] = "server_mod";
        entry["artifact_id"] = ModArtifact.ToString("D");
        entry["game"] = new { id = 7, slug = "dayz", name_fa = "دی‌زی", name_en = "DayZ" };
        entry["channel"] = "stable";
        entry["version"] = "1.4.0";
        entry["minimum_launcher_version"] = "1.0.0";
        entry["files"] = Array.Empty<object>();
        entry["install_steps"] = Array.Empty<object>();
        entry["published_at"] = null;
        entry["release_notes"] = null;
        return new DownloadManifestParser(_key.Verifier).Parse(Ed25519TestKey.Json(entry));
    }

    private static byte[] Zip((string Path, byte[] Content)[] files)
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var (path, content) in files)
            {
                using var stream = archive.CreateEntry("@CF/" + path, CompressionLevel.NoCompression).Open();
                stream.Write(content);
            }
        // Read after the ZipArchive is disposed, because the central directory is written only on
        // dispose.
        return memory.ToArray();
    }

    /// <summary>The launcher API's document read, answering only the server's mod-set path.</summary>
    private sealed class ModSetDocuments(byte[] envelope) : ILauncherCatalogApi
    {
        public List<string> Paths { get; } = [];

        public Task<LauncherApiDocument> GetDocumentAsync(string relativePath, string? accessToken, int maximumBytes,
            CancellationToken cancellationToken)
        {
            // Locked because reads can come from more than one thread.
            lock (Paths) Paths.Add(relativePath);
            // Only the anonymous mod-set read succeeds; any other path or a token gets a 404.
            return relativePath == $"game-servers/{ServerId:D}/mod-set" && accessToken is null
                ? Task.FromResult(new LauncherApiDocument(envelope, null, null))
                : throw new LauncherApiException("api_request_rejected", HttpStatusCode.NotFound);
        }

        public Task<byte[]> GetLatestReleaseEnvelopeAsync(string channel, string currentVersion, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("no release check is expected");
    }

    /// <summary>The join-credential answer of a server without a native password.</summary>
    private sealed class JoinCredentials : ILauncherNativeServerPasswordApi
    {
        public int Calls;

        public Task<NativeServerPasswordCredential?> GetNativeServerPasswordAsync(Guid serverId, string accessToken,
            CancellationToken cancellationToken)
        {
            // Interlocked because calls can come from more than one thread.
            Interlocked.Increment(ref Calls);
            return Task.FromResult<NativeServerPasswordCredential?>(null);
        }
    }

    private sealed class PublicAddress : IHostAddressResolver
    {
        public Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<IPAddress>>([IPAddress.Parse("203.0.113.20")]);
    }

    private sealed class CdnOnly : IDownloadHostPolicy
    {
        /// <summary>
        /// Exact host match only, with no subdomains.
        /// </summary>
        public bool IsAllowed(string idnHost) => idnHost == "cdn.example";
    }

    /// <summary>
    /// Not sealed, because DispatchProxy.Create derives a type from it.
    /// </summary>
    public class Unused : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            throw new InvalidOperationException("not expected to be called");
    }

    public void Dispose()
    {
        _server.Dispose();
        _workspace.Dispose();
    }
}
