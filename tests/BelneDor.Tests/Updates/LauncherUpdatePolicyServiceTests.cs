using System.Globalization;
using System.Text;
using BelneDor.Core.Distribution;
using BelneDor.Services.Api;
using BelneDor.Services.Updates;
using BelneDor.Tests.Api;
using BelneDor.Tests.Core;

namespace BelneDor.Tests.Updates;

public sealed class LauncherUpdatePolicyServiceTests
{
    private static readonly LauncherBuildInfo Build = new("2.0.0", "stable", true, new string('c', 64));

    [Theory]
    [InlineData("2.0.0", false, LauncherUpdateGateDisposition.OptionalUpdate, "optional_update_available")]
    [InlineData("2.1.0", false, LauncherUpdateGateDisposition.RequiredUpdate, "update_required")]
    [InlineData("2.0.0", true, LauncherUpdateGateDisposition.RequiredUpdate, "update_required")]
    public async Task SignedReleaseFromTheServerGatesTheStart(
        string minimum, bool force, LauncherUpdateGateDisposition disposition, string code)
    {
        var key = new Ed25519TestKey();
        string? request = null;
        await using var server = await LoopbackHttpsServer.StartAsync(context =>
        {
            request = context.Request.Path + context.Request.QueryString;
            return LoopbackHttpsServer.Json(context, 200, Response(key, minimum, force));
        });
        using var transport = server.CreateTransport();
        var store = new MemoryCheckpointStore();

        var gate = await Policy(server, transport, key, store).CheckAsync(CancellationToken.None);

        Assert.Equal((disposition, code), (gate.Disposition, gate.Code));
        Assert.Equal("2.1.0", Assert.IsType<VerifiedAppRelease>(gate.Release).Version);
        Assert.Equal((minimum, force), (store.Saved!.MinimumSupportedVersion, store.Saved.ForceUpdate));
        Assert.Equal("/api/v1/app/releases/latest?platform=windows-x64&channel=stable&current_version=2.0.0", request);
    }

    [Fact]
    public async Task ReleaseWithABadSignatureBlocksTheStart()
    {
        var key = new Ed25519TestKey();
        await using var server = await LoopbackHttpsServer.StartAsync(context =>
            LoopbackHttpsServer.Json(context, 200, Response(key, "2.0.0", false, "{}"u8.ToArray())));
        using var transport = server.CreateTransport();
        var store = new MemoryCheckpointStore();

        var gate = await Policy(server, transport, key, store).CheckAsync(CancellationToken.None);

        Assert.Equal((LauncherUpdateGateDisposition.RequiredPolicyUnavailable, "update_manifest_untrusted", true),
            (gate.Disposition, gate.Code, gate.BlocksLauncher));
        Assert.Null(gate.Release);
        Assert.Null(store.Saved);
    }

    private static LauncherUpdatePolicyService Policy(
        LoopbackHttpsServer server, LauncherHttpApiTransport transport, Ed25519TestKey key, MemoryCheckpointStore store) =>
        new(new LauncherApiClient(transport, server.Options), new AppReleaseManifestParser(key.Verifier, "release-2026"), store, Build);

    /// <summary>The API's data object holding the release envelope, signed over signedBytes when given.</summary>
    private static string Response(Ed25519TestKey key, string minimum, bool force, byte[]? signedBytes = null)
    {
        var payload = Ed25519TestKey.Json(new
        {
            schema = "ps-play-app-release/v2", id = Guid.NewGuid().ToString("D"), platform = "windows-x64",
            channel = "stable", version = "2.1.0", minimum_supported_version = minimum, force_update = force,
            rollout_percentage = 100, signing_key_id = "release-2026",
            installer = new { url = "https://updates.example/downloads/Setup-2.1.0.exe", size_bytes = 4096, sha256 = new string('b', 64) },
            release_notes_fa = (string?)null, release_notes_en = "Fixes",
            published_at = DateTimeOffset.UtcNow.AddDays(-1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        });
        var envelope = key.Envelope(payload, signedBytes);
        envelope["update_available"] = true;
        return "{\"data\":" + Encoding.UTF8.GetString(Ed25519TestKey.Json(envelope)) + "}";
    }

    private sealed class MemoryCheckpointStore : ILauncherUpdateCheckpointStore
    {
        private readonly Guid _installationId = Guid.NewGuid();
        public LauncherUpdateCheckpoint? Saved { get; private set; }
        public LauncherUpdateCheckpointRead Load() => new(Saved, false);
        public Guid GetOrCreateInstallationId() => Saved?.InstallationId ?? _installationId;
        public void Save(LauncherUpdateCheckpoint checkpoint) => Saved = checkpoint;
    }
}
