/*
 * Immutable data shapes for a game boost session: the options for which system tweaks to attempt,
 * a status for each action, a snapshot of the original and applied power scheme and process
 * priority, and an operation result that is raised through a status-changed event. Apart from
 * property defaults, only the Failure factory holds logic.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace BelneDor.Services;

public sealed record GameBoostOptions
{
    /// <summary>
    /// Only the power plan switch defaults to on; every other toggle defaults to off, so default
    /// options request just the power plan change.
    /// </summary>
    public bool PreferHighPerformancePowerPlan { get; init; } = true;
    public bool AllowHighPerformanceOnBattery { get; init; }
    public bool PreventSystemSleep { get; init; }
    public bool RaiseGameProcessPriority { get; init; }
    public int? GameProcessId { get; init; }
    public ProcessPriorityClass RequestedPriority { get; init; } = ProcessPriorityClass.AboveNormal;
}

public sealed record GameBoostActionStatus(
    GameBoostAction Action,
    GameBoostActionState State,
    string Code,
    string? Detail = null,
    bool IsReversible = true)
{
    /// <summary>
    /// An optional action is one the user asked for only if possible, so its skip is no failure.
    /// </summary>
    public GameBoostActionStatus(GameBoostAction action, GameBoostActionState state, string code, bool optional)
        : this(action, state, code) => IsOptional = optional;

    /// <summary>
    /// Only the four-argument constructor or an initializer sets this; the positional constructor
    /// leaves it false, and the four-argument one leaves Detail null and IsReversible true.
    /// </summary>
    public bool IsOptional { get; init; }
}

public sealed record GameBoostSnapshot(
    Guid SessionId,
    DateTimeOffset StartedAt,
    Guid? OriginalPowerScheme,
    Guid? AppliedPowerScheme,
    int? GameProcessId,
    DateTime? GameProcessStartTimeUtc,
    ProcessPriorityClass? OriginalProcessPriority,
    ProcessPriorityClass? AppliedProcessPriority);

public sealed record GameBoostSessionInfo(
    GameBoostSnapshot Snapshot,
    IReadOnlyList<GameBoostActionStatus> Actions,
    bool IsActive);

public sealed record GameBoosterOperationResult(
    bool Success,
    GameBoosterOperationCode Code,
    GameBoostSessionInfo? Session,
    IReadOnlyList<GameBoostActionStatus> Actions,
    string? Detail = null)
{
    /// <summary>
    /// Success is always false and Session always null; a null actions list becomes an empty array,
    /// so Actions is never null from this path.
    /// </summary>
    public static GameBoosterOperationResult Failure(
        GameBoosterOperationCode code,
        string? detail = null,
        IReadOnlyList<GameBoostActionStatus>? actions = null)
        => new(false, code, null, actions ?? Array.Empty<GameBoostActionStatus>(), detail);
}

public sealed class GameBoosterStatusChangedEventArgs : EventArgs
{
    public GameBoosterStatusChangedEventArgs(GameBoosterOperationResult result)
    {
        Result = result;
    }

    public GameBoosterOperationResult Result { get; }
}
