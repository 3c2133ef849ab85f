/*
 * Launches a game from a GameLaunchPlan. It resolves and checks the executable, then holds a
 * running-tracker reservation keyed on the executable and its folder. It builds a no-shell start
 * info whose argument list must match the plan exactly and starts the process through the injected
 * starter. The plan's admission and password freshness checks run after the caller's callback and
 * right before the start. Process-start failures are rewrapped as coded
 * GameLaunchExecutionExceptions. If the start result fails validation, its witness is disposed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using BelneDor.Core.Games;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

public sealed record GameLaunchExecutionResult(
    int ProcessId,
    string ExecutablePath,
    DateTimeOffset StartedAtUtc,
    [property: System.Text.Json.Serialization.JsonIgnore] GameProcessLaunchWitness? Witness = null);

public sealed class SafeGameLaunchExecutor
{
    private readonly IGameProcessStarter _processStarter;
    private readonly GameRunningProcessTracker _running;

    public SafeGameLaunchExecutor(
        IGameProcessStarter? processStarter = null,
        GameRunningProcessTracker? running = null)
    {
        // Null arguments fall back to a new GameProcessStarter and the shared tracker instance.
        _processStarter = processStarter ?? new GameProcessStarter();
        _running = running ?? GameRunningProcessTracker.Shared;
    }

    public GameLaunchExecutionResult Launch(GameLaunchPlan plan, Action? beforeProcessStart = null)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Normalising once means the existence check, the reparse check, the working directory and
        // FileName all refer to the same absolute path.
        var executablePath = Path.GetFullPath(plan.ExecutablePath);
        if (!File.Exists(executablePath))
        {
            throw new GameLaunchExecutionException("game_executable_missing");
        }
        LibraryPathPolicy.RejectExistingReparsePoints(executablePath);

        var workingDirectory = Path.GetDirectoryName(executablePath)
            ?? throw new GameLaunchExecutionException("game_working_directory_missing");
        // The reservation is disposed on every exit path, including throws; only a validated start
        // reaches Commit.
        using (var reservation = _running.Reserve(workingDirectory, executablePath))
        {
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = false,
            ErrorDialog = false
        };
        var safeArguments = plan.BuildArgumentList();
        foreach (var argument in safeArguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        // The copied list is compared element by element with the plan's list, and the Arguments
        // string must stay empty. Any difference aborts before the process starts.
        if (!string.IsNullOrEmpty(startInfo.Arguments)
            || startInfo.ArgumentList.Count != safeArguments.Count
            || startInfo.ArgumentList.Cast<string>().Where((argument, index) => argument != safeArguments[index]).Any())
        {
            throw new GameLaunchExecutionException("unsafe_argument_construction");
        }

        try
        {
            // The callback runs first, so any time it takes counts against the freshness checks,
            // which both read the clock only after it returns.
            beforeProcessStart?.Invoke();
            plan.AdmissionHandoff?.RequireFresh(DateTimeOffset.UtcNow);
            plan.RequireFreshServerPassword(DateTimeOffset.UtcNow);

            var started = _processStarter.Start(startInfo);
            try
            {
                var startedAtUtc = started.StartedAtUtc.ToUniversalTime();
                // A start time more than one minute ahead of now is rejected. For example, with
                // the clock at 12:00:00, a start time of 12:00:59 passes but 12:01:30 fails.
                if (started.ProcessId <= 0
                    || startedAtUtc == default
                    || startedAtUtc > DateTimeOffset.UtcNow.AddMinutes(1))
                {
                    throw new GameLaunchExecutionException("invalid_process_identity");
                }

                reservation.Commit(started);
                return new GameLaunchExecutionResult(
                    started.ProcessId, executablePath, startedAtUtc, started.Witness);
            }
            catch
            {
                // The result is not returned on this path, so the witness and the process handle
                // it holds are released here.
                started.Witness?.Dispose();
                throw;
            }
        }
        catch (GameLaunchExecutionException)
        {
            // Codes raised above pass through unchanged; only InvalidOperationException and
            // Win32Exception are rewrapped as process_start_failed.
            throw;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            throw new GameLaunchExecutionException("process_start_failed", ex);
        }
        }
    }
}

public sealed class GameLaunchExecutionException : Exception
{
    public GameLaunchExecutionException(string code, Exception? innerException = null)
        : base(code, innerException)
    {
        // Code repeats the message so that callers can branch on a stable string.
        Code = code;
    }

    public string Code { get; }
}
