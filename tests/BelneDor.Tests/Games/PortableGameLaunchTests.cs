using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;
using BelneDor.Services.Games;

namespace BelneDor.Tests.Games;

public sealed class PortableGameLaunchTests
{
    [Fact]
    public async Task A_launched_game_is_tracked_while_it_runs_and_its_play_session_is_reported()
    {
        // The stand-in game is a shell script, which only Unix starts as an executable.
        if (OperatingSystem.IsWindows()) return;
        using var workspace = WorkspaceDirectory.Create();
        var install = workspace.Path("games/stand-in");
        var executable = Path.Combine(install, "Stand-In.exe");
        // The script sleeps long enough to stay alive through the assertions. It is killed in the
        // finally block.
        File.WriteAllText(executable, "#!/bin/sh\nsleep 30\n");
        // Unix only runs the script as an executable with the execute bit set.
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var tracker = new GameRunningProcessTracker();
        var transport = new PlaySessionTransport();
        using var auth = new LauncherAuthService(DispatchProxy.Create<ILauncherIdentityApi, UnusedIdentityApi>(),
            new SignedInStore());
        // A 200 ms interval makes the first heartbeat arrive well within the 10-second wait.
        var observer = new GamePlaytimeObserver(auth, new LauncherPlaytimeApi(transport), TimeSpan.FromMilliseconds(200));

        var launched = new SafePortableGameLaunchExecutor(running: tracker).Launch(install, executable, false, null, "stand-in");
        // A handle taken right after launch, so the finally block can kill the process even when
        // an assertion fails.
        using var process = Process.GetProcessById(launched.ProcessId);
        try
        {
            Assert.True(tracker.QueryStatus(install, executable, "stand-in").IsActive);
            // A separate executor sharing the tracker is still refused, because the running state
            // lives in the tracker.
            var second = Assert.Throws<GameLaunchExecutionException>(() =>
                new SafePortableGameLaunchExecutor(running: tracker).Launch(install, executable, false));
            Assert.Equal("game_already_running", second.Code);
            observer.ObserveLaunch("stand-in", launched);
            await transport.Heartbeat.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            // Killing the whole tree also ends the sleep started by the shell.
            process.Kill(entireProcessTree: true);
        }
        // The end of the session is awaited only after the kill, since it is reported once the
        // process exits.
        await transport.Ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await observer.DisposeAsync();

        Assert.False(tracker.QueryStatus(install, executable, "stand-in").IsActive);
        // The first call opens the session at "play-sessions"; the last closes it under the id the
        // transport returned.
        Assert.Equal("play-sessions", transport.Paths[0]);
        Assert.Equal($"play-sessions/{PlaySessionTransport.SessionId:D}/end", transport.Paths[^1]);
    }

    [Fact]
    public void A_game_the_Game_Center_offers_for_install_passes_the_launch_release_check()
    {
        using var workspace = WorkspaceDirectory.Create();
        // The Game Center offers installs for the downloads of this kind, as the service lists them.
        IReadOnlyList<LauncherDownloadSummary> downloads =
        [
            new(Guid.NewGuid(), "stand-in", "Stand-in", "Stand-in", "stable", "1.0.0", LauncherDownloadAccess.Public,
                LauncherDownloadTrustState.NotRequired, null, null,
                JsonSerializer.Deserialize<LauncherDownloadArtifactKind>("\"base_installation\"")),
        ];
        using var auth = new LauncherAuthService(DispatchProxy.Create<ILauncherIdentityApi, UnusedIdentityApi>(),
            new SignedInStore());
        // Any deployment call throws, so reaching the executable check proves the launch path
        // never deploys.
        var library = new GameLibraryService(DispatchProxy.Create<IGamePackageDeployment, UnusedIdentityApi>(),
            new JsonGameLibraryRecordStore(Path.Combine(workspace.Root, "library.json")), workspace.Path("library"),
            workspace.Path("cache"), new SafePortableGameLaunchExecutor(), new SafeGameLaunchExecutor(),
            new SteamGameInstallationLocator([]));
        var operations = new AuthenticatedGameLibraryOperations(library, new LauncherGameAccountAccess(auth),
            _ => Task.FromResult(downloads));
        GameReleaseCatalogRefresh? checkedCatalog = null;
        operations.ReleaseCatalogRefreshed += refresh => checkedCatalog = refresh;

        // Past the release check the launch stops at the next step: nothing is installed yet.
        var stopped = Assert.Throws<GameLibraryException>(() => operations.LaunchPortable("stand-in"));

        Assert.Equal("game_executable_missing", stopped.Code);
        // The refresh event must carry the very list the catalog delegate returned.
        Assert.Same(downloads, checkedCatalog?.Downloads);
    }

    private sealed class PlaySessionTransport : ILauncherApiTransport
    {
        internal static readonly Guid SessionId = Guid.NewGuid();
        internal List<string> Paths { get; } = [];
        internal TaskCompletionSource Heartbeat { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal TaskCompletionSource Ended { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<LauncherApiResponse> SendAsync(HttpMethod method, string relativePath, ReadOnlyMemory<byte>? jsonBody,
            string? accessToken, int maximumResponseBytes, CancellationToken cancellationToken)
        {
            // Calls can come from the observer's timer and from launch tracking on different
            // threads.
            lock (Paths) Paths.Add(relativePath);
            // The opening request carries no sequence. Every later body does, and it is echoed
            // back in the response.
            var sequence = relativePath == "play-sessions" ? 0
                : JsonDocument.Parse(jsonBody!.Value).RootElement.GetProperty("sequence").GetInt32();
            if (relativePath.EndsWith("/heartbeat", StringComparison.Ordinal)) Heartbeat.TrySetResult();
            if (relativePath.EndsWith("/end", StringComparison.Ordinal)) Ended.TrySetResult();
            // A fixed session id lets the test predict the end path.
            var body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                data = new { id = SessionId, status = "active", sequence, game_slug = "stand-in" }
            });
            return Task.FromResult(new LauncherApiResponse(HttpStatusCode.OK, body, null, null));
        }
    }

    public class UnusedIdentityApi : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            throw new InvalidOperationException("the identity API is not expected to be called");
    }
}
