/*
 * Immutable record holding one session's details, plus a computed flag for whether it may be
 * revoked.
 */
using System;

namespace BelneDor.Services.Api;

public sealed record LauncherApiSessionDescriptor(
    Guid Id,
    string DeviceName,
    bool IsCurrent,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastActivityAt,
    DateTimeOffset? RevokedAt,
    bool ServerCanRevoke = false,
    DateTimeOffset? RevokeEligibleAt = null,
    string Kind = "launcher")
{
    /// <summary>
    /// Requires server permission, a non-current session and a Status of exactly "active"; the
    /// ordinal comparison makes "Active" false.
    /// </summary>
    public bool CanRevoke => ServerCanRevoke && !IsCurrent &&
        string.Equals(Status, "active", StringComparison.Ordinal);
}
