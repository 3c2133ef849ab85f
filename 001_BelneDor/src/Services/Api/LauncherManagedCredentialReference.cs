/*
 * Managed credential reference that can report its own availability.
 */
namespace BelneDor.Services.Api;

using System;

public sealed record LauncherManagedCredentialReference(
    Guid Id,
    string Status,
    string EnforcementState,
    int Version,
    DateTimeOffset? ExpiresAt,
    Guid? ZoneId = null)
{
    /// <summary>
    /// Both Status and EnforcementState must equal "active" ordinally; a null expiry never lapses,
    /// and an expiry equal to time already fails.
    /// </summary>
    public bool IsAvailableAt(DateTimeOffset time) =>
        string.Equals(Status, "active", StringComparison.Ordinal)
        && string.Equals(EnforcementState, "active", StringComparison.Ordinal)
        && (ExpiresAt is null || ExpiresAt > time);
}
