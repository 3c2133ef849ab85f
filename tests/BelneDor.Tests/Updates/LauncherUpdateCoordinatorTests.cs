using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using BelneDor.Core.Distribution;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;
using BelneDor.Services.Updates;
using BelneDor.Tests.Api;
using BelneDor.Tests.Core;
using BelneDor.Tests.Downloads;

namespace BelneDor.Tests.Updates;

public sealed class LauncherUpdateCoordinatorTests : IDisposable
{
    /// <summary>
    /// Verdict reports this value as the signer of a Valid installer, and Build pins the same
    /// value, so the two agree.
    /// </summary>
    private static readonly string Publisher = new('c', 64);
    private static readonly LauncherBuildInfo Build = new("2.0.0", "stable", true, Publisher);
    /// <summary>
    /// One attempt per mirror makes a hash mismatch fail at once instead of retrying, and a zero
    /// reserve keeps the space check from refusing.
    /// </summary>
    private static readonly DownloadEngineOptions Options = new() { MaximumAttemptsPerMirror = 1, DiskReserveBytes = 0 };
    private static readonly string UpdatesRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BriroBex", "PSPlay", "Updates");
    private readonly RangeFileServer _server = new();
    private readonly Ed25519TestKey _key = new();
    private readonly RecordingLauncher _launcher = new();
    // The coordinator keeps its downloads under the user's local data folder, one folder per release.
    private string? _cache;

    [Fact]
    public async Task SignedInstallerIsDownloadedVerifiedAndHandedOff()
    {
        var installer = RandomNumberGenerator.GetBytes(200 * 1024);
        _server.Add(SignedReleaseEnvelope.InstallerPath, installer);
        using var coordinator = Coordinator(Build, AuthenticodeInstallerStatus.Valid);

        var downloaded = await coordinator.DownloadAsync(Release(installer), null, CancellationToken.None);
        var processId = await coordinator.LaunchInstallerAsync(downloaded, CancellationToken.None);

        Assert.Equal(installer, File.ReadAllBytes(downloaded.InstallerPath));
        Assert.Equal((4242, downloaded.InstallerPath), (processId, _launcher.Launched));
        // The fixed launcher accepts the file the download left, by its name.
        Assert.Contains("/VERYSILENT", FixedInnoInstallerProcessLauncher.CreateStartInfo(downloaded.InstallerPath, null, true, false).ArgumentList);
    }

    [Fact]
    public async Task InstallerChangedOnTheServerIsNeverHandedOff()
    {
        var installer = RandomNumberGenerator.GetBytes(200 * 1024);
        // The copy is made before the last bit is flipped, so the manifest still describes the
        // original bytes and only the served file differs.
        var served = installer.ToArray();
        served[^1] ^= 1;
        _server.Add(SignedReleaseEnvelope.InstallerPath, served);
        using var coordinator = Coordinator(Build, AuthenticodeInstallerStatus.Valid);

        var error = await Assert.ThrowsAsync<DownloadEngineException>(() =>
            coordinator.DownloadAsync(Release(installer), null, CancellationToken.None));

        Assert.Equal("download_hash_mismatch", error.Code);
        // The mismatch is raised during the download, so the launcher is never reached.
        Assert.Null(_launcher.Launched);
    }

    [Fact]
    public async Task CommunityBuildDownloadsTheDirectReleaseAndHandsItOffUnsigned()
    {
        // This build's own metadata; the request asserted below expects it to report the community
        // channel and 2.1.0-beta.1.
        var build = LauncherBuildInfo.Current();
        var installer = RandomNumberGenerator.GetBytes(200 * 1024);
        _server.Add("/launcher/LandeRia-Setup-2.1.0-beta.2.exe", installer);
        var releaseId = Guid.NewGuid();
        // The direct path keeps its download under "direct", so this cleanup folder differs from
        // the one Release() records.
        _cache = Path.Combine(UpdatesRoot, "direct", releaseId.ToString("N"));
        string? request = null;
        await using var api = await LoopbackHttpsServer.StartAsync(context =>
        {
            request = context.Request.Path + context.Request.QueryString;
            return LoopbackHttpsServer.Json(context, 200, DirectRelease(releaseId, installer.Length));
        });
        using var transport = api.CreateTransport();
        var client = new LauncherApiClient(transport, api.Options);
        // As the App builds it: the catalog path for signed channels, the direct API and store for this build.
        var policy = new LauncherUpdatePolicyService(client, PinnedPublishingTrust.CreateAppReleaseManifestParser(),
            new DpapiLauncherUpdateCheckpointStore(), build, directApi: client, directStore: new MemoryDirectStore());

        var gate = await policy.CheckAsync(CancellationToken.None);
        // NotSigned: the community installer has no Authenticode signature and must still be
        // handed off.
        using var coordinator = Coordinator(build, AuthenticodeInstallerStatus.NotSigned);
        var downloaded = await coordinator.DownloadAsync(gate.Release!, null, CancellationToken.None);
        var processId = await coordinator.LaunchInstallerAsync(downloaded, CancellationToken.None);

        Assert.Equal("/api/v1/downloads/releases/latest?platform=windows-x64&channel=community&current_version=2.1.0-beta.1", request);
        Assert.Equal((LauncherUpdateGateDisposition.RequiredUpdate, "direct_update_required", true),
            (gate.Disposition, gate.Code, gate.BlocksLauncher));
        Assert.Equal(installer, File.ReadAllBytes(downloaded.InstallerPath));
        // An unsigned hand-off goes through LaunchCurrentUser (4343), and Launch is never called,
        // so Launched stays null.
        Assert.Equal((4343, downloaded.InstallerPath, null), (processId, _launcher.LaunchedForUser, _launcher.Launched));
    }

