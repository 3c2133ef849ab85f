    /*
     * Immutable records describing launcher membership and managed LAN data: members with usage,
     * LAN sessions, zones, and a LAN summary holding one session plus an optional zone list.
     * Readiness on zones and the summary is matched case-sensitively against "ready".
     */
    using System;
using System.Collections.Generic;

namespace BelneDor.Services.Api;

public sealed record LauncherServiceMemberSummary(
    long FriendId,
    string Name,
    string Role,
    string Status,
    DateTimeOffset? JoinedAt,
    long UsageBytes);

public sealed record LauncherManagedLanSessionSummary(
    Guid Id,
    string State,
    string DesiredState,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? LastHeartbeatAt,
    string Reason,
    Guid? ZoneId = null);

public sealed record LauncherManagedLanZoneSummary(
    Guid Id,
    string Label,
    string Region,
    string State,
    string Reason)
{
    public bool IsReady =>
        string.Equals(State, "ready", StringComparison.Ordinal);

    /// <summary>
    /// For example, Label "A" and Region "eu" give "A · eu"; a null, empty or whitespace Region
    /// gives Label alone.
    /// </summary>
    public string SelectorLabel =>
        string.IsNullOrWhiteSpace(Region)
            ? Label
            : $"{Label} · {Region}";
}

public sealed record LauncherManagedLanSummary(
    string DisplayName,
    string Region,
    string State,
    bool CanRequestSession,
    string Reason,
    int MaximumPeers,
    IReadOnlyList<string> Games,
    bool BroadcastCapable,
    bool InternetForwarding,
    LauncherManagedLanSessionSummary Session,
    IReadOnlyList<LauncherManagedLanZoneSummary>? Zones = null,
    Guid? SelectedZoneId = null)
{
    /// <summary>
    /// Unlike a zone's IsReady, this also requires CanRequestSession, so a "ready" LAN that cannot
    /// request a session is not ready.
    /// </summary>
    public bool IsReady =>
        string.Equals(State, "ready", StringComparison.Ordinal) && CanRequestSession;
    /// <summary>
    /// A null Zones list becomes an empty array, so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<LauncherManagedLanZoneSummary> AvailableZones =>
        Zones ?? Array.Empty<LauncherManagedLanZoneSummary>();
}
