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
    public const int MaximumModules = 512;

    /// <summary>
    /// Binds the process to the launch: it must still be running, its start time must equal the
    /// recorded UTC start, and its main module path must equal the launched executable.
    /// </summary>
    private static bool Matches(Process process, GameLaunchExecutionResult launched)
    {
        if (process.HasExited) return false;
        if (new DateTimeOffset(process.StartTime.ToUniversalTime()) != launched.StartedAtUtc.ToUniversalTime())
            return false;
        return string.Equals(
            Path.GetFullPath(process.MainModule?.FileName ?? string.Empty),
            launched.ExecutablePath,
            StringComparison.OrdinalIgnoreCase);
    }
}
