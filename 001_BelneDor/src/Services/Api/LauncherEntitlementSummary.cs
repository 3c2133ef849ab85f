/*
 * Entitlement record that can report whether it is in force at a given instant.
 */
namespace BelneDor.Services.Api;

using System;

public sealed record LauncherEntitlementSummary(
    long Id,
    long ProductId,
    string Status,
    DateTimeOffset? StartsAt,
    DateTimeOffset? ExpiresAt)
{
    /// <summary>
    /// Null bounds stay open; start counts inclusively, expiry exclusively, and Status must equal
    /// "active" by ordinal comparison.
    /// </summary>
    public bool IsActiveAt(DateTimeOffset time) =>
        string.Equals(Status, "active", StringComparison.Ordinal)
        && (StartsAt is null || StartsAt <= time)
        && (ExpiresAt is null || ExpiresAt > time);
}
