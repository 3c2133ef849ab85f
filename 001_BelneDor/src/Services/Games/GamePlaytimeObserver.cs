using System.Diagnostics;
using BelneDor.Services.Api;

namespace BelneDor.Services.Games;

/// <summary>One measured stretch of play, queued per signed-in owner until the server takes it.</summary>
public sealed record MeasuredPlayInterval(
    Guid Id,
    Guid OwnerPublicId,
    Guid ClientSessionId,
    string GameSlug,
    DateTimeOffset StartedAt,
    TimeSpan Duration);

/// <summary>A launched game process, watched until it exits.</summary>
internal interface IObservedGameProcess : IDisposable
{
    Task WaitForExitAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Opens a process only when its start time and name still belong to the launched game, so a
/// reused process id is never taken for it.
/// </summary>
internal sealed class ObservedGameProcessFactory : IObservedGameProcessFactory
{
    public IObservedGameProcess Open(int processId, string expectedExecutable, DateTimeOffset expectedStartedAtUtc)
    {
        var process = Process.GetProcessById(processId);
        try
        {
            // Windows names a process after its file without the extension; other systems keep the
            // whole file name.
            if (process.HasExited ||
                new DateTimeOffset(process.StartTime.ToUniversalTime()) != expectedStartedAtUtc.ToUniversalTime() ||
                !string.Equals(process.ProcessName, Path.GetFileNameWithoutExtension(expectedExecutable), StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(process.ProcessName, Path.GetFileName(expectedExecutable), StringComparison.OrdinalIgnoreCase))
                throw new GameLaunchExecutionException("invalid_process_identity");
            return new ObservedProcess(process);
        }
        catch
        {
            process.Dispose();
            throw;
        }
    }

    private sealed class ObservedProcess(Process process) : IObservedGameProcess
    {
        public Task WaitForExitAsync(CancellationToken cancellationToken) => process.WaitForExitAsync(cancellationToken);

        public void Dispose() => process.Dispose();
    }
}

/// <summary>
/// Reports the play time of each launched game to the signed-in account: a play session starts
/// when the process is seen, a heartbeat follows every interval while it runs, and the session
/// ends when it exits. A change of account stops the reports for the earlier account.
/// </summary>
public sealed class GamePlaytimeObserver : IGamePlaytimeObserver
{
    private readonly LauncherAuthService _auth;
    private readonly ILauncherPlaytimeApi _api;
    private readonly IObservedGameProcessFactory _processes;
    private readonly TimeSpan _heartbeat;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _sync = new();
    private readonly HashSet<Task> _sessions = [];
    private bool _disposed;

    public GamePlaytimeObserver(LauncherAuthService auth, ILauncherPlaytimeApi api, TimeSpan? heartbeat = null)
        : this(auth, api, new ObservedGameProcessFactory(), heartbeat)
    {
    }

    internal GamePlaytimeObserver(LauncherAuthService auth, ILauncherPlaytimeApi api,
        IObservedGameProcessFactory processes, TimeSpan? heartbeat = null)
    {
        _auth = auth;
        _api = api;
        _processes = processes;
        _heartbeat = heartbeat ?? TimeSpan.FromMinutes(1);
        if (_heartbeat <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(heartbeat));
    }

    public void ObserveLaunch(string gameSlug, GameLaunchExecutionResult execution)
    {
        if (!_auth.IsSignedIn) return;
        IObservedGameProcess process;
        try
        {
            process = _processes.Open(execution.ProcessId, execution.ExecutablePath, execution.StartedAtUtc);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or GameLaunchExecutionException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // A game that is already gone leaves nothing to measure.
            return;
        }
        lock (_sync)
        {
            if (_disposed)
            {
                process.Dispose();
                return;
            }
            var session = ObserveAsync(gameSlug, process, _auth.CaptureAccount().Generation);
            _sessions.Add(session);
            _ = session.ContinueWith(done => { lock (_sync) _sessions.Remove(done); }, TaskScheduler.Default);
        }
    }

    private async Task ObserveAsync(string gameSlug, IObservedGameProcess process, long generation)
    {
        using var owned = process;
        var token = _lifetime.Token;
        LauncherPlaySessionState? session = null;
        try
        {
            session = await AuthorizedAsync(generation, (access, ct) =>
                _api.StartAsync(Guid.NewGuid(), gameSlug, access, ct), token).ConfigureAwait(false);
            var exit = process.WaitForExitAsync(token);
            while (await Task.WhenAny(exit, Task.Delay(_heartbeat, token)).ConfigureAwait(false) != exit)
            {
                var current = session;
                session = await AuthorizedAsync(generation, (access, ct) =>
                    _api.HeartbeatAsync(current.Id, current.Sequence + 1, access, ct), token).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or LauncherApiException)
        {
            // The session below is still ended where one was started; otherwise nothing is sent.
        }
        if (session is null) return;
        try
        {
            // Ending is bounded on its own, so a launcher that is closing still reports the end.
            using var end = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var last = session;
            await AuthorizedAsync(generation, (access, ct) =>
                _api.EndAsync(last.Id, last.Sequence + 1, access, ct), end.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or LauncherApiException)
        {
        }
    }

    private Task<LauncherPlaySessionState> AuthorizedAsync(long generation,
        Func<string, CancellationToken, Task<LauncherPlaySessionState>> operation, CancellationToken token) =>
        _auth.ExecuteAuthorizedAsync((access, ct) =>
        {
            // Nothing is sent for an account other than the one that launched the game.
            if (!_auth.IsSignedIn || _auth.CaptureAccount().Generation != generation)
                throw new OperationCanceledException(ct);
            return operation(access, ct);
        }, token);

    public async ValueTask DisposeAsync()
    {
        Task[] sessions;
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            sessions = [.. _sessions];
        }
        _lifetime.Cancel();
        await Task.WhenAll(sessions).ConfigureAwait(false);
        _lifetime.Dispose();
    }
}
