/*
 * Guard state enums, plus the interfaces that read a launched game's modules, resolve a protection
 * plan for a release, install path and optional server, and poll a process scope.
 */
using BelneDor.Core.Security;
using BelneDor.Services.Games;

namespace BelneDor.Services.Guard;

public enum GuardModuleSnapshotState
{
    Available,
    Unavailable,
    ProcessChanged
}

public enum GuardOwnedProcessState
{
    Active,
    Exited,
    Mismatched,
    Unavailable
}

public enum GuardProcessScopeState
{
    Active,
    WaitingForChild,
    Exited,
    Unavailable
}

/// <summary>
/// None is 0, so an unset coverage means no coverage.
/// </summary>
public enum PsGuardCoverage
{
    None,
    EmbeddedDayZCorePair,
    SignedCriticalFiles
}

public enum PsGuardStage
{
    Idle,
    Scanning,
    FilesVerified,
    Limited,
    Monitoring,
    RecheckRequired,
    Stopped
}

public interface IPsGuardModuleProbe
{
    GuardModuleSnapshot ReadOwnedModules(GameLaunchExecutionResult launched);
}

/// <summary>
/// serverId is nullable, and the caller passes the current time in, so plans can be resolved
/// against any time.
/// </summary>
public interface IPsGuardPolicySource
{
    GuardProtectionPlan Resolve(
        GuardReleaseIdentity release,
        string installPath,
        Guid? serverId,
        DateTimeOffset now);
}

/// <summary>
/// Disposable; IsKnownExited is a property, and Poll returns a new snapshot on each call.
/// </summary>
public interface IPsGuardProcessScope : IDisposable
{
    bool IsKnownExited { get; }

    GuardProcessScopeSnapshot Poll();
}
