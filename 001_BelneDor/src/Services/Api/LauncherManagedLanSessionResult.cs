/*
 * Immutable record of a LAN session's actual and desired state, timing, heartbeat and zone.
 */
using System;

namespace BelneDor.Services.Api;

public sealed record LauncherManagedLanSessionResult(
    Guid Id,
    string State,
    string DesiredState,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset RequestedAt,
    DateTimeOffset? LastHeartbeatAt,
    string? Reason,
    Guid ZoneId);
