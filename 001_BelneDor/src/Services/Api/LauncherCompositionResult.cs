/*
 * Carries one launcher composition outcome: state, optional snapshot, error code and completion
 * time.
 */
using System;

namespace BelneDor.Services.Api;

public sealed record LauncherCompositionResult(
    LauncherRemoteState State,
    LauncherCompositionSnapshot? Snapshot,
    string? ErrorCode,
    DateTimeOffset CompletedAt)
{
    public bool IsStale => State == LauncherRemoteState.Stale;
    /// <summary>
    /// Stale or any other state makes the result unusable even when a snapshot is present.
    /// </summary>
    public bool IsUsable => Snapshot is not null && State is LauncherRemoteState.Ready or LauncherRemoteState.Empty or LauncherRemoteState.ActionRequired;
}
