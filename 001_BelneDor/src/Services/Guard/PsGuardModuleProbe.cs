/*
 * Reads the file paths of the modules loaded into a game process that was started earlier, after
 * confirming that the live process with the recorded id is still that launch. ReadOwnedModules
 * looks the process up by id and uses Matches to check that it is running, started at the recorded
 * instant and runs the recorded executable. It then walks the process's modules into a
 * GuardModuleSnapshot. The snapshot's state tells a caller whether the paths are usable, the
 * process was replaced or gone, or reading failed.
 */
using BelneDor.Core.Security;
using BelneDor.Services.Games;
using System.Diagnostics;

namespace BelneDor.Services.Guard;

public sealed record GuardModuleSnapshot(
    GuardModuleSnapshotState State,
    IReadOnlyList<string> Paths);

/// <summary>
/// Windows module probe bound to a launched game process.
/// </summary>
public sealed class PsGuardModuleProbe : IPsGuardModuleProbe
{
    /// <summary>
    /// A process with more modules than this is reported as Unavailable with no paths, never as a
    /// shortened list.
    /// </summary>
    public const int MaximumModules = 512;

    /// <summary>
    /// Lists the file paths of the modules loaded in the launched process. A process that no
    /// longer matches the launch reports ProcessChanged; one that cannot be read, Unavailable.
    /// </summary>
    public GuardModuleSnapshot ReadOwnedModules(GameLaunchExecutionResult launched)
    {
        try
        {
            using var process = Process.GetProcessById(launched.ProcessId);
            if (!Matches(process, launched))
                return new(GuardModuleSnapshotState.ProcessChanged, Array.Empty<string>());
            var paths = new List<string>();
            foreach (ProcessModule module in process.Modules)
            {
                using (module)
                {
                    // The count is tested before each add, so exactly 512 modules still come back
                    // Available and a 513th turns the result Unavailable.
                    if (paths.Count == MaximumModules)
                        return new(GuardModuleSnapshotState.Unavailable, Array.Empty<string>());
                    paths.Add(Path.GetFullPath(module.FileName));
                }
            }
            return new(GuardModuleSnapshotState.Available, paths);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has the id, so a process
            // that has gone away counts as ProcessChanged.
            return new(GuardModuleSnapshotState.ProcessChanged, Array.Empty<string>());
        }
        catch (Exception exception) when (exception is InvalidOperationException or
            System.ComponentModel.Win32Exception or NotSupportedException or UnauthorizedAccessException)
        {
            return new(GuardModuleSnapshotState.Unavailable, Array.Empty<string>());
        }
    }

    private static bool Matches(Process process, GameLaunchExecutionResult launched)
    {
        if (process.HasExited) return false;
        // The start times must be the same instant in UTC, so a later process that reuses the id
        // fails here.
        if (new DateTimeOffset(process.StartTime.ToUniversalTime()) != launched.StartedAtUtc.ToUniversalTime())
            return false;
        // With no main module, GetFullPath of an empty string throws ArgumentException, which the
        // caller reports as ProcessChanged. The recorded path is compared as given, ignoring case.
        return string.Equals(
            Path.GetFullPath(process.MainModule?.FileName ?? string.Empty),
            launched.ExecutablePath,
            StringComparison.OrdinalIgnoreCase);
    }
}
