/*
 * Immutable records that shape launcher route responses: a recommendation for one destination
 * holds a list of route options, each with a server label, state, reason, measured metrics and
 * confidence, and a probe plan tracks a run against a destination and service instance.
 */
namespace BelneDor.Services.Api;

public sealed record LauncherManagedRouteMetrics(
    double LatencyMilliseconds,
    double JitterMilliseconds,
    double LossPercent,
    int Quality);

/// <summary>
/// The nullable FreshnessSeconds and MeasuredAt let an option carry no measurement time, and
/// Recommended is stored as given, not computed from Confidence or Metrics.
/// </summary>
public sealed record LauncherManagedRouteOption(
    Guid Id,
    LauncherManagedRouteServerLabel Server,
    string State,
    string Reason,
    LauncherManagedRouteMetrics Metrics,
    int Confidence,
    int? FreshnessSeconds,
    DateTimeOffset? MeasuredAt,
    bool Recommended);

public sealed record LauncherManagedRouteRecommendation(
    LauncherManagedRouteDestination Destination,
    string State,
    string Reason,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<LauncherManagedRouteOption> Routes);

public sealed record LauncherManagedRouteProbeProgress(int Total, int Finished, int Successful);

/// <summary>
/// CompletedAt is nullable, while RequestedAt and ExpiresAt are always required.
/// </summary>
public sealed record LauncherManagedRouteProbePlan(
    Guid Id,
    Guid DestinationId,
    Guid ServiceInstanceId,
    string Status,
    LauncherManagedRouteProbeProgress Progress,
    DateTimeOffset RequestedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? CompletedAt);
