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

    /// <summary>
    /// The gate is optional only when the running 2.0.0 meets the minimum and force is off. A
    /// higher minimum or a force flag makes it required.
    /// </summary>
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
        // The checkpoint keeps the minimum and the force flag exactly as the server sent them.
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
        // An untrusted manifest blocks the start and leaves no checkpoint behind.
        Assert.Null(store.Saved);
    }

    private static LauncherUpdatePolicyService Policy(
        LoopbackHttpsServer server, LauncherHttpApiTransport transport, Ed25519TestKey key, MemoryCheckpointStore store) =>
        new(new LauncherApiClient(transport, server.Options), new AppReleaseManifestParser(key.Verifier, "release-2026"), store, Build);

    private static string Response(Ed25519TestKey key, string minimum, bool force, byte[]? signedBytes = null) =>
        "{\"data\":" + Encoding.UTF8.GetString(SignedReleaseEnvelope.Create(key, new byte[4096], minimum, force, signedBytes)) + "}";

    private sealed class MemoryCheckpointStore : ILauncherUpdateCheckpointStore
    {
        private readonly Guid _installationId = Guid.NewGuid();
        public LauncherUpdateCheckpoint? Saved { get; private set; }
        public LauncherUpdateCheckpointRead Load() => new(Saved, false);
        /// <summary>
        /// Once a checkpoint exists its id is returned; before that, one id fixed for this store is
        /// returned, so repeated calls agree.
        /// </summary>
        public Guid GetOrCreateInstallationId() => Saved?.InstallationId ?? _installationId;
        public void Save(LauncherUpdateCheckpoint checkpoint) => Saved = checkpoint;
    }
}
