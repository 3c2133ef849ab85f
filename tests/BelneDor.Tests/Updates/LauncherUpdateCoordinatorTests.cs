using System.Net;
using System.Security.Cryptography;
using BelneDor.Core.Distribution;
using BelneDor.Services.Downloads;
using BelneDor.Services.Updates;
using BelneDor.Tests.Core;
using BelneDor.Tests.Downloads;

namespace BelneDor.Tests.Updates;

public sealed class LauncherUpdateCoordinatorTests : IDisposable
{
    private static readonly string Publisher = new('c', 64);
    private static readonly LauncherBuildInfo Build = new("2.0.0", "stable", true, Publisher);
    private static readonly DownloadEngineOptions Options = new() { MaximumAttemptsPerMirror = 1, DiskReserveBytes = 0 };
    private readonly RangeFileServer _server = new();
    private readonly Ed25519TestKey _key = new();
    private readonly RecordingLauncher _launcher = new();
    private VerifiedAppRelease? _release;

    [Fact]
    public async Task SignedInstallerIsDownloadedVerifiedAndHandedOff()
    {
        var installer = RandomNumberGenerator.GetBytes(200 * 1024);
        _server.Add(SignedReleaseEnvelope.InstallerPath, installer);
        using var coordinator = Coordinator();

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
        var served = installer.ToArray();
        served[^1] ^= 1;
        _server.Add(SignedReleaseEnvelope.InstallerPath, served);
        using var coordinator = Coordinator();

        var error = await Assert.ThrowsAsync<DownloadEngineException>(() =>
            coordinator.DownloadAsync(Release(installer), null, CancellationToken.None));

        Assert.Equal("download_hash_mismatch", error.Code);
        Assert.Null(_launcher.Launched);
    }

    private VerifiedAppRelease Release(byte[] installer) => _release =
        new AppReleaseManifestParser(_key.Verifier, "release-2026").ParseAvailable(SignedReleaseEnvelope.Create(_key, installer));

    private LauncherUpdateCoordinator Coordinator() => new(
        new ResumablePackageDownloader(new HttpClient(new LoopbackMirrorHandler(_server.Port)),
            new SafeEndpointPolicy(new DocumentationResolver(), new UpdateHost()), new PlentyOfSpace(), new NoRetryDelay(), Options,
            ownsHttpClient: true),
        Build,
        new SecureInstallerHandoff(Build, new PinnedPublisher(), _launcher));

    public void Dispose()
    {
        _server.Dispose();
        // The coordinator keeps its downloads under the user's local data folder, one folder per release.
        if (_release is not null)
        {
            var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BriroBex", "PSPlay", "Updates", _release.Id.ToString("N"));
            if (Directory.Exists(cache)) Directory.Delete(cache, recursive: true);
        }
    }

    private sealed class DocumentationResolver : IHostAddressResolver
    {
        public Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<IPAddress>>([IPAddress.Parse("203.0.113.10")]);
    }

    private sealed class UpdateHost : IDownloadHostPolicy
    {
        public bool IsAllowed(string idnHost) => idnHost == "updates.example";
    }

    private sealed class PlentyOfSpace : IDiskSpaceProbe
    {
        public long GetAvailableBytes(string path) => long.MaxValue / 4;
    }

    private sealed class NoRetryDelay : IDownloadRetryDelay
    {
        public Task DelayAsync(int attempt, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private sealed class PinnedPublisher : IAuthenticodeInstallerVerifier
    {
        public AuthenticodeInstallerResult Verify(string installerPath) => new(AuthenticodeInstallerStatus.Valid, Publisher, 0);
    }

    private sealed class RecordingLauncher : IInstallerProcessLauncher
    {
        public string? Launched { get; private set; }
        public int Launch(string installerPath) { Launched = installerPath; return 4242; }
        public int LaunchCurrentUser(string installerPath) => throw new InvalidOperationException("not a direct release");
    }
}