    /// <summary>
    /// force_update is set even though the running version equals the minimum, and the gate is
    /// expected to be required and blocking. The path in installer_url must match the one added to
    /// _server.
    /// </summary>
    private static string DirectRelease(Guid id, int size) => JsonSerializer.Serialize(new
    {
        data = new
        {
            is_update_available = true, release_id = id, platform = "windows-x64", channel = "community",
            version = "2.1.0-beta.2", minimum_supported_version = "2.1.0-beta.1", force_update = true,
            installer_url = "https://app.launcher.example/launcher/LandeRia-Setup-2.1.0-beta.2.exe", byte_size = size,
            release_notes_fa = "رفع اشکال", release_notes_en = "Fixes", published_at = DateTimeOffset.UtcNow.AddDays(-1),
        },
    });

    private VerifiedAppRelease Release(byte[] installer)
    {
        // _cache is set here so that Dispose removes the folder this release downloads into.
        var release = new AppReleaseManifestParser(_key.Verifier, "release-2026").ParseAvailable(SignedReleaseEnvelope.Create(_key, installer));
        _cache = Path.Combine(UpdatesRoot, release.Id.ToString("N"));
        return release;
    }

    /// <summary>The App's coordinator; only the hosts' addresses, the Authenticode verdict and the process start stand in.</summary>
    private LauncherUpdateCoordinator Coordinator(LauncherBuildInfo build, AuthenticodeInstallerStatus signature) => new(
        new ResumablePackageDownloader(new HttpClient(new LoopbackMirrorHandler(_server.Port)),
            new SafeEndpointPolicy(new DocumentationResolver(), new UpdateHost()), new PlentyOfSpace(), new NoRetryDelay(), Options,
            ownsHttpClient: true),
        build,
        new SecureInstallerHandoff(build, new Verdict(signature), _launcher),
        directDownloader: new DirectCommunityInstallerDownloader(new HttpClient(new LoopbackMirrorHandler(_server.Port)),
            new SafeEndpointPolicy(new DocumentationResolver(), new DirectCommunityUpdateHostPolicy()), new PlentyOfSpace(),
            new NoRetryDelay(), Options, ownsHttpClient: true));

    public void Dispose()
    {
        _server.Dispose();
        // Only this test's release folder is removed; other folders under UpdatesRoot are left as
        // they are.
        if (_cache is not null && Directory.Exists(_cache)) Directory.Delete(_cache, recursive: true);
    }

    private sealed class DocumentationResolver : IHostAddressResolver
    {
        public Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<IPAddress>>([IPAddress.Parse("203.0.113.10")]);
    }

    private sealed class UpdateHost : IDownloadHostPolicy
    {
        /// <summary>
        /// This is an exact string match, so any other host, subdomains included, is refused.
        /// </summary>
        public bool IsAllowed(string idnHost) => idnHost == "updates.example";
    }

    private sealed class PlentyOfSpace : IDiskSpaceProbe
    {
        /// <summary>
        /// This is far above any test payload, yet small enough that adding a size or reserve to it
        /// cannot overflow a long.
        /// </summary>
        public long GetAvailableBytes(string path) => long.MaxValue / 4;
    }

    private sealed class NoRetryDelay : IDownloadRetryDelay
    {
        public Task DelayAsync(int attempt, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>Windows' Authenticode verdict; a valid signature names the pinned publisher.</summary>
    internal sealed class Verdict(AuthenticodeInstallerStatus status) : IAuthenticodeInstallerVerifier
    {
        /// <summary>
        /// Only Valid names the publisher; every other status reports no signer.
        /// </summary>
        public AuthenticodeInstallerResult Verify(string installerPath) =>
            new(status, status == AuthenticodeInstallerStatus.Valid ? Publisher : null, 0);
    }

    private sealed class MemoryDirectStore : ILauncherDirectUpdateCheckpointStore
    {
        private DirectLauncherUpdateCheckpoint? _saved;
        public DirectLauncherUpdateCheckpointRead Load() => new(_saved, false);
        public void Save(DirectLauncherUpdateCheckpoint checkpoint) => _saved = checkpoint;
    }

    private sealed class RecordingLauncher : IInstallerProcessLauncher
    {
        public string? Launched { get; private set; }
        public string? LaunchedForUser { get; private set; }
        /// <summary>
        /// The distinct return ids let the tests tell Launch from LaunchCurrentUser.
        /// </summary>
        public int Launch(string installerPath) { Launched = installerPath; return 4242; }
        public int LaunchCurrentUser(string installerPath) { LaunchedForUser = installerPath; return 4343; }
    }
}
