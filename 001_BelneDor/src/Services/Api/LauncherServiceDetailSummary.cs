/*
 * Behaviour-free records describing a service's storage usage, server, owner and membership.
 */
namespace BelneDor.Services.Api;

using System;

/// <summary>
/// Quota and remaining bytes may be null, while the used byte counts are always present.
/// </summary>
public sealed record LauncherServiceUsageSummary(
    long? QuotaBytes,
    long UsedBytes,
    long? RemainingBytes,
    long ViewerUsageBytes,
    string QuotaStatus);

public sealed record LauncherServiceServerSummary(
    string DisplayName,
    string Region);

public sealed record LauncherServiceOwnerSummary(
    long FriendId,
    string Name);

public sealed record LauncherServiceMembershipSummary(
    string Role,
    string Status,
    DateTimeOffset? JoinedAt);
