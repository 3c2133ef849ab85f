/*
 * Records carry launcher news and game server summaries from the API, and the server record
 * decides whether a launch may be tried. An online server needs a status that is not stale and a
 * fresh snapshot. Otherwise, a DayZ server on an endpoint that GameLaunchPolicy accepts can fall
 * back to a direct connection when its descriptor matches its own host and port.
 */
using BelneDor.Core;
using BelneDor.Core.Games;
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelneDor.Services.Api;

public sealed record LauncherNewsSummary(
    string Slug,
    string Category,
    string TitleFa,
    string TitleEn,
    bool IsPinned,
    DateTimeOffset? PublishedAt);

public sealed record LauncherGameServerSummary(
    string Id,
    string GameSlug,
    string Name,
    string Host,
    int Port,
    string Status,
    bool StatusStale,
    int? LatencyMilliseconds,
    int? Players,
    int? MaximumPlayers,
    string? Map,
    string? RegionCode,
    string? LaunchError,
    ManagedGameLaunchDescriptor? LaunchDescriptor,
    string? Version = null,
    int? Queue = null,
    IReadOnlyList<string>? PublicMods = null,
    string? RequiredBuild = null,
    int? QueryPort = null,
    string? QueryAdapter = null,
    Guid? ManagedRouteDestinationId = null,
    string? ServerLogoPath = null,
    string? ServerCoverPath = null)
{
    /// <summary>
    /// Gives callers an empty list instead of null when the API sent no mods.
    /// </summary>
    public IReadOnlyList<string> Mods => PublicMods ?? Array.Empty<string>();

    public bool CanAttemptLaunchAt(DateTimeOffset snapshotFetchedAt, DateTimeOffset now)
    {
        // A launch error or a missing descriptor refuses at once. A status of "offline" fails both
        // branches, while "unreachable" can pass only through the DayZ fallback.
        return LaunchError is null
            && LaunchDescriptor is not null
            && (string.Equals(Status, "online", StringComparison.Ordinal)
                ? !StatusStale && GameServerSnapshotFreshnessPolicy.IsFresh(snapshotFetchedAt, now)
                : IsParsSafeDayZDirectFallback()
                  && Status is "unknown" or "unreachable" or "error");
    }

    public bool UsesDirectConnectionFallbackAt(DateTimeOffset snapshotFetchedAt, DateTimeOffset now)
    {
        // True only when the launch is allowed through the fallback branch.
        return CanAttemptLaunchAt(snapshotFetchedAt, now)
            && !string.Equals(Status, "online", StringComparison.Ordinal);
    }

    private bool IsParsSafeDayZDirectFallback()
    {
        // Game ids are compared case-sensitively but the host ignores case. A null descriptor
        // fails every check here.
        return string.Equals(GameSlug, "dayz", StringComparison.Ordinal)
            && GameLaunchPolicy.IsParsSafeDayZEndpoint(Host, Port)
            && string.Equals(LaunchDescriptor?.GameId, "dayz", StringComparison.Ordinal)
            && string.Equals(LaunchDescriptor?.Host, Host, StringComparison.OrdinalIgnoreCase)
            && LaunchDescriptor?.Port == Port;
    }
}
