/*
 * Launches a portable game install by path, following the same reservation, start and post-start
 * validation steps as the plan-based executor. It uses no plan, no arguments and no freshness
 * checks. Instead, it confines the executable to the install root and can make Steam ready before
 * the caller's callback runs.
 */
using BelneDor.Core.Games;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

public sealed class SafePortableGameLaunchExecutor
{
    private readonly IGameProcessStarter _processStarter;
    private readonly ISteamRuntimePrerequisite _steam;
    private readonly GameRunningProcessTracker _running;

    public SafePortableGameLaunchExecutor(
        IGameProcessStarter? processStarter = null,
        ISteamRuntimePrerequisite? steam = null,
        GameRunningProcessTracker? running = null)
    {
        _processStarter = processStarter ?? new GameProcessStarter();
        _steam = steam ?? new WindowsSteamRuntimePrerequisite();
        _running = running ?? GameRunningProcessTracker.Shared;
    }

    /// <summary>
    /// Starts the installed executable with no arguments from its own folder. The executable must
    /// lie inside the install path; Steam is made ready first when the game needs it.
    /// </summary>
    public GameLaunchExecutionResult Launch(string installPath, string executablePath, bool requiresSteam,
        Action? beforeProcessStart = null, string? gameSlug = null)
    {
        var root = Path.GetFullPath(installPath);
        var executable = Path.GetFullPath(executablePath);
        // A separator is appended to the root so that a root of C:\Games\Foo does not accept
        // C:\Games\FooBar\x.exe. The comparison ignores case, and the root itself never matches.
        if (!executable.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new GameLaunchExecutionException("game_executable_outside_install");
        if (!File.Exists(executable)) throw new GameLaunchExecutionException("game_executable_missing");
        LibraryPathPolicy.RejectExistingReparsePoints(executable);
        var workingDirectory = Path.GetDirectoryName(executable)
            ?? throw new GameLaunchExecutionException("game_working_directory_missing");
        // The using declaration keeps the reservation until the method returns or throws; Commit
        // is reached only after a validated start.
        using var reservation = _running.Reserve(workingDirectory, executable);
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = false,
            ErrorDialog = false
        };
        try
        {
            // Steam is made ready before the caller's callback. An InvalidOperationException or
            // Win32Exception from this step is also reported as process_start_failed.
            if (requiresSteam) _steam.EnsureRunning();
            beforeProcessStart?.Invoke();
            var started = _processStarter.Start(startInfo);
            try
            {
                var startedAtUtc = started.StartedAtUtc.ToUniversalTime();
                // This applies the same identity bounds as the plan-based launcher: a positive id,
                // a set start time, and no more than one minute in the future.
                if (started.ProcessId <= 0 || startedAtUtc == default || startedAtUtc > DateTimeOffset.UtcNow.AddMinutes(1))
                    throw new GameLaunchExecutionException("invalid_process_identity");
                reservation.Commit(started);
                return new GameLaunchExecutionResult(started.ProcessId, executable, startedAtUtc, started.Witness);
            }
            catch
            {
                // The witness is disposed because no result carrying it leaves this method.
                started.Witness?.Dispose();
                throw;
            }
        }
        catch (GameLaunchExecutionException)
        {
            throw;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            throw new GameLaunchExecutionException("process_start_failed", ex);
        }
    }
}
