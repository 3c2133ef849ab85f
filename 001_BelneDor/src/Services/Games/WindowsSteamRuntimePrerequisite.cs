/*
 * Makes sure a Steam client is running on Windows before a game launch. It polls an environment
 * for state, starts the located executable at most once, and waits until the registry's active
 * process id matches a live steam process. Failures are mapped to GameLaunchExecutionException
 * codes. The prerequisite holds only the loop and the timeout, while the environment interface
 * supplies observation, lookup, start and sleep, so the internal constructor can take another
 * environment and shorter timings.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;
using Microsoft.Win32;

namespace BelneDor.Services.Games;

public sealed class WindowsSteamRuntimePrerequisite : ISteamRuntimePrerequisite
{
    internal static readonly TimeSpan DefaultStartupTimeout = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(250);

    private readonly ISteamRuntimeEnvironment _environment;
    private readonly TimeSpan _pollInterval;
    /// <summary>
    /// Number of sleeps allowed; the loop observes once more than this. For example, 30 s / 250 ms
    /// gives 120, which means 121 observations and 120 sleeps.
    /// </summary>
    private readonly int _maximumPolls;

    public WindowsSteamRuntimePrerequisite()
        : this(new WindowsSteamRuntimeEnvironment(), DefaultStartupTimeout, DefaultPollInterval)
    {
    }

    /// <summary>
    /// The startup timeout must be in (0, 2 min] and the poll interval in (0, timeout]. Ceiling
    /// rounds a partial interval up, so 1 s / 300 ms = 3.33 becomes 4 polls.
    /// </summary>
    internal WindowsSteamRuntimePrerequisite(ISteamRuntimeEnvironment environment, TimeSpan startupTimeout,
        TimeSpan pollInterval)
    {
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        if (startupTimeout <= TimeSpan.Zero || startupTimeout > TimeSpan.FromMinutes(2))
        {
            throw new ArgumentOutOfRangeException(nameof(startupTimeout));
        }

        if (pollInterval <= TimeSpan.Zero || pollInterval > startupTimeout)
        {
            throw new ArgumentOutOfRangeException(nameof(pollInterval));
        }

        _pollInterval = pollInterval;
        _maximumPolls = checked((int)Math.Ceiling(startupTimeout.Ticks / (double)pollInterval.Ticks));
    }

    public void EnsureRunning()
    {
        var startAttempted = false;
        try
        {
            // The inclusive bound lets the final observation happen after the last sleep, with no
            // further sleep.
            for (var poll = 0; poll <= _maximumPolls; poll++)
            {
                var state = _environment.Observe();
                if (state is SteamRuntimeState.Ready)
                {
                    return;
                }

                // Steam is started at most once; if it later disappears again, the loop keeps
                // waiting and never restarts it. Starting only waits.
                if (state is SteamRuntimeState.NotRunning && !startAttempted)
                {
                    // A missing executable fails at once instead of waiting out the timeout.
                    var executable = _environment.FindExecutable()
                                     ?? throw new GameLaunchExecutionException("steam_not_installed");
                    if (!_environment.Start(executable))
                    {
                        throw new GameLaunchExecutionException("steam_start_failed");
                    }

                    startAttempted = true;
                }

                // On the last pass the timeout is raised even if Steam was just started or is
                // still Starting. Checking before the Delay avoids a useless final sleep.
                if (poll == _maximumPolls)
                {
                    throw new GameLaunchExecutionException("steam_start_timeout");
                }

                _environment.Delay(_pollInterval);
            }
        }
        catch (GameLaunchExecutionException)
        {
            // Already-coded launch errors pass through unchanged rather than being rewrapped as
            // steam_start_failed.
            throw;
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or IOException
                                              or UnauthorizedAccessException or SecurityException)
        {
            // Only the listed system exceptions are wrapped; any other exception type propagates
            // as is.
            throw new GameLaunchExecutionException("steam_start_failed", exception);
        }
    }
}

/// <summary>
/// Real Windows environment: steam process enumeration, Steam's HKCU registry keys, the shell start
/// and a blocking sleep.
/// </summary>
internal sealed class WindowsSteamRuntimeEnvironment : ISteamRuntimeEnvironment
{
    public SteamRuntimeState Observe()
    {
        var processes = Process.GetProcessesByName("steam");
        try
        {
            var identifiers = new HashSet<int>();
            foreach (var process in processes)
            {
                try
                {
                    // A process that cannot be queried with InvalidOperationException is skipped.
                    // Other exceptions, such as Win32Exception, escape to EnsureRunning, which
                    // reports steam_start_failed.
                    if (!process.HasExited)
                    {
                        identifiers.Add(process.Id);
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }

            // With no live steam process the caller may start one.
            if (identifiers.Count == 0)
            {
                return SteamRuntimeState.NotRunning;
            }

            var activeProcessId = ReadActiveProcessId();
            // Ready needs both a live process and a registry pid naming one of them. A stale or
            // absent pid gives Starting, so the loop keeps waiting without starting again.
            return activeProcessId.HasValue && identifiers.Contains(activeProcessId.Value)
                ? SteamRuntimeState.Ready
                : SteamRuntimeState.Starting;
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    public string? FindExecutable()
    {
        var candidates = new List<string>();
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", false);
            // The registry path is ignored if longer than 1024 characters, and forward slashes are
            // normalised to the platform separator.
            if (key?.GetValue("SteamExe") is string path && path.Length <= 1024)
            {
                candidates.Add(path.Replace('/', Path.DirectorySeparatorChar));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
        }

        // Install folders under Program Files (x86) and Program Files follow the registry path as
        // fallbacks. Empty folder paths are skipped.
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrWhiteSpace(programFilesX86))
        {
            candidates.Add(Path.Combine(programFilesX86, "Steam", "steam.exe"));
        }

        if (!string.IsNullOrWhiteSpace(programFiles))
        {
            candidates.Add(Path.Combine(programFiles, "Steam", "steam.exe"));
        }

        // Duplicates are removed case-insensitively, and the first candidate passing every check
        // wins.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (string.IsNullOrWhiteSpace(candidate) || !Path.IsPathFullyQualified(candidate))
                {
                    continue;
                }

                var full = Path.GetFullPath(candidate);
                // The file name must be exactly steam.exe, so a registry value pointing elsewhere
                // is rejected.
                if (!string.Equals(Path.GetFileName(full), "steam.exe", StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(full))
                {
                    continue;
                }

                Downloads.LibraryPathPolicy.RejectExistingReparsePoints(full);
                var information = new FileInfo(full);
                // A candidate that is itself a reparse point is skipped, and the next candidate is
                // tried.
                if ((information.Attributes & FileAttributes.ReparsePoint) == 0)
                {
                    return full;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
                                                  or NotSupportedException)
            {
            }
        }

        return null;
    }

    public bool Start(string executable)
    {
        // The shell start uses the executable's folder as its working directory, passes -silent,
        // and shows no error dialog. A null process is reported as false.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable),
            Arguments = "-silent",
            UseShellExecute = true,
            ErrorDialog = false
        });
        return process is not null;
    }

    public void Delay(TimeSpan delay)
    {
        // Blocks the calling thread, so EnsureRunning can hold its caller for the whole timeout.
        Thread.Sleep(delay);
    }

    private static int? ReadActiveProcessId()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess", false);
            var value = key?.GetValue("pid");
            // The pid may be stored as a 32-bit or 64-bit value. Non-positive or out-of-range
            // values give null, and the state stays Starting.
            if (value is int pid && pid > 0)
            {
                return pid;
            }

            if (value is long wide && wide is > 0 and <= int.MaxValue)
            {
                return (int)wide;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
        }

        return null;
    }
}
