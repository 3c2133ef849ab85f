using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using BelneDor.Core.Distribution;
using BelneDor.Services.Downloads;
using BelneDor.Services.Updates;
using BelneDor.Tests.Core;

namespace BelneDor.Tests.Downloads;

public sealed class PackageDeploymentTests : IDisposable
{
    private static readonly Guid ArtifactId = Guid.Parse("2b0e7c4d-91a3-4f6e-8d25-7c1b3a9e5f40");
    private readonly RangeFileServer _server = new();
    private readonly string _root = Directory.CreateTempSubdirectory("downloads-").FullName;
    private readonly Ed25519TestKey _key = new();

    private static readonly DownloadEngineOptions Options = new()
    {
        MaximumAttemptsPerMirror = 1, ConnectionsPerDownload = 2, MinimumSegmentSizeBytes = 64 * 1024,
        CheckpointBatchBytes = 64 * 1024, DiskReserveBytes = 0
    };

    /// <summary>A signed schema 1 manifest for one ZIP file served by the test server.</summary>
    private VerifiedDownloadManifest Manifest(byte[] zip)
    {
        var payload = Ed25519TestKey.Json(new
        {
            schema = 1, artifact_id = ArtifactId.ToString("D"), game_slug = "dayz", channel = "stable", version = "1.2.0",
            minimum_launcher_version = "1.0.0",
            files = new[] { new { name = "dayz.zip", size_bytes = zip.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(zip)),
                mirrors = new[] { "https://cdn.example/dayz.zip" }, compression = "zip" } },
            install_steps = new[]
            {
                new { type = "extract_zip", source = "dayz.zip", target = "." },
                new { type = "register_portable", source = "bin/DayZ.exe", target = "dayz/main" },
            },
            published_at = (string?)null,
        });
        var entry = _key.Envelope(payload);
        entry["schema"] = 1;
        entry["artifact_id"] = ArtifactId.ToString("D");
        entry["game"] = new { id = 7, slug = "dayz", name_fa = "دی‌زی", name_en = "DayZ" };
        entry["channel"] = "stable";
        entry["version"] = "1.2.0";
        entry["minimum_launcher_version"] = "1.0.0";
        entry["files"] = Array.Empty<object>();
        entry["install_steps"] = Array.Empty<object>();
        entry["published_at"] = null;
        entry["release_notes"] = null;
        _server.Add("/dayz.zip", zip);
        return new DownloadManifestParser(_key.Verifier).Parse(Ed25519TestKey.Json(entry));
    }

    private static byte[] Zip(params (string Name, byte[] Content)[] entries)
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var (name, content) in entries)
            {
                using var stream = archive.CreateEntry(name, CompressionLevel.NoCompression).Open();
                stream.Write(content);
            }
        return memory.ToArray();
    }

    private ResumablePackageDownloader Downloader(AdvancedDownloadManager queue) => new(
        new HttpClient(new LoopbackMirrorHandler(_server.Port)),
        new SafeEndpointPolicy(new PublicResolver(), new TestHostPolicy()),
        new PlentyOfSpace(), new NoRetryDelay(), Options, ownsHttpClient: true, enableAdvancedEngine: true, queue: queue);

    private async Task<PackageInstallResult> DeployAsync(VerifiedDownloadManifest manifest)
    {
        await using var queue = new AdvancedDownloadManager(Options);
        using var downloader = Downloader(queue);
        var deployment = new PackageDeploymentService(downloader, new SafePackageInstaller(new PlentyOfSpace(), Options),
            LauncherBuildInfo.Current().Version);
        return await deployment.DeployAsync(manifest, Path.Combine(_root, "cache"), Path.Combine(_root, "library"), "games/dayz");
    }

    [Fact]
    public async Task SignedPackageIsDownloadedVerifiedAndInstalled()
    {
        var executable = RandomNumberGenerator.GetBytes(300 * 1024);
        var manifest = Manifest(Zip(("bin/DayZ.exe", executable), ("readme.txt", "hello"u8.ToArray())));

        var result = await DeployAsync(manifest);

        Assert.Equal(Path.Combine(_root, "library", "games", "dayz"), result.InstallPath);
        Assert.Equal(executable, File.ReadAllBytes(Path.Combine(result.InstallPath, "bin", "DayZ.exe")));
        Assert.Equal(new PortableRegistration("bin/DayZ.exe", "dayz/main"), Assert.Single(result.Registrations));
        Assert.Contains(ArtifactId.ToString(), File.ReadAllText(Path.Combine(result.InstallPath, ".psplay-install.json")));
        // Two connections shared the file: each asked for its own bounded range.
        Assert.Equal(2, _server.Ranges.Count(range => range.StartsWith("bytes=") && !range.EndsWith('-')));
    }

    [Fact]
    public async Task InterruptedDownloadResumesFromItsCheckpoint()
    {
        var zip = Zip(("bin/DayZ.exe", RandomNumberGenerator.GetBytes(600 * 1024)));
        var manifest = Manifest(zip);
        _server.CutAfterBytes = 200 * 1024;

        var first = await Assert.ThrowsAsync<DownloadEngineException>(() => DeployAsync(manifest));
        Assert.Equal("download_mirrors_exhausted", first.Code);
        var checkpoint = Directory.GetFiles(_root, "dayz.zip.resume.json", SearchOption.AllDirectories);
        Assert.Single(checkpoint);
        var servedBefore = _server.Ranges.Count;

        var result = await DeployAsync(manifest);

        Assert.True(File.Exists(Path.Combine(result.InstallPath, "bin", "DayZ.exe")));
        // The resumed requests start where the checkpoint left off, never at byte zero again.
        var resumed = _server.Ranges.Skip(servedBefore).ToArray();
        Assert.NotEmpty(resumed);
        Assert.All(resumed, range => Assert.DoesNotMatch("^bytes=0-", range));
        Assert.Empty(Directory.GetFiles(_root, "*.resume.json", SearchOption.AllDirectories));
    }

    [Theory]
    [InlineData("changed_byte", "download_hash_mismatch")]
    [InlineData("escaping_entry", "zip_entry_path_invalid")]
    public async Task BadPayloadIsRefusedAndNothingIsInstalled(string fault, string code)
    {
        var zip = Zip((fault == "escaping_entry" ? "../outside.exe" : "bin/DayZ.exe", new byte[4096]));
        var manifest = Manifest(zip);
        // The server now serves one byte other than the signed hash covers.
        if (fault == "changed_byte") zip[^1] ^= 0xff;

        var error = await Assert.ThrowsAsync<DownloadEngineException>(() => DeployAsync(manifest));

        Assert.Equal(code, error.Code);
        Assert.False(Directory.Exists(Path.Combine(_root, "library", "games")));
        Assert.False(File.Exists(Path.Combine(_root, "library", "outside.exe")));
    }

    private sealed class PublicResolver : IHostAddressResolver
    {
        public Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<IPAddress>>([IPAddress.Parse("203.0.113.10")]);
    }

    private sealed class TestHostPolicy : IDownloadHostPolicy
    {
        public bool IsAllowed(string idnHost) => idnHost == "cdn.example";
    }

    private sealed class PlentyOfSpace : IDiskSpaceProbe
    {
        public long GetAvailableBytes(string path) => long.MaxValue / 4;
    }

    private sealed class NoRetryDelay : IDownloadRetryDelay
    {
        public Task DelayAsync(int attempt, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, recursive: true);
    }
}
