using System.Diagnostics;

namespace BelneDor.Services.Games;

public sealed record GameRunningStatus(GameRunningState State)
{
    public bool IsActive => State != GameRunningState.Stopped;
}

public sealed record RunningGameProcess(int ProcessId, string ExecutablePath, DateTimeOffset StartedAtUtc);

/// <summary>
/// Holds the process the launcher started, so the launch can be tied to that exact process until
/// the caller lets go of it.
/// </summary>
public sealed class GameProcessLaunchWitness : IDisposable
{
    private readonly Process _process;

    internal GameProcessLaunchWitness(Process process, string executablePath, DateTimeOffset startedAtUtc)
    {
        _process = process;
        ExecutablePath = executablePath;
        StartedAtUtc = startedAtUtc;
    }

    public string ExecutablePath { get; }
    public DateTimeOffset StartedAtUtc { get; }

    public void Dispose() => _process.Dispose();
}

/// <summary>
/// Knows which game executables are starting or running: launches reserve their executable, commit
/// the started process, and a refresh finds games started outside the launcher.
/// </summary>
public sealed class GameRunningProcessTracker : IGameRunningProcessTracker
{
    private readonly IRunningGameProcessSource _source;
    private readonly object _sync = new();
    private readonly HashSet<string> _reserved = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RunningGameProcess> _launched = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _watched = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _found = new(StringComparer.OrdinalIgnoreCase);

    public GameRunningProcessTracker(IRunningGameProcessSource? source = null)
    {
        _source = source ?? new SystemRunningGameProcessSource();
    }

    public static GameRunningProcessTracker Shared { get; } = new();

    public GameRunningStatus QueryStatus(string installPath, string executablePath, string? managedGameSlug = null)
    {
        var executable = Path.GetFullPath(executablePath);
        RunningGameProcess? launched;
        lock (_sync)
        {
            // Every queried executable is looked for again on the next refresh.
            _watched.Add(executable);
            if (_reserved.Contains(executable)) return new(GameRunningState.Starting);
            _launched.TryGetValue(executable, out launched);
            if (launched is null && _found.Contains(executable)) return new(GameRunningState.Running);
        }
        if (launched is null) return new(GameRunningState.Stopped);
        if (IsAlive(launched)) return new(GameRunningState.Running);
        lock (_sync)
        {
            if (_launched.TryGetValue(executable, out var current) && current == launched) _launched.Remove(executable);
        }
        return new(GameRunningState.Stopped);
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        string[] executables;
        lock (_sync) executables = [.. _watched];
        var running = await Task.Run(() => _source.FindRunning(executables), cancellationToken).ConfigureAwait(false);
        var found = new HashSet<string>(running.Select(item => Path.GetFullPath(item.ExecutablePath)), StringComparer.OrdinalIgnoreCase);
        lock (_sync) _found = found;
    }

    /// <summary>
    /// Reserves the executable for one launch. A second launch of a starting or running game is
    /// refused.
    /// </summary>
    public Reservation Reserve(string workingDirectory, string executablePath)
    {
        var executable = Path.GetFullPath(executablePath);
        if (QueryStatus(workingDirectory, executable).IsActive)
            throw new GameLaunchExecutionException("game_already_running");
        lock (_sync)
        {
            if (!_reserved.Add(executable)) throw new GameLaunchExecutionException("game_already_running");
        }
        return new Reservation(this, executable);
    }

    private static bool IsAlive(RunningGameProcess launched)
    {
        try
        {
            using var process = Process.GetProcessById(launched.ProcessId);
            return !process.HasExited &&
                   new DateTimeOffset(process.StartTime.ToUniversalTime()) == launched.StartedAtUtc;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return false;
        }
    }

    public sealed class Reservation : IDisposable
    {
        private readonly GameRunningProcessTracker _owner;
        private readonly string _executable;
        private bool _done;

        internal Reservation(GameRunningProcessTracker owner, string executable)
        {
            _owner = owner;
            _executable = executable;
        }

        public void Commit(StartedGameProcess started)
        {
            lock (_owner._sync)
            {
                if (_done) throw new GameLaunchExecutionException("game_launch_reservation_expired");
                _done = true;
                _owner._reserved.Remove(_executable);
                _owner._launched[_executable] = new RunningGameProcess(
                    started.ProcessId, _executable, started.StartedAtUtc.ToUniversalTime());
            }
        }

        public void Dispose()
        {
            lock (_owner._sync)
            {
                if (_done) return;
                _done = true;
                _owner._reserved.Remove(_executable);
            }
        }
    }
}

/// <summary>Finds running processes by the full path of their main module.</summary>
public sealed class SystemRunningGameProcessSource : IRunningGameProcessSource
{
    public IReadOnlyList<RunningGameProcess> FindRunning(IReadOnlyList<string> executablePaths)
    {
        var wanted = new HashSet<string>(executablePaths.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
        var names = new HashSet<string>(wanted.Select(Path.GetFileNameWithoutExtension)!, StringComparer.OrdinalIgnoreCase);
        var result = new List<RunningGameProcess>();
        if (wanted.Count == 0) return result;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // The name filter spares opening the modules of every unrelated process.
                    if (!names.Contains(process.ProcessName)) continue;
                    var path = process.MainModule?.FileName;
                    if (path is not null && wanted.Contains(Path.GetFullPath(path)))
                        result.Add(new RunningGameProcess(process.Id, Path.GetFullPath(path),
                            new DateTimeOffset(process.StartTime.ToUniversalTime())));
                }
                catch (Exception exception) when (exception is InvalidOperationException
                    or System.ComponentModel.Win32Exception or NotSupportedException or UnauthorizedAccessException)
                {
                    // A process that exits or denies access while it is read is skipped.
                }
            }
        }
        return result;
    }
}
